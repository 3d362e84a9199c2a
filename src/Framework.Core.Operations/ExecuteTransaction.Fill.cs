using System;
using System.Collections.Generic;
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.BankNotificationManagement;
using Common.Message.CubeMessages;
using Common.Message.IntegrationMessages;
using Framework.Manager;
using PBL.Adapters;
using PBL.HostsCommunicatorEngine;
using PBL.Security;
using PBL.Utilities;

namespace Framework.Core
{
    /// <summary>ExecuteTransaction's own filling steps: the transaction type and entry mode, the card number in clear,
    /// masked and encrypted, and what the adapter needs to talk to the host.</summary>
    public partial class ExecuteTransaction<T, R> : CubeOperationBase<T, R>
        where T : ExecuteTransactionReq, new()
        where R : ExecuteTransactionRes, new()
    {
        /// <summary>The tokenization account of the merchant, when the card is to be saved.</summary>
        private TokenizationAccount TokenizationAccount { get; set; }

        /// <summary>What InvoiceCloud gave to show about the paid invoice.</summary>
        private string DisplayInfo { get; set; }

        /// <summary>The transaction type of the message type and processing code (the TransactionTypes table); a
        /// combination the table doesn't hold leaves the type as it was.</summary>
        private void FillTxnTypeId(ExecuteTransactionReq transaction, HostsCommunicator host)
        {
            if (int.TryParse(transaction.MessageTypeID, out int messageTypeId) && int.TryParse(transaction.ProcessingCode, out int processingCode))
            {
                int txnTypeId = CacheManager.Instance.WrapTransactionLookup(messageTypeId, processingCode, transaction.isOfflinePinValid ?? false);
                if (txnTypeId > 0)
                {
                    TxnTypeId = txnTypeId;
                }
            }
        }

        /// <summary>The entry mode from the first two digits of the POS entry mode.</summary>
        private void FillTxnEntryMode(ExecuteTransactionReq transaction, HostsCommunicator host)
        {
            TxnEntryMode = null;
            if (!string.IsNullOrWhiteSpace(transaction.POSEntryMode) && int.TryParse(transaction.POSEntryMode.PadLeft(3, '0').Substring(0, 2), out int mode)
                && Enum.IsDefined(typeof(EntryMode), mode))
            {
                TxnEntryMode = (EntryMode)mode;
            }
        }

        /// <summary>The card number in clear (the PAN, else the track 2 data's) and masked; a number already masked keeps
        /// the clear one found before.</summary>
        private void FillPlainCardNoAndMaskedCardNo(ExecuteTransactionReq transaction)
        {
            string cardNo = transaction.PAN;
            if (string.IsNullOrWhiteSpace(cardNo) && !string.IsNullOrWhiteSpace(transaction.Track2Data))
            {
                cardNo = transaction.Track2Data.Split('=')[0].TrimStart(';');
            }
            if (string.IsNullOrWhiteSpace(cardNo) || cardNo.Contains("X"))
            {
                return;
            }
            plainCardNo = cardNo;
            maskedCardNo = cardNo.MaskCard();
        }

        private void FillEncryptedCardNo()
        {
            encryptedCardNo = string.IsNullOrWhiteSpace(plainCardNo) ? null : RC5DataEncryption.EncryptData(plainCardNo);
        }

        /// <summary>Gives the adapter the host, the merchant, terminal and channel, the transaction type and the request's language.</summary>
        private void FillAdapterData(ExecuteTransactionReq transaction, long communicationLogId, MessagesAdapter adapter, HostsCommunicator host)
        {
            adapter.Host = host;
            adapter.TransactionMerchant = transactionMerchant;
            adapter.TransactionTerminal = transactionTerminal;
            adapter.MerchantChannel = merchantChannel;
            adapter.CommunicationLogId = communicationLogId;
            adapter.TransactionTypeId = TxnTypeId.GetValueOrDefault();
            adapter.IsWebRequest = transaction.IsWebRequest;
            adapter.RequestLanguage = RequestLanguage;
        }

        /// <summary>Throws what made the request invalid.</summary>
        private void ThrowExceptionForInvalidRequest()
        {
            throw validationEx ?? new PBLSystemException(MwServerConstants.InvalidRequest);
        }

        /// <summary>The amount the host approved, else the amount asked.</summary>
        private string GetTransactionAmount(R responseParameter, T requestParameter)
        {
            return !string.IsNullOrWhiteSpace(responseParameter.AmountTrxn) ? responseParameter.AmountTrxn : requestParameter.AmountTrxn;
        }

        /// <summary>Sends the receipt e-mail; useDescriptionColumn names the bank template's wording, which the sender here
        /// does not distinguish.</summary>
        private static void SendEmailAsync(string emailTo, string subject, string messageBody, bool isBodyHtml, List<MailDocument> attachments, long? bankId = null,
            bool useDescriptionColumn = false, BankNotificationModel bankNotification = null)
        {
            PBLOperationBase<T, R>.SendEmailAsync(emailTo, subject, messageBody, isBodyHtml, attachments, bankId: bankId, bankNotificationModel: bankNotification);
        }
    }
}
