/*
 * Runs the invoice-cloud and order checks around a card transaction and reports the outcome back
 * afterwards, and hides card data and credentials in logged messages. Before the transaction,
 * CheckOrderStatus, CheckInvoiceStatus or CheckInvoicePaymentStatus call InvoiceCloudCommunicator
 * and throw to stop it; they leave orderKey and invoiceReference1-3 in shared fields. After the
 * transaction, NotifyInvoicePayment, VoidInvoicePayment and NotifyOrderPayment send the result,
 * mark the stored row as reported, and log errors instead of throwing. NotifyOrderPayment reads
 * orderKey, so CheckOrderStatus must run first in the same instance. The masking helpers use the
 * shared plainCardNo and maskedCardNo fields.
 */
using Common.Constants;
using Common.Exceptions;
using Common.Message;
using Common.Message.CubeMessages;
using Common.Message.CubeMessages.InvoiceCloudMessages;
using Common.Message.CubeMessages.PayLink;
using Common.Message.Framework.core;
using Common.Message.IntegrationMessages.alias;
using Common.Message.IntegrationMessages.Invoice;
using Common.Message.IntegrationMessages.MPGS;
using Framework.Manager;
using Newtonsoft.Json;
using PBL.Adapters;
using PBL.DBHelper;
using PBL.EntityDBHelper;
using PBL.HostsCommunicatorEngine;
using PBL.ISOEngine;
using PBL.Security;
using PBL.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Web;
using Common.DbPropertyLayer;
using System.Net.Sockets;
using System.Net.Mail;
using Common.Message.IntegrationMessages.GSMA;
using System.IO.Ports;
using System.Transactions;
using Common.Message.IntegrationMessages.alias.Rubus;
using Framework.Manager.ControllerManager;
using Common.Message.ES.Enum;
using MeezaDigitalIntegrationAdapter.QRParser;
using Common.Message.IntegrationMessages.Rubus;
using TransactionData = Common.DbPropertyLayer.Transaction;

