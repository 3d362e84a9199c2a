/*
 * Sends one SMS through the notification host set up for a bank, and picks one of two request
 * styles from that host's message format. The bank id leads to a cached bank configuration. Its
 * notification host ref id picks a communicator from the server's host list. For Nfs hosts, the
 * notification model is copied into a SharedReq and converted by an adapter. For MOMOPaySMS hosts,
 * a version 1 or version 2 request is built, sent and logged. The method returns true only when
 * the host's reply carries its success code, and false on every other path that does not throw.
 */
using System;
using System.Linq;
using Common.Constants;
using Common.Message.BankNotificationManagement;
using Common.Message.CubeMessages;
using Common.Message.IntegrationMessages;
using Common.Message.IntegrationMessages.BankNotificationManagement;
using Common.Message.IntegrationMessages.MOMOPay;
using Framework.Definitions;
using Framework.Manager;
using Newtonsoft.Json;
using PBL.Adapters;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using Common.DbPropertyLayer;
using System.Net;
using Framework.Interfaces;

namespace Framework.Core.SMS
{
    /// <summary>
    /// Delivers SMS through a bank's own integration host rather than a generic gateway, so it
    /// needs both a bank id and a notification model to send anything.
    /// </summary>
    public class BankNotificationSMSManager : ISms
    {
        /// <summary>
        /// The mobile number goes out as given for Nfs and version 2, and with a leading plus for
        /// version 1. The MOMOPay log entry records logMessage, not smsMessage.
        /// </summary>
        public bool SendSms(string toMobileNumber, string smsMessage, string logMessage,
            long communicationLogId = 0, long? bankId = null, BankNotificationModel bankNotificationModel = null)
        {
            // If either bankId or bankNotificationModel is missing, nothing is sent and control
            // drops to the final return false.
            if (bankId != null && bankNotificationModel != null)
            {
                var bankConfig = CacheManager.Instance.GetBankConfiguration(bankId.Value);
                // HostRefIdForNotification is nullable here. A null or non-positive value makes
                // the comparison false, so no host is contacted.
                if (bankConfig != null && bankConfig.HostRefIdForNotification > 0)
                {
                    // Only the first host whose HostRefId matches is used. If no host matches, the
                    // method returns false.
                    var communicator = MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(s => s.HostRefId == bankConfig.HostRefIdForNotification.Value);
                    if (communicator != null)
                    {
                        if (communicator.MessageFormat == MessageFormat.Nfs)
                        {
                            // The transaction date is sent as day-month-year followed by 24-hour
                            // time with seconds. DateTime.MinValue is treated as unset and becomes
                            // null.
                            var req = new SharedReq()
                            {
                                TranCode = 27.ToString(),
                                AccessKey = AccessKey.SMS,
                                SrcAccount = toMobileNumber,
                                Message = smsMessage,
                                HostRefId = bankNotificationModel.HostRefId,
                                Action = bankNotificationModel.Action,
                                MerchantId = bankNotificationModel.MerchantId,
                                MerchantName = bankNotificationModel.MerchantName,
                                TerminalId = bankNotificationModel.TerminalId,
                                TransactionAmount = bankNotificationModel.TransactionAmount,
                                CardHolderName = bankNotificationModel.CardHolderName,
                                ExternalReceiptNo = bankNotificationModel.ExternalReceiptNo,
                                MaskCard = bankNotificationModel.MaskCard,
                                TransactionId = bankNotificationModel.TransactionId,
                                PayLinkUrl = bankNotificationModel.PayLinkUrl,
                                TransactionDateTime = bankNotificationModel.TransactionDateTime != DateTime.MinValue ? bankNotificationModel.TransactionDateTime.ToString("dd-MM-yyyy HH:mm:ss") : null,
                                UserName = bankNotificationModel.UserName,
                                Password = bankNotificationModel.Password,
                                PayerName = bankNotificationModel.PayerName,
                                MerchantMessage = bankNotificationModel.MerchantMessage,
                                GeneratedOTP = bankNotificationModel.GeneratedOtp
                            };

                            // The notification fields reach the adapter only through
                            // AdditionalData. The ExecuteTransactionReq passed to the conversion
                            // is freshly constructed.
                            var adapter = MessagesAdapter.CreateAdapter(communicator.MessageType, communicator.MessageFormat);
                            adapter.AdditionalData = req;
                            var externalMsg = adapter.ConvertToExternalRequest(new ExecuteTransactionReq(), communicator.MessageFormat);
                            var hblConfigurations = new PBL.HostsCommunicatorEngine.HBLConfigurations
                            {
                                MerchantRefId = bankNotificationModel?.MerchantRefId,
                                TerminalNodeId = bankNotificationModel?.TerminalNodeId
                            };

                            // The HBL configuration carries the merchant and terminal node
                            // references that the host call receives alongside the converted
                            // message.
                            var res = communicator.SendMessage(externalMsg, hblConfigurations);
                            if (res != null)
                            {
                                // This is a hard cast. A non-null reply of any other type throws
                                // InvalidCastException, and this path has no catch to stop it.
                                var nfsRes = (SendBankNotificationRes)res;
                                // Success means the nested Response exists and its ResponseCode is
                                // exactly the string "0".
                                return nfsRes != null && nfsRes.Response != null && nfsRes.Response.ResponseCode == "0";
                            }
                        }
                        else if (communicator.MessageFormat == MessageFormat.MOMOPaySMS)
                        {
                            // A log row is written before sending, and its id is kept so the
                            // status description can be attached to the same row once a reply is
                            // parsed.
                            var communicationLogId2 = LogManager.LogSMS(SMSAPIType.MOMOPaySMS, toMobileNumber, logMessage, null, 0, bankId);

                            // These locals stay null until each step completes, so the finally log
                            // shows how far the call got.
                            string serializedReq = null,
                                   serializedRes = null,
                                   resStatus = null;
                            DateTime? beginTime = null;
                            DateTime? endTime = null;

                            ExternalRequestBase externalMsg = null;
                            MOMOPayNotificationConfigurations communicatorCnfig = null;

                            try
                            {
                                // The host's version picks the request shape. Version 1 sends
                                // body/from/to with a plus-prefixed number and isFromRange as the
                                // lowercase text "false". Version 2 sends the number inside a
                                // one-element receiver array with a correlator.
                                if (communicator.MomoPaySMSVersion == 1)
                                {
                                    externalMsg = new MOMOPayNotificationExternalReq()
                                    {
                                        body = smsMessage,
                                        from = communicator.MoMoPayTargetEnvironment,
                                        to = $"+{toMobileNumber}",
                                        isFromRange = (false.ToString()).ToLower()
                                    };
                                }
                                else if (communicator.MomoPaySMSVersion == 2)
                                {
                                    externalMsg = new MOMOPayNotificationV2ExternalReq()
                                    {
                                        clientCorrelator = communicator.CorrelationId,
                                        message = smsMessage,
                                        receiverAddress = new string[] { toMobileNumber },
                                        senderAddress = communicator.MoMoPayTargetEnvironment
                                    };
                                }
                                // Every occurrence of the message text is replaced with "***" in
                                // the logged copy, so the content stays out of the log. A null or
                                // empty smsMessage makes Replace throw, and that exception reaches
                                // the catch below.
                                serializedReq = JsonConvert.SerializeObject(externalMsg).Replace(smsMessage, "***");

                                var adapter = MessagesAdapter.CreateAdapter(communicator.MessageType, communicator.MessageFormat);
                                adapter.AdditionalData = externalMsg;

                                // The version decides both TransactionTypeId (0 or 1) and the
                                // notification type (proxy or cellcast) handed to the
                                // communicator.
                                if (communicator.MomoPaySMSVersion == 1)
                                {
                                    adapter.TransactionTypeId = 0;
                                    communicatorCnfig = new MOMOPayNotificationConfigurations()
                                    {
                                        NotificationType = MOMOPayNotificationConstants.MOMOPayNotificationType.proxy
                                    };
                                }
                                else if (communicator.MomoPaySMSVersion == 2)
                                {
                                    adapter.TransactionTypeId = 1;

                                    decimal merchantIdValue;
                                    if (decimal.TryParse(bankNotificationModel.MerchantId, out merchantIdValue))
                                    {
                                        var merchant = MerchantDBHelper.GetMerchantByMerchantId(merchantIdValue);
                                        if (merchant != null)
                                        {
                                            var country = CountryDBHelper.GetCountry(merchant.CountryId);
                                        }
                                    }

                                    communicatorCnfig = new MOMOPayNotificationConfigurations()
                                    {
                                        NotificationType = MOMOPayNotificationConstants.MOMOPayNotificationType.cellcast
                                    };
                                }
                                var externalReq = adapter.ConvertToExternalRequest(new ExecuteTransactionReq(), communicator.MessageFormat);
                                // The timestamps bracket only the host call, so the logged
                                // Begin/End measure network time and leave out request building.
                                beginTime = DateTime.Now;
                                var extRes = communicator.SendMessage(externalReq, communicatorCnfig);
                                endTime = DateTime.Now;

                                if (extRes != null)
                                {
                                    // resStatus holds the HttpStatusCode name, for example "OK" or
                                    // "Created", not its numeric value.
                                    var res = ((Common.Message.IntegrationMessages.MOMOPayNotification.SharedRes)extRes);
                                    resStatus = res?.ResponseCode?.ToString();
                                    if (communicator.MomoPaySMSVersion == 1)
                                    {
                                        // Version 1 counts only 200 OK with a non-blank body as a
                                        // reply worth parsing. Any other status falls through to
                                        // return false.
                                        if (res?.ResponseCode == HttpStatusCode.OK &&
                                            !string.IsNullOrWhiteSpace(res.ResponseStr))
                                        {
                                            serializedRes = res.ResponseStr;
                                            var notificationResponse = JsonConvert.DeserializeObject<MOMOPayNotificationExternalRes>(res.ResponseStr);
                                            // Passing communicationLogId2 with no number or
                                            // message updates the earlier log row with the
                                            // provider's status description.
                                            LogManager.LogSMS(SMSAPIType.MOMOPaySMS, null, null, notificationResponse?.statusDescription, communicationLogId2);

                                            // Version 1 reports success when the parsed statusCode
                                            // equals "0000". The same row was already updated
                                            // whatever the code was.
                                            return notificationResponse != null && notificationResponse.statusCode == "0000";
                                        }
                                    } 
                                    else if (communicator.MomoPaySMSVersion == 2)
                                    {
                                        // Version 2 expects 201 Created rather than 200, and its
                                        // reply type carries statusMessage instead of
                                        // statusDescription.
                                        if (res?.ResponseCode == HttpStatusCode.Created &&
                                            !string.IsNullOrWhiteSpace(res.ResponseStr))
                                        {
                                            serializedRes = res.ResponseStr;
                                            var notificationResponse = JsonConvert.DeserializeObject<MOMOPayNotificationV2ExternalRes>(res.ResponseStr);
                                            LogManager.LogSMS(SMSAPIType.MOMOPaySMS, null, null, notificationResponse?.statusMessage, communicationLogId2);

                                            return notificationResponse != null && notificationResponse.statusCode == "0000";
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // The exception message takes the response slot in the log. The
                                // exception is then rethrown unchanged, so callers still see the
                                // failure.
                                serializedRes = ex.Message;
                                throw;
                            }
                            finally
                            {
                                // The finally block runs on return and on throw alike, so every
                                // MOMOPay attempt leaves one log line. Unset times and response
                                // values show up as empty text.
                                LogManager.LogMessage(string.Format("Begin:{0} Req:{1} - End:{2} Res:{3}  Response code {4}", beginTime.ToString(), serializedReq, endTime.ToString(), serializedRes?.ToString(), resStatus), 19);
                            }
                        }
                    }
                }
            }
            // This is reached whenever an input is missing, no host matches, the format is
            // unsupported, the reply is null, or a MOMOPay status is unexpected.
            return false;
        }
    }
}
