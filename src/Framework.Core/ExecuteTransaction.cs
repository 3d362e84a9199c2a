/*
 * Fills NPS-bound transaction requests, checks input and host-link state, and emails customer
 * receipts for a partial transaction-execution class. FillDataForNPS reads the shared
 * merchantChannel, transactionTerminal and transactionMerchant fields, plus cached state, country
 * and bank data, and writes message type, terminal id, a fixed-width merchant name and acquirer
 * code onto the request. CheckMotoFlag and CheckNPSConnectionStatus stop processing by throwing
 * PBLBusinessException. SendReceipt and SendReceiptToTerminal fetch a receipt by token through
 * FetchCustomerReceipt, build a JPEG attachment and bank notification, and pass mail to
 * SendEmailAsync. Their failures are recorded in ListExceptionDetails instead of being thrown.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.BankNotificationManagement;
using Common.Message.CubeMessages;
using Common.Message.Framework.core;
using Common.Message.Framework.Logging;
using Common.Message.TransactionMessages;
using Framework.Definitions;
using Framework.Manager;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using PBL.Utilities;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Transactions;
using static Common.Constants.Resources.PBL_App_GlobalResources;
using PBLExtensions = PBL.Utilities.PBLExtensions;

namespace Framework.Core
{
    public partial class ExecuteTransaction<T,R> : CubeOperationBase<T, R>
        where T : ExecuteTransactionReq, new()
        where R : ExecuteTransactionRes, new()
    {
        /// <summary>
        /// The bankId parameter only picks the bank configuration for the acquirer code, while the
        /// request's BankId string comes from transactionMerchant.BankId, so the two can differ.
        /// </summary>
        private void FillDataForNPS(ExecuteTransactionReq transaction, long? bankId)
        {
            // Chooses MT0200 when the merchant channel is flagged single-message for Meeza,
            // otherwise MT0100.
            transaction.MessageTypeID = (merchantChannel.IsSingleMessageForMeeza) ? MessageTypeConstants.MT0200 : MessageTypeConstants.MT0100;
            // The acquirer's own terminal id is sent only for single-message channels with a
            // non-blank AcquirerTerminalId; otherwise the numeric TerminalId is formatted with
            // "0", giving a plain integer such as 12345.
            transaction.AcquirerTerminalId = (string.IsNullOrWhiteSpace(transactionTerminal.AcquirerTerminalId) || !merchantChannel.IsSingleMessageForMeeza) ? transactionTerminal.TerminalId.ToString("0") : transactionTerminal.AcquirerTerminalId;     

            // Empty defaults mean a missing or unmatched state or country becomes padding in the
            // merchant name rather than an error.
            string stateCode = string.Empty;
            string countryIso = string.Empty;
            if (transactionMerchant.StateId != null)
            {
                // StateId is matched against the cached state list, and the state's Name, not a
                // code field, fills the state slot.
                State state = CacheManager.Instance.StateList.FirstOrDefault(s => s.Id == transactionMerchant.StateId.GetValueOrDefault());
                if (state != null)
                { stateCode = state.Name; }
            }
            if (transactionMerchant.CountryId != null)
            {
                Country country = CacheManager.Instance.CountryList.FirstOrDefault(s => s.Id == transactionMerchant.CountryId.GetValueOrDefault());
                if (country != null)
                { countryIso = country.Iso; }
            }

            // Builds a fixed-layout field from four padded parts of widths 22, 13, 3 and 2.
            // Example: merchant "Cafe", state "Cairo", country "EG" gives "Cafe" plus 18 spaces,
            // "Cairo" plus 8 spaces, 3 spaces, then "EG".
            string MerchantName = string.Format("{0}{1}{2}{3}", Convert.ToString(transactionMerchant.MerchantName).PadRightExact(22, ' '), Convert.ToString(stateCode).PadRightExact(13, ' '), string.Empty.PadRightExact(3, ' '), Convert.ToString(countryIso).PadRightExact(2, ' '));
            transaction.MerchantName = MerchantName;
            transaction.AcquiringInstID = transactionMerchant.AcquirerId;
            // A missing category code is sent as "0" because GetValueOrDefault returns zero.
            transaction.MerchantType = transactionMerchant.CategoryCodeId.GetValueOrDefault().ToString();
            transaction.BankId = transactionMerchant.BankId.GetValueOrDefault().ToString();

            // A null bankId is looked up as bank 0.
            BankConfiguration bankConfiguration = CacheManager.Instance.GetBankConfiguration(bankId.GetValueOrDefault());
            if (bankConfiguration != null)
            {
                // Web requests get the e-commerce acquirer code and all others the POS code. With
                // no bank configuration NPSAcquirerCode is left as it was.
                transaction.NPSAcquirerCode = transaction.IsWebRequest ? bankConfiguration.NPSECommerceAcquirerCode : bankConfiguration.NPSPOSAcquirerCode;
            }
        }

        /// <summary>
        /// A blank MotoFlag is allowed. Otherwise only values from 0 to 4 pass, so "5" or "-1"
        /// throws InvalidMotoFlag.
        /// </summary>
        private static void CheckMotoFlag(ExecuteTransactionReq transaction)
        {
            if (!string.IsNullOrWhiteSpace(transaction.MotoFlag))
            {
                int motoFlag = -1;
                int.TryParse(transaction.MotoFlag, out motoFlag);
                if (motoFlag < 0 || motoFlag > 4)
                {
                    throw new PBLBusinessException(MwServerConstants.InvalidMotoFlag);
                }
            }
        }

        /// <summary>
        /// Logoff is checked first, so a logged-off link reports IssuerInoperative rather than
        /// NPSNotConnect. A link that is connected but not logged in, or logged in but not
        /// connected, still fails.
        /// </summary>
        private static void CheckNPSConnectionStatus()
        {
            if (NPSCommunicator.Instance.IsLogoff)
            {
                throw new PBLBusinessException(MwServerConstants.IssuerInoperative);
            }
            if (!NPSCommunicator.Instance.Isconnected || !NPSCommunicator.Instance.IsLoggedIn)
            {
                throw new PBLBusinessException(MwServerConstants.NPSNotConnect);
            }
        }

        /// <summary>
        /// Sends the receipt to the customer's email and, in production, a copy to the terminal
        /// email. Any failure is recorded rather than thrown, so the caller's result is unaffected.
        /// </summary>
        private void SendReceipt(T transaction, string receiptToken)
        {
            try
            {
                FetchCustomerReceipt fetchCustomerReceipt = new FetchCustomerReceipt();
                // The fetch operation is marked anonymous before ExecuteOperation runs it with
                // only the receipt token.
                fetchCustomerReceipt.AllowAnonymous = true;
                FetchCustomerReceiptReq fetchCustomerReceiptReq = new FetchCustomerReceiptReq();
                fetchCustomerReceiptReq.ReceiptToken = receiptToken;
                FetchCustomerReceiptRes fetchCustomerReceiptRes = fetchCustomerReceipt.ExecuteOperation(fetchCustomerReceiptReq);
                if (fetchCustomerReceiptRes.Success == SuccessEnum.Success)
                {
                    MailDocument receiptAttachment = new MailDocument();
                    string strReceipt = fetchCustomerReceiptRes.Receipt;
                    string strReceiptNo = fetchCustomerReceiptRes.ReceiptNo;
                    // When the fetched receipt is blank the attachment object is still created and
                    // sent, but without a file or file name.
                    if (!string.IsNullOrWhiteSpace(strReceipt))
                    {
                        // The receipt image arrives as Base64 text and is decoded into a memory
                        // stream for the attachment. Malformed Base64 throws here and ends up in
                        // the catch below.
                        byte[] imageBytes = Convert.FromBase64String(strReceipt);
                        MemoryStream ms = new MemoryStream(imageBytes);
                        // The attachment is named after the receipt number, or "image.jpg" when
                        // the number is null.
                        receiptAttachment.FileName = string.Format("{0}.jpg", strReceiptNo ?? "image");
                        receiptAttachment.File = ms;
                    }
                    string subject = string.Format("{0} Transaction Receipt Number {1}", transactionMerchant.MerchantName, strReceiptNo);
                    // A bank template supplies both subject and body. In that case the attachment
                    // is dropped and useDescriptionColumn is false in the sends below.
                    if (fetchCustomerReceiptRes.BankHasTemplate)
                        subject = fetchCustomerReceiptRes.MailSubject;

                    string emailBody = string.Empty;
                    if (!fetchCustomerReceiptRes.BankHasTemplate)
                    {
                        emailBody = string.Format("Attached is the Receipt number {0}<br/>", strReceiptNo);
                        // Without a template, any MailBody from the fetch is appended after the
                        // default receipt line.
                        if (!string.IsNullOrWhiteSpace(fetchCustomerReceiptRes.MailBody))
                            emailBody += fetchCustomerReceiptRes.MailBody;
                    }
                    else
                        emailBody = fetchCustomerReceiptRes.MailBody;

                    BankNotificationModel bankNotification = null;
                    // This bankId is the class's field, not a parameter, so no notification is
                    // built when it is unset.
                    if (bankId != null)
                    {
                        BankConfiguration bankConfiguration = CacheManager.Instance.GetBankConfiguration(bankId.GetValueOrDefault());
                        // A notification is attached only when the bank has a positive
                        // HostRefIdForNotification. A null value counts as 0 and disables it.
                        if (bankConfiguration != null && bankConfiguration.HostRefIdForNotification.GetValueOrDefault() > 0)
                        {
                            bankNotification = new BankNotificationModel()
                            {
                                MerchantId = transactionMerchant.MerchantId.ToString("0"),
                                TerminalId = transactionTerminal.TerminalId.ToString("0"),
                                Action = BankNotificationManagementConstants.SendReceipt,
                                MerchantName = transactionMerchant.MerchantName,
                                TransactionAmount = transaction.AmountTrxn,
                                ExternalReceiptNo = fetchCustomerReceiptRes?.ReceiptNo,
                                MerchantRefId = transactionMerchant?.MerchantRefId.ToString(),
                                TerminalNodeId = transactionTerminal.NodeId.ToString(),
                                TransactionId = fetchCustomerReceiptRes?.TransactionId.ToString(),
                                TransactionDateTime = fetchCustomerReceiptRes.TransactionDateTime,
                                CardHolderName = fetchCustomerReceiptRes.CardHolderName,
                                MaskCard = fetchCustomerReceiptRes.MaskCard
                            };
                        }
                    }


                    // The customer copy is sent only when the request carries an email address.
                    if (!string.IsNullOrWhiteSpace(transaction.email))
                    {
                        SendEmailAsync(transaction.email, subject, emailBody, true,
                            fetchCustomerReceiptRes.BankHasTemplate ? null : new List<MailDocument>() { receiptAttachment }, bankId: bankId, useDescriptionColumn: !fetchCustomerReceiptRes.BankHasTemplate, bankNotification: bankNotification);
                    }

                    // The terminal copy depends on the configured environment name matching
                    // Production, and it reuses the same subject, body, attachment and
                    // notification.
                    if (Common.Constants.Resources.PBL_App_GlobalResources.EnvironmentName == Common.Constants.EnvironmentName.Production.ToString())
                    {
                        SendEmailAsync(transactionTerminal.TerminalEmail, subject, emailBody, true,
                            fetchCustomerReceiptRes.BankHasTemplate ? null : new List<MailDocument>() { receiptAttachment }, bankId: bankId, useDescriptionColumn: !fetchCustomerReceiptRes.BankHasTemplate, bankNotification: bankNotification);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are collected instead of propagated, so a receipt problem does not
                // fail the transaction that produced it.
                ListExceptionDetails.Add(new ExceptionDetails(ex));
            }
        }

        /// <summary>
        /// Emails the receipt only to the terminal, and only when a terminal with a non-blank email
        /// is loaded. Unlike SendReceipt, it ignores bank templates, always attaches the receipt
        /// and always builds a bank notification.
        /// </summary>
        private void SendReceiptToTerminal(T transaction, string receiptToken)
        {
            try
            {
                if (transactionTerminal != null)
                {
                    if (!string.IsNullOrWhiteSpace(transactionTerminal.TerminalEmail))
                    {
                        FetchCustomerReceipt fetchCustomerReceipt = new FetchCustomerReceipt();
                        fetchCustomerReceipt.AllowAnonymous = true;
                        FetchCustomerReceiptReq fetchCustomerReceiptReq = new FetchCustomerReceiptReq();
                        fetchCustomerReceiptReq.ReceiptToken = receiptToken;
                        FetchCustomerReceiptRes fetchCustomerReceiptRes = fetchCustomerReceipt.ExecuteOperation(fetchCustomerReceiptReq);
                        if (fetchCustomerReceiptRes.Success == SuccessEnum.Success)
                        {
                            MailDocument receiptAttachment = new MailDocument();
                            string strReceipt = fetchCustomerReceiptRes.Receipt;
                            string strReceiptNo = fetchCustomerReceiptRes.ReceiptNo;
                            if (!string.IsNullOrWhiteSpace(strReceipt))
                            {
                                byte[] imageBytes = Convert.FromBase64String(strReceipt);
                                MemoryStream ms = new MemoryStream(imageBytes);
                                receiptAttachment.FileName = string.Format("{0}.jpg", strReceiptNo ?? "image");
                                receiptAttachment.File = ms;
                            }
                            string subject = string.Format("{0} Transaction Receipt Number {1}", transactionMerchant.MerchantName, strReceiptNo);
                            // Subject and body are always the default text, even if the bank has a
                            // template.
                            string emailBody = string.Format("Attached is the Receipt number {0}<br/>", strReceiptNo);
                            // CardHolderName comes from the incoming request here, while
                            // SendReceipt takes it from the fetched receipt. Ids use plain
                            // ToString instead of the "0" format.
                            BankNotificationModel bankNotification = new BankNotificationModel()
                            {
                                MerchantId = transactionMerchant.MerchantId.ToString(),
                                TerminalId = transactionTerminal.TerminalId.ToString(),
                                Action = BankNotificationManagementConstants.SendReceipt,
                                MerchantName = transactionMerchant.MerchantName,
                                TransactionAmount = transaction.AmountTrxn,
                                ExternalReceiptNo = fetchCustomerReceiptRes?.ReceiptNo,
                                MerchantRefId = transactionMerchant.MerchantRefId.ToString(),
                                TerminalNodeId = transactionTerminal.NodeId.ToString(),
                                CardHolderName = transaction.CardHolderName,
                                MaskCard = fetchCustomerReceiptRes.MaskCard,
                                TransactionDateTime = fetchCustomerReceiptRes.TransactionDateTime,
                                TransactionId = fetchCustomerReceiptRes.TransactionId.ToString()
                            };
                            // useDescriptionColumn is always true here, matching the non-template
                            // path in SendReceipt.
                            SendEmailAsync(transactionTerminal.TerminalEmail, subject, emailBody, true,
                                new List<MailDocument>() { receiptAttachment }, bankId: bankId, useDescriptionColumn: true, bankNotification: bankNotification);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // As in SendReceipt, errors are only recorded so the transaction result is not
                // affected.
                ListExceptionDetails.Add(new ExceptionDetails(ex));
            }
        }
    }
}
