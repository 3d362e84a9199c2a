/*
 * Emails a transaction receipt. It checks the recipient address, fetches the receipt through
 * FetchCustomerReceipt, and rejects fetches that failed or were not approved. The body is either
 * the receipt's own mail body or a short line with the receipt image attached. When the bank's
 * configuration names a notification host, a notification model is built too, and everything is
 * passed to SendEmailAsync. Failures are thrown to the caller rather than written into the
 * response, and the returned R is new with no fields set.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.BankNotificationManagement;
using Common.Message.TransactionMessages;
using Framework.Definitions;
using Framework.Manager;
using PBL.Utilities;

namespace Framework.Core
{
    public class SendReceipt : SendReceipt<SendtransactionReceiptReq, SendtransactionReceiptRes>
    {
        
    }

    public class SendReceipt<T, R> : PBLOperationBase<T, R>
        where T : SendtransactionReceiptReq, new()
        where R : SendtransactionReceiptRes, new()
    {
        public override R ExecuteOperation(T requestParameter)
        {
            R response = new R();

            Regex regex = new Regex(@"^([\w\.\-]+)@([\w\-]+)((\.(\w){2,})+)$");
            Match match = regex.Match(requestParameter.EmailTo);
            
            //Send Receipt with email
            if (!match.Success)
            {
                throw new PBLBusinessException(MwServerConstants.InvalidEmailTo);
            }
            
            FetchCustomerReceipt fetchCustomerReceiptOperation = new FetchCustomerReceipt();
            fetchCustomerReceiptOperation.AllowAnonymous = true;
            
            FetchCustomerReceiptReq requestFetchCustomerReceipt = null;
            requestFetchCustomerReceipt = new FetchCustomerReceiptReq
            {
                ExternalReceiptNo = requestParameter.ExternalReceiptNo,
                TransactionId = requestParameter.TransactionId,
                MerchantId = requestParameter.MerchantId,
                MerchantRefId = requestParameter.MerchantRefId
            };
            FetchCustomerReceiptRes receiptResponse = fetchCustomerReceiptOperation.ExecuteOperation(requestFetchCustomerReceipt);
            // Throws only when the fetch failed and Errors is not null, joining the errors with
            // commas; a failure with null Errors moves on to the ResponseCode check.
            if (receiptResponse.Success != SuccessEnum.Success
                && receiptResponse.Errors != null)
            {
                throw new PBLBusinessException(string.Join(",", receiptResponse.Errors.ToArray()));
            }
            
            // Only ResponseCode 0 counts as approved; null or any other value stops the send.
            if(receiptResponse.ResponseCode == null || receiptResponse.ResponseCode != 0)
            {
                throw new PBLBusinessException("Transaction is not approved, Can't send transaction receipt.");
            }

            MailDocument emailAttatchment = new MailDocument();
            var receiptBase64 = receiptResponse.Receipt;
            var receiptNumber = receiptResponse.ReceiptNo;
            // The Base64 receipt becomes a JPEG attachment named after the receipt number, or
            // "image.jpg" when the number is null; with no receipt data, the attachment has no
            // file but is still passed when attachments are sent.
            if (!string.IsNullOrWhiteSpace(receiptBase64))
            {
                byte[] bytes = Convert.FromBase64String(receiptBase64);
                MemoryStream streamBitmap = new MemoryStream(bytes);
                emailAttatchment.FileName = string.Format("{0}.jpg" , (receiptNumber ?? "image"));
                emailAttatchment.File = streamBitmap;
            }
            
            string subject = string.Format("{0} Transaction Receipt Number {1}",
                receiptResponse.MerchantName, receiptNumber);

            bool SendAttachment = true;
            string messageText = string.Empty;
            // A non-empty mail body from the receipt becomes the message and turns the attachment
            // off; hideDcc follows the same flag, so it is true only when the image is attached.
            if (!string.IsNullOrWhiteSpace(receiptResponse.MailBody))
            {
                messageText += receiptResponse.MailBody;
                SendAttachment = false;
            }
            else
                messageText = string.Format(@"Attached is the Receipt number {0}<br/>", receiptNumber);

            BankNotificationModel bankNotificationModel = null;
            if (receiptResponse != null)
            {
                var bankConfiguration = CacheManager.Instance
                    .GetBankConfiguration(receiptResponse.BankId);
                // The notification model is built only when the bank configuration exists and has
                // a positive notification host id; otherwise null is passed. TerminalId is
                // formatted with "0", which gives its whole-number digits.
                if (bankConfiguration != null && bankConfiguration.HostRefIdForNotification > 0)
                {
                    bankNotificationModel = new BankNotificationModel()
                    {
                        MerchantId = receiptResponse.MerchantId,
                        TerminalId = receiptResponse.TerminalId.ToString("0"),
                        Action = BankNotificationManagementConstants.SendReceipt,
                        MerchantName = receiptResponse.MerchantName,
                        TransactionAmount = receiptResponse.TransTotalAmount.ToString(),
                        ExternalReceiptNo = receiptResponse.ReceiptNo,
                        MerchantRefId = receiptResponse.MerchantRefId,
                        TerminalNodeId = receiptResponse.TerminalNodeId.ToString(),
                        TransactionId = receiptResponse.TransactionId.ToString(),
                        CardHolderName = receiptResponse.CardHolderName,
                        MaskCard = receiptResponse.MaskCard,
                        TransactionDateTime = receiptResponse.TransactionDateTime
                    };
                }
            }

            SendEmailAsync(requestParameter.EmailTo, subject, messageText, true,
                !SendAttachment ? null : new System.Collections.Generic.List<MailDocument>() { emailAttatchment },
                bankId: receiptResponse.BankId,
                hideDcc: SendAttachment,
                bankNotificationModel: bankNotificationModel
            );

            return response;
        }
        
    }
}