namespace Framework.Core
{
    public partial class ExecuteTransaction<T, R> : CubeOperationBase<T, R> where T : ExecuteTransactionReq, new() where R : ExecuteTransactionRes, new()
    {
        /// <summary>
        /// Asks the invoice cloud for the order's status and throws PBLBusinessException when the
        /// call fails or the order is not Pending, Completed or AwaitingConfirmation. On success it
        /// keeps the order key and may fill in the currency and reference on the request.
        /// </summary>
        private void CheckOrderStatus(T requestParameter)
        {
            // A value that Convert.ToInt64 cannot parse throws here, before any request is sent.
            var orderStatusReq = new OrderStatusInqExReq() { OrderId = Convert.ToInt64(requestParameter.OrderId) };
            // Twelve digits from the local clock: two-digit year, then month, day, hour, minute
            // and second.
            orderStatusReq.TxnDateTime = DateTime.Now.ToString("yyMMddHHmmss");
            // The hmac is worked out from the filled request, so OrderId and TxnDateTime must be
            // set before this call.
            orderStatusReq.hmac = InvoiceCloudCommunicator.Instance.GetOrderStatusHmac(orderStatusReq);
            var orderStatusRes = InvoiceCloudCommunicator.Instance.SendRequest<OrderStatusInqExRes>(orderStatusReq, InvoiceCloudCommunicatorServices.OrderStatusInqEx, RequestLanguage, false);
            if (!orderStatusRes.Success)
            {
                throw new PBLBusinessException(orderStatusRes.Message);
            }
            // Any other status code is rejected, and the message includes the service's status
            // text.
            if (orderStatusRes.OrderStatusCode != (int)OrderStatus.Pending && orderStatusRes.OrderStatusCode != (int)OrderStatus.Completed && orderStatusRes.OrderStatusCode != (int)OrderStatus.AwaitingConfirmation)
            {
                throw new PBLBusinessException(string.Format(MwServerConstants.InvalidOrder, orderStatusRes.OrderStatus));
            }
            // NotifyOrderPayment later sends this key as the OrderId, so a payment can only be
            // confirmed for an order checked here.
            orderKey = orderStatusRes.OrderKey;
            // The order's currency overrides the client's only when it is positive; a zero code
            // leaves CurrencyCodeTrxn as the client sent it.
            if (orderStatusRes.OrderCurrency > 0)
            {
                requestParameter.CurrencyCodeTrxn = orderStatusRes.OrderCurrency.ToString();
            }
            // A reference supplied by the client wins; the merchant reference of the order is used
            // only when that field is blank.
            if (string.IsNullOrWhiteSpace(requestParameter.UniqueReferenceNumber))
            {
                requestParameter.UniqueReferenceNumber = orderStatusRes.MerchantReference;
            }
        }
        /// <summary>
        /// Fetches the invoice with ApplyBusinessRoles set, sending the amount converted from
        /// piasters with decimalFraction. A failed fetch throws PBLSystemException rather than a
        /// business exception. The three references it returns are kept for later use.
        /// </summary>
        private void CheckInvoiceStatus(T requestParameter)
        {
            var fetchInvoiceReq = new FetchInvoiceExReq()
            {
                MerchantId = requestParameter.CardAcceptorIDcode,
                TerminalId = requestParameter.CardAcceptorTerminalID,
                ServiceId = requestParameter.ServiceId,
                InvoiceNumber = requestParameter.InvoiceNo,
                Amount = AmountConverter.ConvertFromPiaster(Convert.ToDecimal(requestParameter.AmountTrxn), decimalFraction),
                ApplyBusinessRoles = true,
                BillerId = requestParameter.BillerId,
                IsLocalInvoice = requestParameter.IsLocalInvoice
            };
            if (requestParameter.Fields != null)
            {
                // Field ids go through Convert.ToInt64, so a non-numeric id throws and no request
                // is sent.
                fetchInvoiceReq.Fields = requestParameter.Fields.ConvertAll(f => new FieldExData() { Id = Convert.ToInt64(f.Id), Value = f.Value });
            }
            if (requestParameter.Services != null && requestParameter.Services.Any())
            {
                // Each service sends AmountTrxn converted from piasters when it is positive;
                // otherwise Amount is sent unchanged. For example, AmountTrxn 0 with Amount 12.5
                // sends 12.5.
                fetchInvoiceReq.Services = requestParameter.Services.ConvertAll(s => new ServiceExData()
                {
                    Id = Convert.ToInt64(s.Id),
                    Amount = s.AmountTrxn > 0 ? AmountConverter.ConvertFromPiaster(s.AmountTrxn, decimalFraction) : s.Amount,
                    Fileds = s.Fields == null ? null : s.Fields.ConvertAll(f => new FieldExData() { Id = Convert.ToInt64(f.Id), Value = f.Value })
                });
            }
            var fetchInvoiceRes = InvoiceCloudCommunicator.Instance.SendRequest<FetchInvoiceExRes>(fetchInvoiceReq, InvoiceCloudCommunicatorServices.FetchInvoiceEx, RequestLanguage);
            if (!fetchInvoiceRes.Success)
            {
                throw new PBLSystemException(fetchInvoiceRes.Message);
            }
            // These fields are shared with CheckInvoicePaymentStatus, so whichever check runs last
            // sets the references.
            invoiceReference1 = fetchInvoiceRes.Reference1;
            invoiceReference2 = fetchInvoiceRes.Reference2;
            invoiceReference3 = fetchInvoiceRes.Reference3;
        }
        /// <summary>
        /// Checks that an earlier payment on the invoice can be voided. It finds the stored
        /// transaction by the request's TransactionNo as RRN together with the invoice number. Then
        /// it asks the invoice cloud with OnlyApplyBusinessRoles set and throws
        /// PBLBusinessException when the row is missing or the service refuses.
        /// </summary>
        private void CheckInvoicePaymentStatus(T requestParameter)
        {
            var transactionNo = requestParameter.TransactionNo;
            var transaction = TransactionDBHelper.GetTransactionByRRN(transactionNo, null, requestParameter.InvoiceNo);
            if (transaction == null)
            {
                throw new PBLBusinessException(MwServerConstants.TransactionNotFound);
            }
            var invalidatePaymentReq = new VoidInvoicePaymentExReq()
            {
                MerchantId = Convert.ToInt64(requestParameter.CardAcceptorIDcode),
                TerminalId = requestParameter.CardAcceptorTerminalID,
                InvoiceNumber = requestParameter.InvoiceNo,
                NetworkReferenceNumber = requestParameter.TransactionNo,
                Amount = AmountConverter.ConvertFromPiaster(transaction.Amount ?? 0, decimalFraction),
                OnlyApplyBusinessRoles = true
            };
            var invalidatePaymentRes = InvoiceCloudCommunicator.Instance.SendRequest<VoidInvoicePaymentExRes>(invalidatePaymentReq, InvoiceCloudCommunicatorServices.VoidInvoicePaymentEx, RequestLanguage);
            if (!invalidatePaymentRes.Success)
            {
                throw new PBLBusinessException(invalidatePaymentRes.Message);
            }
            invoiceReference1 = invalidatePaymentRes.Reference1;
            invoiceReference2 = invalidatePaymentRes.Reference2;
            invoiceReference3 = invalidatePaymentRes.Reference3;
            // The client's amount is replaced by the stored one. "N0" rounds to a whole number and
            // adds the current culture's group separators, so 1500 becomes "1,500" under en-US.
            requestParameter.AmountTrxn = (transaction.Amount ?? 0).ToString("N0");
        }
        /// <summary>
        /// Reports a finished card payment on an invoice, using the response's ActionCode as
        /// StatusCode. On success it copies the display data, invoice number and extra information
        /// to the response and shared properties, and marks the stored row as Reported Sent. Every
        /// exception is logged and swallowed, so the transaction result reaches the caller even
        /// when the notification fails.
        /// </summary>
        private void NotifyInvoicePayment(R responseParameter, T transaction, long braroNiaRefNo)
        {
            string requestJson = string.Empty;
            string responseJson = string.Empty;
            try
            {
                // Field ids go through Convert.ToInt64; a non-numeric id throws, and the catch
                // block logs it.
                List<FieldExData> requestFields = new List<FieldExData>();
                if (transaction.Fields != null && transaction.Fields.Any())
                {
                    foreach (FieldData fieldData in transaction.Fields)
                    {
                        FieldExData field = new FieldExData();
                        field.Id = Convert.ToInt64(fieldData.Id);
                        field.Value = fieldData.Value;
                        requestFields.Add(field);
                    }
                }
                var confirmPaymentReq = new NotifyInvoiceExReq()
                {
                    MerchantId = transactionMerchant.MerchantId.ToString("0"),
                    Amount = AmountConverter.ConvertFromPiaster(Convert.ToDecimal(transaction.AmountTrxn), decimalFraction),
                    Currency = transaction.CurrencyCodeTrxn,
                    Fields = requestFields,
                    ServiceId = transaction.ServiceId,
                    StatusCode = Convert.ToInt32(responseParameter.ActionCode),
                    TerminalId = transaction.CardAcceptorTerminalID,
                    TransactionRefNo = responseParameter.TransactionNo,
                    ReceiptNo = responseParameter.RetrievalRefNr,
                    PaymentMethod = InvoicePaymentMethod.Card,
                    BraroNiaRefNo = braroNiaRefNo,
                    InvoiceNumber = transaction.InvoiceNo,
                    SystemTraceNum = transaction.SystemTraceNr,
                    IsLocalInvoice = transaction.IsLocalInvoice,
                    BillerId = transaction.BillerId,
                    ReceiptToken = currentTransaction?.ReceiptToken
                };
                if (transaction.Services != null && transaction.Services.Any())
                {
                    confirmPaymentReq.Services = transaction.Services.ConvertAll(s => new ServiceExData()
                    {
                        Id = Convert.ToInt64(s.Id),
                        Amount = s.AmountTrxn > 0 ? AmountConverter.ConvertFromPiaster(s.AmountTrxn, decimalFraction) : s.Amount,
                        Fileds = s.Fields == null ? null : s.Fields.ConvertAll(f => new FieldExData() { Id = Convert.ToInt64(f.Id), Value = f.Value })
                    });
                }
                // The request is serialized before sending, so the finally block can log it even
                // if the send throws.
                requestJson = JsonConvert.SerializeObject(confirmPaymentReq);
                var confirmPaymentRes = InvoiceCloudCommunicator.Instance.SendRequest<NotifyInvoiceExRes>(confirmPaymentReq, InvoiceCloudCommunicatorServices.NotifyInvoiceEx, RequestLanguage);
                if (confirmPaymentRes != null && confirmPaymentRes.Success)
                {
                    responseParameter.DisplayData = confirmPaymentRes.DisplayData;
                    DisplayInfo = confirmPaymentRes.DisplayInfo;
                    InvoiceNumber = confirmPaymentRes.InvoiceNumber;
                    ExtraInformation = confirmPaymentRes.ExtraInformation;
                    // The row is read again by the reference number. If it is not found, the
                    // response is still filled but nothing is saved.
                    TransactionData transaction_NotifyInvoicePayment = TransactionDBHelper.GetTransaction(braroNiaRefNo);
                    if (transaction_NotifyInvoicePayment != null)
                    {
                        transaction_NotifyInvoicePayment.InvoiceNumber = confirmPaymentRes.InvoiceNumber;
                        transaction_NotifyInvoicePayment.ExtraInformation = confirmPaymentRes.ExtraInformation;
                        transaction_NotifyInvoicePayment.Reported = (int)ReportedStates.Sent;
                        TransactionDBHelper.SaveTransaction(transaction_NotifyInvoicePayment);
                    }
                }
                // The response carries an empty string, not null, when the notification failed or
                // returned no display data.
                if (responseParameter.DisplayData == null)
                    responseParameter.DisplayData = string.Empty;
                // JsonConvert turns a null response into the text "null", so the log then still
                // gets a response entry.
                responseJson = JsonConvert.SerializeObject(confirmPaymentRes);
            }
            catch (Exception ex)
            {
                LogManager.LogException(ex);
            }
            finally
            {
                // Nothing is logged when an exception came before the request was serialized, for
                // example from a bad field id.
                if (!string.IsNullOrWhiteSpace(requestJson))
                {
                    string encryptedMethod = RC5DataEncryption.EncryptData("NotifyInvoicePayment");
                    LogManager.LogCommunicationMessage(null, null, RC5DataEncryption.EncryptData(requestJson), string.IsNullOrWhiteSpace(responseJson) ? null : RC5DataEncryption.EncryptData(responseJson), 0, transactionTerminal.NodeId, transactionMerchant.MerchantRefId, null, null, 0, null, 0, encryptedMethod);
                }
            }
        }
        /// <summary>
        /// Sends a void of an invoice payment, with NetworkReferenceNumber taken from the request's
        /// TransactionNo and TransactionRefNo from the response. On success it copies the returned
        /// invoice number and extra information onto the stored row and marks it Reported Sent.
        /// Exceptions are logged and swallowed, and nothing is put on the response.
        /// </summary>
        private void VoidInvoicePayment(R responseParameter, T transaction, long braroNiaRefNo)
        {
            string requestJson = string.Empty;
            string responseJson = string.Empty;
            try
            {
                var invalidatePaymentReq = new VoidInvoicePaymentExReq()
                {
                    MerchantId = Convert.ToInt64(transactionMerchant.MerchantId),
                    Amount = AmountConverter.ConvertFromPiaster(Convert.ToDecimal(transaction.AmountTrxn), decimalFraction),
                    Currency = transaction.CurrencyCodeTrxn,
                    TerminalId = transaction.CardAcceptorTerminalID,
                    NetworkReferenceNumber = transaction.TransactionNo,
                    TransactionRefNo = responseParameter.TransactionNo,
                    PaymentMethod = InvoicePaymentMethod.Card,
                    BraroNiaRefNo = braroNiaRefNo,
                    InvoiceNumber = transaction.InvoiceNo,
                    SystemTraceNum = transaction.SystemTraceNr
                };
                requestJson = JsonConvert.SerializeObject(invalidatePaymentReq);
                var invalidatePaymentRes = InvoiceCloudCommunicator.Instance.SendRequest<VoidInvoicePaymentExRes>(invalidatePaymentReq, InvoiceCloudCommunicatorServices.VoidInvoicePaymentEx, RequestLanguage);
                if (invalidatePaymentRes != null && invalidatePaymentRes.Success)
                {
                    TransactionData transaction_VoidInvoicePayment = TransactionDBHelper.GetTransaction(braroNiaRefNo);
                    if (transaction_VoidInvoicePayment != null)
                    {
                        transaction_VoidInvoicePayment.InvoiceNumber = invalidatePaymentRes.InvoiceNumber;
                        transaction_VoidInvoicePayment.ExtraInformation = invalidatePaymentRes.ExtraInformation;
                        transaction_VoidInvoicePayment.Reported = (int)ReportedStates.Sent;
                        TransactionDBHelper.SaveTransaction(transaction_VoidInvoicePayment);
                    }
                }
                responseJson = JsonConvert.SerializeObject(invalidatePaymentRes);
            }
            catch (Exception ex)
            {
                LogManager.LogException(ex);
            }
            finally
            {
                // Unlike the other two notifications, this log call runs whether or not the
                // request was serialized.
                LogManager.LogCommunicationMessage(null, null, RC5DataEncryption.EncryptData(requestJson), string.IsNullOrWhiteSpace(responseJson) ? null : RC5DataEncryption.EncryptData(responseJson), 0, transactionTerminal.NodeId, transactionMerchant.MerchantRefId);
            }
        }
        /// <summary>
        /// Confirms payment of the order whose key CheckOrderStatus stored in orderKey, then marks
        /// the stored row Reported Sent. ReceiptNo is the RRN, or the STAN when there is no RRN.
        /// PaymentMethod is the card type, a dash and CardNo, for example "VISA-" followed by
        /// CardNo; when the type is unknown it starts with just "-". Exceptions are logged and
        /// swallowed.
        /// </summary>
        private void NotifyOrderPayment(T requestParameter, R responseParameter, long BraroNiaRefNo)
        {
            string requestJson = string.Empty;
            string responseJson = string.Empty;
            try
            {
                var confirmPaymentReq = new ConfirmPaymentOrderExternalReq() { OrderId = orderKey, BraroNiaTxnSource = "Cube", PaymentRefNumber = responseParameter.TransactionNo };
                confirmPaymentReq.ReceiptNo = currentTransaction.RRN == null ? currentTransaction.STAN : currentTransaction.RRN.ToString();
                confirmPaymentReq.PaymentMethod = GetCardType(currentTransaction) + "-" + currentTransaction.CardNo;
                confirmPaymentReq.BraroNiaRefNo = BraroNiaRefNo;
                // The merchant email is added only when this configuration flag is on, and only
                // from the first profile returned for the merchant.
                var notifyOrderMerchant = SysConfigurationManager.GetConfParamBool(ConfParameterConstants.SendOrderNotificationToMerchant);
                if (notifyOrderMerchant)
                {
                    var merchantUsersProfiles = UserProfileDBHelper.GetMerchantUserProfiles(merchantChannel.MerchantRefIdForSupportServices);
                    if (merchantUsersProfiles != null && merchantUsersProfiles.Any())
                    {
                        confirmPaymentReq.MerchantEmail = merchantUsersProfiles.First().Email;
                    }
                }
                requestJson = JsonConvert.SerializeObject(confirmPaymentReq);
                var confirmPaymentRes = InvoiceCloudCommunicator.Instance.SendRequest<ConfirmPaymentOrderExternalRes>(confirmPaymentReq, InvoiceCloudCommunicatorServices.ConfirmPaymentOrder, RequestLanguage, false);
                if (confirmPaymentRes != null && confirmPaymentRes.Success)
                {
                    TransactionData transaction_NotifyOrderPayment = TransactionDBHelper.GetTransaction(BraroNiaRefNo);
                    if (transaction_NotifyOrderPayment != null)
                    {
                        transaction_NotifyOrderPayment.Reported = (int)ReportedStates.Sent;
                        TransactionDBHelper.SaveTransaction(transaction_NotifyOrderPayment);
                    }
                }
                responseJson = JsonConvert.SerializeObject(confirmPaymentRes);
            }
            catch (Exception ex)
            {
                LogManager.LogException(ex);
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(requestJson))
                {
                    LogManager.LogCommunicationMessage(null, null, RC5DataEncryption.EncryptData(requestJson), string.IsNullOrWhiteSpace(responseJson) ? null : RC5DataEncryption.EncryptData(responseJson), 0, transactionTerminal.NodeId, transactionMerchant.MerchantRefId);
                }
            }
        }
        /// <summary>
        /// Works out a scheme name from the card number's first digit and the message format of the
        /// transaction's host. A MeezaSwitch host always gives "Meeza", even for a card starting
        /// with 4 or 5. Otherwise 4 gives "VISA", 5 gives "MASTERCARD", and any other digit or an
        /// empty CardNo gives an empty string.
        /// </summary>
        public static string GetCardType(Common.DbPropertyLayer.Transaction txn)
        {
            string cardScheme = string.Empty;
            if (!string.IsNullOrWhiteSpace(txn.CardNo))
            {
                // If no host matches HostRefId, the format stays empty and only the first digit
                // decides the result.
                var hostData = MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(x => x.HostRefId == txn.HostRefId);
                string hostMessageFormat = string.Empty;
                if (hostData != null)
                {
                    hostMessageFormat = hostData.MessageFormat.ToString();
                }
                if (txn.CardNo.StartsWith("4") && !hostMessageFormat.Equals(MessageFormat.MeezaSwitch.ToString()))
                {
                    cardScheme = "VISA";
                }
                else if (txn.CardNo.StartsWith("5") && !hostMessageFormat.Equals(MessageFormat.MeezaSwitch.ToString()))
                {
                    cardScheme = "MASTERCARD";
                }
                else if (hostMessageFormat.Equals(MessageFormat.MeezaSwitch.ToString()))
                {
                    cardScheme = "Meeza";
                }
            }
            return cardScheme;
        }
        /// <summary>
        /// Rewrites a request log before it is stored. The plain card number becomes the masked one
        /// when both are set. For listed host formats the CVV inside that host's text pattern
        /// becomes XXX. For EPG hosts, the user name, decrypted password and customer are replaced
        /// by as many X characters as they have. Only exact text matches of these patterns are
        /// changed.
        /// </summary>
        private string MaskRequest(ExecuteTransactionReq transaction, string messageLog, HostsCommunicator dstHost, AdditionalConfigurations additionalConfigurations = null)
        {
            if (!string.IsNullOrWhiteSpace(maskedCardNo) && !string.IsNullOrWhiteSpace(plainCardNo))
            {
                messageLog = messageLog.Replace(plainCardNo, maskedCardNo);
            }
            if (!string.IsNullOrWhiteSpace(transaction.cvv2) && ((dstHost.MessageFormat == MessageFormat.Gold5 || dstHost.MessageFormat == MessageFormat.JpmmgIntegrator || dstHost.MessageFormat == MessageFormat.MPGSNBE || dstHost.MessageFormat == MessageFormat.ATMAdaptor) || (dstHost.MessageFormat == MessageFormat.EPGMerchantAuthentication)))
            {
                // The default pattern applies only to Gold5; every other listed format picks its
                // own pattern below. With cvv2 "123", "vpc_CardSecurityCode=123&" becomes
                // "vpc_CardSecurityCode=XXX&".
                var securityCodekey = "vpc_CardSecurityCode={0}&";
                if (dstHost.MessageFormat == MessageFormat.JpmmgIntegrator)
                {
                    securityCodekey = "\"securityCode\":{0}";
                }
                else if (dstHost.MessageFormat == MessageFormat.ATMAdaptor)
                {
                    securityCodekey = "\"securityCode\":\"{0}\"";
                }
                else if (dstHost.MessageFormat == MessageFormat.MPGSNBE)
                {
                    // This pattern is just the quoted CVV, so any quoted value equal to it
                    // anywhere in the log is replaced.
                    securityCodekey = "\"{0}\"";
                }
                else if (dstHost.MessageFormat == MessageFormat.EPGMerchantAuthentication)
                {
                    securityCodekey = "\"VerifyCode\":\"{0}\"";
                }
                var securityCode = string.Format(securityCodekey, transaction.cvv2);
                var changedCode = string.Format(securityCodekey, "XXX");
                messageLog = messageLog.Replace(securityCode, changedCode);
            }
            if(additionalConfigurations != null)
            {
                if (dstHost.MessageFormat == MessageFormat.EPGMerchantAuthentication)
                {
                    // The direct cast throws InvalidCastException when an EPG host is given
                    // another configuration type.
                    var additionalInfo = (EPGConfigurations)additionalConfigurations;
                    if (additionalInfo != null)
                    {
                        if (!string.IsNullOrWhiteSpace(additionalInfo.UserName))
                        {
                            var username = string.Format("\"UserName\":\"{0}\"", additionalInfo.UserName);
                            var maskedUsername = string.Format("\"UserName\":\"{0}\"", string.Join(string.Empty, Enumerable.Repeat("X", additionalInfo.UserName.Length).ToArray()));
                            messageLog = messageLog.Replace(username, maskedUsername);
                        }
                        if (!string.IsNullOrWhiteSpace(additionalInfo.Password))
                        {
                            // The stored password is decrypted with RC4DataEncryption so that its
                            // plain form in the log can be matched. An eight-character password
                            // becomes eight X characters.
                            var pass = RC4DataEncryption.DecryptData(additionalInfo.Password);
                            var password = string.Format("\"Password\":\"{0}\"", pass);
                            var maskedPassword = string.Format("\"Password\":\"{0}\"", string.Join(string.Empty, Enumerable.Repeat("X", pass.Length).ToArray()));
                            messageLog = messageLog.Replace(password, maskedPassword);
                        }
                        if (!string.IsNullOrWhiteSpace(additionalInfo.Customer))
                        {
                            var customer = string.Format("\"Customer\":\"{0}\"", additionalInfo.Customer);
                            var maskedCustomer = string.Format("\"Customer\":\"{0}\"", string.Join(string.Empty, Enumerable.Repeat("X", additionalInfo.Customer.Length).ToArray()));
                            messageLog = messageLog.Replace(customer, maskedCustomer);
                        }
                    }
                }
            }
            return messageLog;
        }
        /// <summary>
        /// Puts the masked card number in both response logs, the second through ref, and sets
        /// transaction.PAN to the masked number so later code never sees the plain PAN. Unlike
        /// MaskMessage it does not check first, and string.Replace throws when plainCardNo is null
        /// or empty.
        /// </summary>
        private string MaskResponse(ExecuteTransactionReq transaction, string txResponseLog, ref string responseLog)
        {
            txResponseLog = txResponseLog.Replace(plainCardNo, maskedCardNo);
            responseLog = responseLog.Replace(plainCardNo, maskedCardNo);
            transaction.PAN = maskedCardNo;
            return txResponseLog;
        }
        /// <summary>
        /// Returns the message unchanged unless both the plain and masked card numbers are set.
        /// </summary>
        private string MaskMessage(string message)
        {
            if (!string.IsNullOrWhiteSpace(maskedCardNo) && !string.IsNullOrWhiteSpace(plainCardNo))
            {
                return message.Replace(plainCardNo, maskedCardNo);
            }
            return message;
        }
        /// <summary>
        /// The MPGS authorization code goes both onto the transaction and into the shared
        /// MPGSAuthCode field.
        /// </summary>
        private void UpdateAuthCodeForMPGS(ExecuteTransactionReq transaction, MPGSRes mpgsResponse)
        {
            transaction.AuthCode = MPGSAuthCode = mpgsResponse.transaction.authorizationCode;
        }
        /// <summary>
        /// Clears the four MPGS-specific values on a response object.
        /// </summary>
        static void CleanParameterForMPGS(ExecuteTransactionRes txResponse)
        {
            txResponse.MPGSOrderId = null;
            txResponse.MPGSTransactionId = null;
            txResponse.orderStatus = null;
            txResponse.orderResult = null;
        }
        /// <summary>
        /// Copies the MPGS ids into shared fields. This must happen before CleanParameterForMPGS
        /// runs on the same response; otherwise the copied ids are null.
        /// </summary>
        private void FillMPGSOrderIdAndMPGSTrxnId(ExecuteTransactionRes txResponse)
        {
            MPGSOrderId = txResponse.MPGSOrderId;
            MPGSTrxnId = txResponse.MPGSTransactionId;
        }
    }
}
