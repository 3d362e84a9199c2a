/*
 * Reverses a CyberSource payment on its destination host. ExecuteOperation resolves the host and,
 * for CyberSource hosts, builds an adapter request with the original transaction reference and the
 * merchant's decrypted CyberSource credentials, then sends a first request of the reversed type.
 * When the JSON reply lists a transaction summary with a successful ics_auth application, it sends
 * a second request of the verification type for that summary's id. Each message text sent or
 * received is recorded with a timestamp in LogList, and LogCommunicationMessage writes them out in
 * request and response pairs. An exception gives an unsuccessful response; otherwise the response
 * is successful.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Message.CubeMessages;
using Common.Message.Framework.core;
using Common.Message.IntegrationMessages;
using Common.Message.IntegrationMessages.CyberSource;
using PBL.Adapters;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using PBL.Security;

namespace Framework.Core
{
    /// <summary>
    /// Request and response types must derive from the reversal messages and have parameterless
    /// constructors.
    /// </summary>
    public class ReversalTransaction<T, R> : Core.PBLOperationBase<T, R>
        where T : Common.Message.Framework.core.ReversalTransactionReq, new()
        where R : Common.Message.Framework.core.ReversalTransactionRes, new()
    {
        /// <summary>
        /// Keyed by message text, with the timestamp as value; AddLog appends in send order so
        /// LogCommunicationMessage can read requests and responses as pairs. Adding the same text
        /// twice makes Dictionary.Add throw, which ExecuteOperation's catch turns into a failed
        /// response.
        /// </summary>
        private Dictionary<string, string> LogList = new Dictionary<string, string>();
        /// <summary>
        /// Kept as a field so LogCommunicationMessage can read the host's message format and type
        /// after ExecuteOperation sets it.
        /// </summary>
        private HostsCommunicatorWithVariables dstHost = null;

        private void AddLog(string req)
        {
            // Local time on a 12-hour clock with milliseconds and an AM/PM marker.
            LogList.Add(req, DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt"));
        }
        /// <summary>
        /// Reverse a CyberSource transaction on the destination host
        /// </summary>
        /// <param name="requestParameter">Request message holding the transaction to reverse</param>
        /// <returns>Response marked as successful</returns>
        public override R ExecuteOperation(T requestParameter)
        {
            R returnParam = new R();
            try
            {
                //added to reverse cybersource transaction
                dstHost = MWServer.Instance.HostsFactory.GetHost(requestParameter.HostId);
                // Only a resolved host with the CyberSource message format does any work; any
                // other host falls through to a successful response with nothing sent.
                if (dstHost != null)
                {                   
                    if (dstHost.MessageFormat == Common.Constants.MessageFormat.CyberSource)
                    {
                        Common.Message.IntegrationMessages.CyberSource.ProcessPaymentReq requestMessage = null;
                        if (requestParameter.Message != null)
                        {
                            // The cast throws if Message is another type, and the catch then
                            // reports failure.
                            requestMessage = (ProcessPaymentReq)requestParameter.Message;
                        }
                        // At least one of the reference code or the transaction id must be present
                        // to identify the payment.
                        if (requestMessage != null && requestMessage.clientReferenceInformation != null 
                            && (!string.IsNullOrWhiteSpace(requestMessage.clientReferenceInformation.code) || !string.IsNullOrWhiteSpace(requestMessage.clientReferenceInformation.transactionId)))
                        {
                            var adapter = PBL.Adapters.MessagesAdapter.CreateAdapter(dstHost.MessageType, dstHost.MessageFormat);
                            adapter.Host = dstHost;
                            adapter.TransactionMerchant = requestParameter.CurrentMerchant;
                            adapter.TransactionTerminal = requestParameter.CurrentTerminal;

                            // The merchant channel is fetched through its own operation and set on
                            // the adapter before any request is built.
                            FetchMerchantChannel op = new FetchMerchantChannel();
                            adapter.MerchantChannel = op.ExecuteOperation(new Common.Message.Framework.core.FetchMerchantChannelReq()
                            {
                                Merchant = requestParameter.CurrentMerchant
                            });

                            // Web requests identify the original payment by its reference code,
                            // all others by its transaction id.
                            var reqMsg = new ExecuteTransactionReq()
                            {
                                TransactionNo = !requestParameter.IsWebRequest?requestMessage.clientReferenceInformation.transactionId: requestMessage.clientReferenceInformation.code,
                                SystemTraceNr = requestParameter.SystemTraceNr,
                                FingerPrintReference = requestParameter.FingerPrintReference,
                                AmountTrxn = requestParameter.AmountTrxn,
                                TipAmount = requestParameter.TipAmount,
                                FeeAmount = requestParameter.FeeAmount,
                                IsWebRequest = requestParameter.IsWebRequest
                            };
                            // The adapter's transaction type is set to Reversed before the first
                            // conversion and to Verification before the second.
                            adapter.CyberSourceTxnTypeId = Common.Constants.CyberSourceConstants.TrasnactionType.Reversed;

                            adapter.IsWebRequest = requestParameter.IsWebRequest;
                            var extRequest = adapter.ConvertToExternalRequest(reqMsg, dstHost.MessageFormat);
                            
                            CybersourceConfigurations additionalConfiguration = null;

                            // Requests are sent only for CyberSource merchants that have a
                            // CyberSource account for this merchant, bank and host; otherwise
                            // nothing is sent and the result is still successful. BankId.Value
                            // throws when the merchant has no bank, which ends in a failed
                            // response.
                            if (requestParameter.CurrentMerchant.IsCyberSource)
                            {
                                Common.DbPropertyLayer.CyberSourceAccountVM csAcc = CyberSourceAccountDBHelper.GetCyberSourceAccountByMerchantRefIdTxn(requestParameter.CurrentMerchant.MerchantRefId, requestParameter.CurrentMerchant.BankId.Value, dstHost.HostRefId);
                                if (csAcc != null)
                                {
                                    // Credentials are stored RC4-encrypted and decrypted just for
                                    // this call.
                                    additionalConfiguration = new CybersourceConfigurations
                                    {
                                        CyberMerchantId = RC4DataEncryption.DecryptData(csAcc.MerchantId),
                                        CyberSourceKeyId = RC4DataEncryption.DecryptData(csAcc.KeyId),
                                        CyberSourceSecretKey = RC4DataEncryption.DecryptData(csAcc.SecretKey),
                                    };
                                    additionalConfiguration.TxnTypeId = Common.Constants.CyberSourceConstants.TrasnactionType.Reversed;

                                    if (extRequest != null)
                                    {
                                        // The request is logged before sending so it sits ahead of
                                        // its response in LogList.
                                        AddLog(extRequest.ToString());
                                    }
                                    //1st transaction to reverse but only validates if transaction exist or not.
                                    var extResponse = dstHost.SendMessage(extRequest, additionalConfiguration);

                                    if (extResponse != null)
                                    {
                                        AddLog(extResponse.ToString());
                                    }


                                    // The reply is read as a CyberSourceRes whose Response text is
                                    // JSON listing transaction summaries.
                                    var cyberSourceRes = (CyberSourceRes)extResponse;
                                    if (cyberSourceRes != null && !string.IsNullOrWhiteSpace(cyberSourceRes.Response))
                                    {
                                        if (!string.IsNullOrWhiteSpace(cyberSourceRes.Response))
                                        {
                                            var responseMessage = Newtonsoft.Json.JsonConvert.DeserializeObject<ValidateAuthenticationRes>(cyberSourceRes.Response);
                                            if (responseMessage != null && responseMessage._embedded != null
                                                && responseMessage._embedded.transactionSummaries != null
                                                )
                                            {

                                                // Picks the first summary with an application named
                                                // ics_auth whose reason code, compared as a string,
                                                // is 100 or 120; with none, no second request is
                                                // sent.
                                                var validTxnSmr = responseMessage._embedded.transactionSummaries.FirstOrDefault(s => s.applicationInformation.applications.Any(d => d.name == "ics_auth" && (d.reasonCode == "100" || d.reasonCode == "120")));
                                                if (validTxnSmr != null)
                                                {
                                                    //2nd transaction to reverse transaction that could not find at 1st transaction 
                                                    additionalConfiguration.TxnTypeId = Common.Constants.CyberSourceConstants.TrasnactionType.Verification;
                                                    // The second request targets the summary's id and
                                                    // reuses the same credentials object, now switched
                                                    // to the verification type.
                                                    additionalConfiguration.TranactionNo = validTxnSmr.id;
                                                    adapter.CyberSourceTxnTypeId = Common.Constants.CyberSourceConstants.TrasnactionType.Verification;
                                                    var extRequest1 = adapter.ConvertToExternalRequest(reqMsg, dstHost.MessageFormat);
                                                    if (extRequest1 != null)
                                                    {
                                                        AddLog(extRequest1.ToString());
                                                    }
                                                    var extResponse1 = dstHost.SendMessage(extRequest1, additionalConfiguration);
                                                    if (extResponse1 != null)
                                                    {
                                                        AddLog(extResponse1.ToString());
                                                    }
                                                }
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                    
                }
            }
            catch (Exception ex)
            {
                // Logging still runs on failure, so messages already exchanged are recorded.
                Framework.Manager.LogManager.LogException(ex);
                LogCommunicationMessage(requestParameter);
                returnParam.Success = false;
                return returnParam;
            }

            LogCommunicationMessage(requestParameter);
            // Success means only that no exception occurred, not that the host accepted either
            // request.
            returnParam.Success = true;
            return returnParam;
        }


        /// <summary>
        /// Walks LogList two entries at a time, encrypting the request and response texts with RC5
        /// and passing their timestamps as the raw fields; with an odd count the last response is
        /// null.
        /// </summary>
        protected void LogCommunicationMessage(T request)
        {
            if (LogList != null && LogList.Any())
            {
                for (int i = 0; i < LogList.Count; i += 2)
                {
                    string encRequest = LogList.Count > i ? RC5DataEncryption.EncryptData(LogList.ElementAt(i).Key) : null;
                    string encResponse = LogList.Count > i + 1 ? RC5DataEncryption.EncryptData(LogList.ElementAt(i + 1).Key) : null;
                    Int64 retryCount = 0;
                    // CurrentTerminal and CurrentMerchant are dereferenced directly, so both must
                    // be set on the request.
                    int? NodeId = request.CurrentTerminal.NodeId;
                    int? MerchantRefId = request.CurrentMerchant.MerchantRefId;
                    string LogDate = request.DateTimeLocalTrxn;
                    // Format and type are null when no host was resolved.
                    int? messageFormat = dstHost == null ? null : (int?)dstHost.MessageFormat;
                    int? messageType = dstHost == null ? null : (int?)dstHost.MessageType;

                    // processedBy carries the encrypted runtime class name, so a derived class
                    // logs under its own name.
                    Framework.Manager.LogManager.LogCommunicationMessage(
                           output: null,
                           msgIdentifier: null,
                           encryptedRequest: encRequest,
                           encryptedResponse: encResponse,
                           bankId: retryCount,
                           nodeId: NodeId,
                           merchantRefId: MerchantRefId,
                           connectionProtocol: messageType,
                           messageFormat: messageFormat,
                           transactionType: 0,
                           dateReq: LogDate,
                           retryCount: 0,
                           processedBy: RC5DataEncryption.EncryptData(GetType().Name),
                           tag: null,
                           appType: null,
                           rawRequest: (LogList.Count > i ? LogList.ElementAt(i).Value : null),
                           rawResponse: (LogList.Count > i + 1 ? LogList.ElementAt(i + 1).Value : null)
                       );

                }
            }

        }

    }
}
