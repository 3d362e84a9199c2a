/*
 * Checks follow-up transactions (reversals, voids, refunds and chargebacks) against the original
 * transaction stored in the database, sends reversals to the host, and gathers host results into
 * this operation. FillDataFromOriginalTrxn finds the original by STAN, id, receipt number or RRN,
 * depending on the host message format. It rejects disallowed cases by throwing, and copies
 * amount, STAN, entry mode and detokenized card data from the original into the request. It writes
 * the shared originalTrxn field and may set isMustReversal. CheckTransactionAndRevesal reads
 * isMustReversal right after calling it to decide whether to send the rebuilt request, with up to
 * three attempts. The other members copy adapter and host exception logs and external message text
 * into this operation, build the communication log record, check order, invoice and push-order
 * state, and mark a push order completed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Common.Constants;
using Common.Exceptions;
using PBL.Utilities;
using PBL.HostsCommunicatorEngine;
using Common.Message.CubeMessages;
using Common.DbPropertyLayer;
using Common.Message.IntegrationMessages;

using PBL.Adapters;
using Common.Message;
using Common.Message.IntegrationMessages.Security;
using PBL.DBHelper;
using Common.Message.IntegrationMessages.Signon;
using Common.Message.IntegrationMessages.Binlookup;
using PBL.Security.ManagerSecure;
using PBL.Security;
using Common.Message.IntegrationMessages.Tokenization;
using Common.Constants.Reporting;
using Framework.Manager;
using Common.Message.IntegrationMessages.Dual;
using Common.DbPropertyLayer.MPGIS;
using HtmlSanitizationLibrary;
using Framework.Core.Exceptions;
using PBL.Helpers;
using Microsoft.Security.Application;
using Msn = Common.Message.IntegrationMessages.Mondex;
using Psf = Common.Message.IntegrationMessages.Psf;

namespace Framework.Core
{
    public partial class ExecuteTransaction<T, R> : CubeOperationBase<T, R>
        where T : ExecuteTransactionReq, new() where R : ExecuteTransactionRes, new()
    {
        /// <summary>
        /// Fills request fields from the stored original transaction and applies the follow-up
        /// rules. It signals failure by throwing PBLBusinessException or PBLSystemException, or,
        /// for MT0400, by returning early after setting Message and an MWActionCode of 400 on
        /// txResponse.
        /// </summary>
        private void FillDataFromOriginalTrxn(ExecuteTransactionReq transaction, HostsCommunicator dstHost, ExecuteTransactionRes txResponse)
        {


            // This first branch handles auto-batch requests for any format other than the four
            // named here. JCBSmeb is not excluded, so it reaches the second branch only when
            // isAutoBatch is false; the four named formats reach it whatever isAutoBatch holds.
            if (isAutoBatch && dstHost.MessageFormat != MessageFormat.JCBSmartboss && dstHost.MessageFormat != MessageFormat.MASTERCARDSmart && dstHost.MessageFormat != MessageFormat.USaepayMeezaQR && dstHost.MessageFormat != MessageFormat.JCBSmart)
            {
                // Only the four message types checked here, combined with the four processing
                // codes checked below, are handled; any other request leaves this branch without
                // changes.
                if (transaction.MessageTypeID == MessageTypeConstants.MT0200 || transaction.MessageTypeID == MessageTypeConstants.MT0400 ||
                    transaction.MessageTypeID == MessageTypeConstants.MT0320 || transaction.MessageTypeID == MessageTypeConstants.MT0220)
                {
                    if ((transaction.ProcessingCode == ProcessingCodeConstants.PC000000 || transaction.ProcessingCode == ProcessingCodeConstants.PC200000
                        || transaction.ProcessingCode == ProcessingCodeConstants.PC020000 || transaction.ProcessingCode == ProcessingCodeConstants.PC220000))
                    {
                        // The original is looked up by the request's own STAN. The exception is an
                        // MT0200 with PC020000 or PC220000, which must name the original in
                        // OrgTrxnStan; a blank value is rejected with E042 before any lookup.
                        string originalStan = transaction.SystemTraceNr;
                        if (transaction.MessageTypeID == MessageTypeConstants.MT0200 && (transaction.ProcessingCode == ProcessingCodeConstants.PC020000 || transaction.ProcessingCode == ProcessingCodeConstants.PC220000))
                        {
                            originalStan = transaction.OrgTrxnStan;
                            if (String.IsNullOrWhiteSpace(originalStan))
                                throw new PBLBusinessException(this.GetErrorMessage(ErrorMessagesEnum.E042_ORIGINAL_TRANSACTION_NOT_FOUND, RequestLanguage));
                        }
                        // A plain MT0200 with PC000000 or PC200000 needs no original, so the
                        // lookup is skipped and the originalTrxn field keeps whatever it already
                        // held.
                        if (transaction.MessageTypeID != MessageTypeConstants.MT0200 || (transaction.ProcessingCode != ProcessingCodeConstants.PC000000 && transaction.ProcessingCode != ProcessingCodeConstants.PC200000))
                        {
                            // The lookup is scoped to batch, terminal node and merchant.
                            // Convert.ToInt32 throws FormatException when BatchID is not numeric.
                            originalTrxn = TransactionDBHelper.GetTransactionByStan(Convert.ToInt32(transaction.BatchID),
                                    transactionTerminal.NodeId, transactionMerchant.MerchantRefId, originalStan);
                        }
                        Transaction transactionVoid = null;
                        // A void record is searched for only when the original is a
                        // PreAuthorization or Refund. Finding one blocks both a reversal and a
                        // second void below.
                        if (originalTrxn != null && (originalTrxn.TxnTypeId == (int)OperationEnum.PreAuthorization || originalTrxn.TxnTypeId == (int)OperationEnum.Refund))
                        {
                            transactionVoid = TransactionDBHelper.GetVoidTransactionByStan(Convert.ToInt32(transaction.BatchID),
                                transactionTerminal.NodeId, transactionMerchant.MerchantRefId, originalStan);
                        }

                        if (transaction.MessageTypeID == MessageTypeConstants.MT0400)
                        {

                            // For a reversal, the response STAN is the last STAN recorded for this
                            // merchant, terminal node and batch, not the STAN from the request.
                            txResponse.SystemTraceNr = TransactionDBHelper.GetLastStanForTransaction(transactionMerchant.MerchantRefId, transactionTerminal.NodeId, Convert.ToInt32(transaction.BatchID));
                            TransactionsToken trxnToken = null;
                            if (originalTrxn != null)
                            {
                                // A voided original cannot be reversed: the method returns with
                                // 400 and isMustReversal left unset.
                                if (transactionVoid != null)
                                {
                                    txResponse.Message = "can't Reverse Txn";
                                    txResponse.MWActionCode = Convert.ToString(400);
                                    return;
                                }
                                // SaveTransaction below persists the cleared ResponseCode. Any
                                // exception while reading the token or saving ends the reversal
                                // with the same 400 result.
                                originalTrxn.ResponseCode = null;
                                try
                                {
                                    if (originalTrxn.TxnTypeId == (int)OperationEnum.PreAuthorization ||
                                    originalTrxn.TxnTypeId == (int)OperationEnum.Refund)
                                    {
                                        trxnToken = TransactionsTokenDBHelper.GetTransactionsToken(originalTrxn.ID);
                                    }
                                    else if ((originalTrxn.TxnTypeId == (int)OperationEnum.Void ||
                                    originalTrxn.TxnTypeId == (int)OperationEnum.CancelPreAuthorizationCompletion))
                                    {
                                        // For a Void or CancelPreAuthorizationCompletion original,
                                        // the token comes from the transaction whose void STAN
                                        // equals the request's STAN, not from the original itself.
                                        var tmp = TransactionDBHelper.GetTransactionByVoidStan(Convert.ToInt32(transaction.BatchID),
                                        transactionTerminal.NodeId, transactionMerchant.MerchantRefId, transaction.SystemTraceNr);
                                        if (tmp != null)
                                        {
                                            trxnToken = TransactionsTokenDBHelper.GetTransactionsToken(tmp.ID);
                                        }
                                    }
                                    TransactionDBHelper.SaveTransaction(originalTrxn);
                                }
                                catch (Exception)
                                {
                                    txResponse.Message = "can't Reverse Txn";
                                    txResponse.MWActionCode = Convert.ToString(400);
                                    return;
                                }
                                // CheckTransactionAndRevesal reads this right after this method
                                // returns and sends the rebuilt request when it is true. It stays
                                // unset when no original was found, and the response is still set
                                // to the success action code below.
                                this.isMustReversal = true;
                                // Detokenized card data is copied only when the token service
                                // returns an entry whose Token matches exactly. Otherwise the
                                // request keeps its own card fields, and the reversal flag stays
                                // set.
                                if (trxnToken != null && !string.IsNullOrWhiteSpace(trxnToken.Token))
                                {
                                    var responseTokenization = FetchTokenData(new List<string>() { trxnToken.Token });
                                    if (responseTokenization != null && responseTokenization.Any())
                                    {
                                        var responseToken = responseTokenization.FirstOrDefault(s => s.Token == trxnToken.Token);
                                        if (responseToken != null)
                                        {
                                            transaction.PAN = responseToken.CardNumber;
                                            transaction.DateExpiration = responseToken.ExpDate;
                                            transaction.cvv2 = responseToken.CVV;
                                            transaction.Track2Data = responseToken.Track2Data;
                                            transaction.ICCardSystemRelatedData = responseToken.ICCardSystemRelatedData;
                                            transaction.PinBlock = responseToken.PinBlock;
                                            // Reason and function codes supplied in the request
                                            // are kept. The original's POS condition code and "91"
                                            // are used only when those fields are blank.
                                            if (string.IsNullOrWhiteSpace(transaction.MsgReasonCode))
                                            {
                                                transaction.MsgReasonCode = originalTrxn.PosConditionCode;
                                            }

                                            if (string.IsNullOrWhiteSpace(transaction.FunctionCode))
                                            {
                                                transaction.FunctionCode = "91";
                                            }
                                            // The entry mode is the original's TransactionMethodId
                                            // padded to at least three digits; for example, 51
                                            // becomes "051" and 123 stays "123".
                                            transaction.POSEntryMode = originalTrxn.TransactionMethodId.ToString().Length >= 3 ? originalTrxn.TransactionMethodId.ToString() : originalTrxn.TransactionMethodId.ToString().PadLeft(3, '0');
                                            transaction.AmountTrxn = originalTrxn.Amount.ToString();
                                            // The request is rewritten to the original's STAN,
                                            // amount and currency and to this terminal's id, so
                                            // the host receives the original transaction's
                                            // identity.
                                            transaction.SystemTraceNr = originalTrxn.STAN;
                                            transaction.CardAcceptorTerminalID = transactionTerminal.TerminalId.ToString("0");
                                            transaction.CurrencyCodeTrxn = originalTrxn.CurrencyId.ToString();
                                            // The processing code is set to match the original's
                                            // type; for example, an original Void gives PC020000
                                            // and a Refund gives PC200000. Any other type leaves
                                            // the code unchanged.
                                            if (originalTrxn.TxnTypeId == (int)OperationEnum.PreAuthorization) transaction.ProcessingCode = ProcessingCodeConstants.PC000000;
                                            else if (originalTrxn.TxnTypeId == (int)OperationEnum.Refund) transaction.ProcessingCode = ProcessingCodeConstants.PC200000;
                                            else if (originalTrxn.TxnTypeId == (int)OperationEnum.Void) transaction.ProcessingCode = ProcessingCodeConstants.PC020000;
                                            else if (originalTrxn.TxnTypeId == (int)OperationEnum.CancelPreAuthorizationCompletion) transaction.ProcessingCode = ProcessingCodeConstants.PC220000;
                                        }
                                    }
                                }
                            }
                            // This is set whenever an MT0400 reaches this point, including when no
                            // original was found.
                            txResponse.ActionCode = MiGSConstants.SuccessActionCode;
                            txResponse.Message = "Txn Reversed";
                        }
                        else if (transaction.ProcessingCode == ProcessingCodeConstants.PC020000 || transaction.ProcessingCode == ProcessingCodeConstants.PC220000)
                        {
                            // A PC020000 void may only target a PreAuthorization and a PC220000
                            // only a Refund. Anything else gets E012, and a missing original gets
                            // E042.
                            if (originalTrxn == null)
                            {
                                throw new PBLBusinessException(this.GetErrorMessage(ErrorMessagesEnum.E042_ORIGINAL_TRANSACTION_NOT_FOUND, RequestLanguage));
                            }
                            else
                            {
                                if (transaction.ProcessingCode == ProcessingCodeConstants.PC020000)
                                {
                                    if (originalTrxn.TxnTypeId != (int)OperationEnum.PreAuthorization)
                                        throw new PBLBusinessException(this.GetErrorMessage(ErrorMessagesEnum.E012_REVERSAL_NOT_ALLOWED, RequestLanguage));
                                }
                                else if (transaction.ProcessingCode == ProcessingCodeConstants.PC220000)
                                {
                                    if (originalTrxn.TxnTypeId != (int)OperationEnum.Refund)
                                        throw new PBLBusinessException(this.GetErrorMessage(ErrorMessagesEnum.E012_REVERSAL_NOT_ALLOWED, RequestLanguage));
                                }

                            }

                            // transactionVoid was looked up only for PreAuthorization or Refund
                            // originals, which are exactly the types allowed past the checks
                            // above.
                            if (transactionVoid != null)
                            {
                                throw new PBLBusinessException(this.GetErrorMessage(ErrorMessagesEnum.E041_ALREADY_VOIDED_TRANSACTION, RequestLanguage));
                            }

                            // This uses the same three-digit padding as the reversal path. It
                            // serves both as the fallback just below and as the forced mode after
                            // detokenization.
                            string defineEntryMode = originalTrxn.TransactionMethodId.ToString().Length >= 3 ? originalTrxn.TransactionMethodId.ToString() : originalTrxn.TransactionMethodId.ToString().PadLeft(3, '0');

                            // The request's entry mode is kept unless it is blank or "000", in
                            // which case the original's padded mode replaces it.
                            if (string.IsNullOrWhiteSpace(transaction.POSEntryMode) || transaction.POSEntryMode == "000")
                            {
                                transaction.POSEntryMode = defineEntryMode;
                            }

                            // The void carries the original's amount, currency, STAN, date and
                            // external receipt number (as RRN), whatever the request held.
                            transaction.AmountTrxn = Convert.ToString(originalTrxn.Amount);
                            transaction.CurrencyCodeTrxn = Convert.ToString(originalTrxn.CurrencyId);
                            transaction.SystemTraceNr = originalTrxn.STAN;
                            // A null original date becomes DateTime's default value, which formats
                            // as "0101".
                            transaction.DateEffective = originalTrxn.Date.GetValueOrDefault().ToString("MMdd");
                            transaction.RetrievalRefNr = originalTrxn.ExternalReceiptNo;
                            // The first two digits of the padded entry mode decide whether card
                            // data is missing: "01" needs PAN, expiry and CVV2, while "02", "80"
                            // and "05" need Track2. For example, mode "12" pads to "012" and gives
                            // "01". Any other mode skips detokenization.
                            if ((transaction.POSEntryMode.PadLeft(3, '0').Substring(0, 2) == "01" && (string.IsNullOrWhiteSpace(transaction.PAN)
                                || string.IsNullOrWhiteSpace(transaction.DateExpiration)
                                || string.IsNullOrWhiteSpace(transaction.cvv2))) ||
                                ((transaction.POSEntryMode.PadLeft(3, '0').Substring(0, 2) == "02"
                                || transaction.POSEntryMode.PadLeft(3, '0').Substring(0, 2) == "80")
                                && string.IsNullOrWhiteSpace(transaction.Track2Data)) ||
                                (transaction.POSEntryMode.PadLeft(3, '0').Substring(0, 2) == "05"
                                && string.IsNullOrWhiteSpace(transaction.Track2Data)))
                            {
                                // Missing card data must be restored from the original's token, or
                                // the void is rejected with E043. A successful restore also forces
                                // the original's entry mode.
                                bool tokenized = false;
                                TransactionsToken transactionToken = TransactionsTokenDBHelper.GetTransactionsToken(originalTrxn.ID);
                                if (transactionToken != null && !string.IsNullOrWhiteSpace(transactionToken.Token))
                                {
                                    var responseTokenization = FetchTokenData(new List<string>() { transactionToken.Token });
                                    if (responseTokenization != null && responseTokenization.Any())
                                    {
                                        var responseToken = responseTokenization.FirstOrDefault(s => s.Token == transactionToken.Token);
                                        if (responseToken != null)
                                        {
                                            transaction.PAN = responseToken.CardNumber;
                                            transaction.DateExpiration = responseToken.ExpDate;
                                            transaction.cvv2 = responseToken.CVV;
                                            transaction.Track2Data = responseToken.Track2Data;
                                            transaction.ICCardSystemRelatedData = responseToken.ICCardSystemRelatedData;
                                            transaction.PinBlock = responseToken.PinBlock;
                                            if (string.IsNullOrWhiteSpace(transaction.MsgReasonCode))
                                            {
                                                transaction.MsgReasonCode = originalTrxn.PosConditionCode;
                                            }
                                            if (string.IsNullOrWhiteSpace(transaction.FunctionCode))
                                            {
                                                transaction.FunctionCode = "91";
                                            }
                                            transaction.POSEntryMode = defineEntryMode;
                                            tokenized = true;
                                        }
                                    }
                                }
                                if (!tokenized)
                                {
                                    throw new PBLBusinessException(this.GetErrorMessage(ErrorMessagesEnum.E043_CAN_NOT_SEND_ORIGINAL_DATA_IN_VOIDE, RequestLanguage));
                                }
                            }
                        }
                    }
                }
            }
            else if (dstHost.MessageFormat == MessageFormat.USaepayMeezaQR || dstHost.MessageFormat == MessageFormat.JCBSmart
                || dstHost.MessageFormat == MessageFormat.JCBSmartboss || dstHost.MessageFormat == MessageFormat.MASTERCARDSmart || dstHost.MessageFormat == MessageFormat.JCBSmeb)
            {
                // The second branch covers the listed void and refund codes for the five named
                // formats. A chargeback is detected from this operation's TxnTypeId, not from the
                // processing code.
                if (transaction.ProcessingCode == ProcessingCodeConstants.PC020000 || transaction.ProcessingCode == ProcessingCodeConstants.PC220000
                || transaction.ProcessingCode == ProcessingCodeConstants.PC200000 || transaction.ProcessingCode == ProcessingCodeConstants.PC200200
                || transaction.ProcessingCode == ProcessingCodeConstants.PC200300 || TxnTypeId == (int)OperationEnum.ChargeBack)
                {
                    // With a blank TransactionNo no lookup runs, and originalTrxn keeps its
                    // previous value for the null check below.
                    if (!String.IsNullOrWhiteSpace(transaction.TransactionNo))
                    {
                        if (dstHost.MessageFormat == MessageFormat.USaepayMeezaQR)
                        {
                            // Meeza QR rejects PC220000 and turns PC020000 into PC200000. A void
                            // request therefore goes through the refund amount limits below
                            // instead of taking the full original amount.
                            if (transaction.ProcessingCode == ProcessingCodeConstants.PC220000)
                            {
                                throw new PBLBusinessException(this.GetErrorMessage(ErrorMessagesEnum.E008_INVALID_TRANSACTION_TYPE, RequestLanguage));
                            }
                            if (transaction.ProcessingCode == ProcessingCodeConstants.PC020000)
                            {
                                transaction.ProcessingCode = ProcessingCodeConstants.PC200000;
                            }
                            // Meeza QR finds the original by its external receipt number and this
                            // terminal's id.
                            originalTrxn = TransactionDBHelper.GetTransactionByExternalReceiptNumber(transaction.TransactionNo, null, transactionTerminal.TerminalId);
                        }
                        else
                        {
                            if (dstHost.MessageFormat == MessageFormat.JCBSmart)
                            {
                                // JCBSmart takes the id from OriginalTransactionId, or else parses
                                // TransactionNo. A failed parse leaves 0, so no lookup is made and
                                // the request fails at the null check.
                                long originalTrxnId = 0;
                                if (transaction.OriginalTransactionId > 0)
                                {
                                    originalTrxnId = transaction.OriginalTransactionId;
                                }
                                else
                                {
                                    long.TryParse(transaction.TransactionNo, out originalTrxnId);
                                }
                                if (originalTrxnId > 0)
                                {
                                    originalTrxn = TransactionDBHelper.GetTransaction(originalTrxnId);
                                    // An original belonging to another terminal or another host is
                                    // discarded, as if it had not been found.
                                    if (originalTrxn != null && (originalTrxn.TerminalId != transactionTerminal.TerminalId ||
                                        originalTrxn.HostRefId != dstHost.HostRefId))
                                    {
                                        originalTrxn = null;
                                    }
                                }
                            }
                            else
                            {
                                if (transaction.OriginalTransactionId > 0)
                                {
                                    originalTrxn = TransactionDBHelper.GetTransaction(transaction.OriginalTransactionId);
                                }
                                else
                                {
                                    // Other formats fall back to an RRN lookup with
                                    // CardAcceptorTerminalID converted to decimal;
                                    // Convert.ToDecimal throws on non-numeric text.
                                    originalTrxn = TransactionDBHelper.GetTransactionByRRN(transaction.TransactionNo, Convert.ToDecimal(transaction.CardAcceptorTerminalID));
                                }
                                // Only the terminal must match here; the host is not compared.
                                if (originalTrxn != null && originalTrxn.TerminalId != transactionTerminal.TerminalId)
                                {
                                    originalTrxn = null;
                                }
                            }

                        }
                    }

                    if (originalTrxn == null)
                    {
                        // A missing original ends here as a PBLSystemException carrying E012,
                        // unlike the business exceptions raised elsewhere.
                        throw new PBLSystemException(this.GetErrorMessage(ErrorMessagesEnum.E012_REVERSAL_NOT_ALLOWED, RequestLanguage));
                    }
                    // An OrderRefund or OfflineRefund original cannot itself be refunded when this
                    // operation is a Refund.
                    if (originalTrxn.TxnTypeId == (int)OperationEnum.OrderRefund ||
                                        originalTrxn.TxnTypeId == (int)OperationEnum.OfflineRefund)
                    {
                        if (TxnTypeId == (int)OperationEnum.Refund)
                        {
                            throw new PBLBusinessException($"Transaction not allowed to refund.");
                        }
                    }

                    // This is the original's full value, amount plus tip plus fee; for example,
                    // 100 + 5 + 2 gives 107.
                    decimal maxAmount = Convert.ToDecimal(originalTrxn.Amount) + Convert.ToDecimal(originalTrxn.TipAmount) + Convert.ToDecimal(originalTrxn.FeeAmount);
                    if (dstHost.MessageFormat == MessageFormat.MASTERCARDSmart)
                    {
                        // MASTERCARDSmart needs the MPGS transaction id recorded for the original,
                        // which becomes TargetTransactionId. Without that record the request is
                        // rejected.
                        MPGSTransaction mpgs = MPGSTransactionDBHelper.GetMPGSTransactionByOriginalTrxn(originalTrxn.ID);
                        if (mpgs != null)
                        {
                            transaction.TargetTransactionId = mpgs.MPGSTxnId;
                        }
                        else
                        {
                            throw new PBLBusinessException(MPGSConstants.MPGSTransactionNotFound);
                        }
                    }
                    else if (dstHost.MessageFormat == MessageFormat.JCBSmart)
                    {
                        if (transaction.ProcessingCode == ProcessingCodeConstants.PC020000 || transaction.ProcessingCode == ProcessingCodeConstants.PC220000)
                        {
                            transaction.CurrencyCodeTrxn = Convert.ToString(originalTrxn.CurrencyId);
                        }
                    }

                    // For these two formats, the card number and holder name come from the
                    // original only when the request left them blank.
                    if (dstHost.MessageFormat == MessageFormat.JCBSmart || dstHost.MessageFormat == MessageFormat.MASTERCARDSmart)
                    {
                        if (string.IsNullOrWhiteSpace(transaction.PAN))
                        {
                            transaction.PAN = originalTrxn.CardNo;
                        }
                        if (string.IsNullOrWhiteSpace(transaction.CardHolderName))
                        {
                            transaction.CardHolderName = originalTrxn.CardHolderName;
                        }
                    }
                    // A void sends the full maxAmount, whatever amount was requested. JCBSmeb also
                    // receives the original's STAN, RRN and date.
                    if (transaction.ProcessingCode == ProcessingCodeConstants.PC020000 || transaction.ProcessingCode == ProcessingCodeConstants.PC220000)
                    {
                        transaction.AmountTrxn = Convert.ToString(maxAmount);
                        if (dstHost.MessageFormat == MessageFormat.JCBSmeb)
                        {
                            transaction.SystemTraceNr = originalTrxn.STAN;
                            transaction.RetrievalRefNr = originalTrxn.RRN.ToString();
                            transaction.OrgTranDate = originalTrxn.Date;
                        }
                    }
                    else
                    {
                        // A refund may exceed maxAmount neither on its own nor together with
                        // earlier refunds. For example, with a max of 107, 60 already refunded and
                        // a request of 50, the total is 110 > 107, which gives E025. decimal.Parse
                        // throws if AmountTrxn is not numeric.
                        if (maxAmount < decimal.Parse(transaction.AmountTrxn))
                        {
                            throw new PBLBusinessException(this.GetErrorMessage(ErrorMessagesEnum.E026_REFUND_AMOUNT_CAN_NOT_GREATER_THAN_MAX_TRANSACTION_AMOUNT, RequestLanguage));
                        }
                        if (maxAmount < originalTrxn.TotalAmountRefunded + decimal.Parse(transaction.AmountTrxn))
                        {
                            throw new PBLBusinessException(this.GetErrorMessage(ErrorMessagesEnum.E025_TOTAL_REFUNDED_AMOUNT_ALREADY_REACHED_TO_MAX_TRANSACTION_AMOUNT, RequestLanguage));
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Wraps each logged exception in an ExceptionDetails entry on this operation; a null or
        /// empty list adds nothing.
        /// </summary>
        private void FillListExceptionDetails(List<System.Exception> listOfLogs)
        {
            if (listOfLogs != null && listOfLogs.Any())
            {

                foreach (System.Exception exc in listOfLogs)
                {
                    this.ListExceptionDetails.Add(new ExceptionDetails(exc, null));
                }
            }

        }

        /// <summary>
        /// Each log list is replaced with a new empty list after copying, so repeated calls for the
        /// same adapter and host do not record an exception twice.
        /// </summary>
        private void FillListExceptionDetailsFromAdapterAndHostCommuicator(HostsCommunicatorWithVariables dstHost, MessagesAdapter adapt)
        {
            FillListExceptionDetails(adapt.ListExceptionLogs);
            adapt.ListExceptionLogs = new List<System.Exception>();
            FillListExceptionDetails(dstHost.ListExceptionLogs);
            dstHost.ListExceptionLogs = new List<System.Exception>();
            // The first non-blank external request and response are kept. The additional request
            // and response are overwritten by every non-blank value.
            if (!String.IsNullOrWhiteSpace(dstHost.ExternalRequest) && String.IsNullOrWhiteSpace(this.ExternalRequest))
            {
                this.ExternalRequest = dstHost.ExternalRequest;
            }
            if (!String.IsNullOrWhiteSpace(dstHost.ExternalResponse) && String.IsNullOrWhiteSpace(this.ExternalResponse))
            {
                this.ExternalResponse = dstHost.ExternalResponse;
            }
            if (!String.IsNullOrWhiteSpace(dstHost.AdditionalExternalRequest))
            {
                this.AdditionalExternalRequest = dstHost.AdditionalExternalRequest;
            }
            if (!String.IsNullOrWhiteSpace(dstHost.AdditionalExternalResponse))
            {
                this.AdditionalExternalResponse = dstHost.AdditionalExternalResponse;
            }
        }
        /// <summary>
        /// Merchant and terminal may be null here; the null-conditional access then leaves those
        /// log fields null instead of throwing.
        /// </summary>
        public override CommunicationLog FillCommunicationLogObj(T request)
        {
            return new CommunicationLog() { TransactionLogId = braroNiaRefNo, BatchId = batchId, RequestDateTime = request.DateTimeLocalTrxn, MerchantRefId = transactionMerchant?.MerchantRefId, TerminalNodeId = transactionTerminal?.NodeId };
        }
        /// <summary>
        /// Resends the caller's request object as an MT0400, changing its message type in place.
        /// The message is built once and tried up to three times until the host returns the success
        /// action code.
        /// </summary>
        private void SendRevesalTxn
            (ExecuteTransactionReq transaction, ExecuteTransactionRes txResponse, MessagesAdapter adapt, HostsCommunicator dstHost)
        {
            transaction.MessageTypeID = MessageTypeConstants.MT0400;
            ExternalRequestBase requestMessageData = adapt.ConvertToExternalRequest(transaction, dstHost.MessageFormat);
            ExternalResponseBase responseMessageData;
            ExecuteTransactionRes revesalRes = new ExecuteTransactionRes();
            bool succesReversal = false;
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    // Exceptions from sending or converting are ignored so the next attempt still
                    // runs; after three failures the loop ends normally.
                    responseMessageData = dstHost.SendMessage(requestMessageData);
                    // The reply is converted into revesalRes, a separate object, so it does not
                    // overwrite txResponse fields. Only Message changes on success, and Message
                    // and MWActionCode change on failure.
                    adapt.ConvertFromExternalResponse(responseMessageData, revesalRes);
                    if (revesalRes.ActionCode == MiGSConstants.SuccessActionCode)
                    {
                        succesReversal = true;
                        break;
                    }
                }
                catch (Exception)
                {
                }

            }
            // On success the response carries the E038 timeout message and keeps its MWActionCode;
            // on failure it gets "Timeout" and 400.
            if (succesReversal)
            {
                txResponse.Message = GetErrorMessage(ErrorMessagesEnum.E038_TIMEOUT);
            }
            else
            {
                txResponse.Message = "Timeout";
                txResponse.MWActionCode = Convert.ToString(400);
            }
        }

        /// <summary>
        /// The cast requires an ISOMessagesAdapter; any other adapter type makes it throw
        /// InvalidCastException. The host reply is converted into txResponse and also returned
        /// unchanged.
        /// </summary>
        private static ExternalResponseBase SendUploadBatch
            (ExecuteTransactionReq transaction, ExecuteTransactionRes txResponse, MessagesAdapter adapt, HostsCommunicator dstHost)
        {
            ExternalResponseBase responseMessageData = null;
            ISOMessagesAdapter isoMsgAdapter = (ISOMessagesAdapter)adapt;
            responseMessageData = isoMsgAdapter.SendBatch(transaction, dstHost.MessageFormat);
            adapt.ConvertFromExternalResponse(responseMessageData, txResponse);
            return responseMessageData;
        }

        /// <returns>Request Reversal Message</returns>
        private ExternalRequestBase CheckTransactionAndRevesal(ExecuteTransactionReq transaction, ExecuteTransactionRes txResponse, HostsCommunicator dstHost, MessagesAdapter adapt, ref ExternalResponseBase response)
        {
            // This stays null when no reversal is sent, so the caller gets back a request only
            // when one was built.
            ExternalRequestBase returnRequestMessageData = null;
            // This call must come first: it fills the request from the original and sets
            // isMustReversal. Any exception it throws leaves this method before anything is sent.
            FillDataFromOriginalTrxn(transaction, dstHost, txResponse);
            if (this.isMustReversal)
            {
                returnRequestMessageData = adapt.ConvertToExternalRequest(transaction, dstHost.MessageFormat);
                bool succesReversal = false;
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        // Unlike SendRevesalTxn, the reply is converted straight into txResponse,
                        // and the last reply received is passed back through the ref parameter.
                        // Failed attempts are ignored, up to three tries in all.
                        response = dstHost.SendMessage(returnRequestMessageData);
                        adapt.ConvertFromExternalResponse(response, txResponse);
                        if (txResponse.ActionCode == MiGSConstants.SuccessActionCode)
                        {
                            succesReversal = true;
                            txResponse.Message = "Txn Reversed";
                            txResponse.MWActionCode = Convert.ToString(0);
                            break;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                // After three attempts without the success action code, the response gets
                // "Reversel declined" and 400.
                if (!succesReversal)
                {
                    txResponse.Message = "Reversel declined";
                    txResponse.MWActionCode = Convert.ToString(400);
                }
            }
            else
            {
                txResponse.Message = "Txn Reversed";
                txResponse.MWActionCode = Convert.ToString(0);
            }
            return returnRequestMessageData;
        }
        /// <summary>
        /// Each check runs only for requests that ask for it; CheckPushOrderStatus, below, rejects
        /// a request by throwing.
        /// </summary>
        private void CheckStatusForOrderOrInvoiceStatus(T requestParameter)
        {
            if (requestParameter.NotifyOrderPayment)
            {
                CheckOrderStatus(requestParameter);
            }
            // The two invoice checks are exclusive. An IC-notify MT0200 with PC000000 checks
            // invoice status; otherwise an MT0200 with PC020000 that carries an invoice number
            // checks invoice payment status.
            if (requestParameter.IsICNotify && requestParameter.MessageTypeID == MessageTypeConstants.MT0200 && requestParameter.ProcessingCode == ProcessingCodeConstants.PC000000)
            {
                CheckInvoiceStatus(requestParameter);
            }
            else if (!String.IsNullOrWhiteSpace(requestParameter.InvoiceNo) && requestParameter.MessageTypeID == MessageTypeConstants.MT0200 && requestParameter.ProcessingCode == ProcessingCodeConstants.PC020000)
            {
                CheckInvoicePaymentStatus(requestParameter);
            }
            if (requestParameter.PushOrderId > 0)
            {
                CheckPushOrderStatus(requestParameter);
            }
        }

        /// <summary>
        /// The push order must exist for this merchant and terminal node, still be New, and not be
        /// past its expiry compared with local time. Each failure throws a PBLBusinessException.
        /// </summary>
        private void CheckPushOrderStatus(T requestParameter)
        {
            PushPaymentOrder orderDetail = PushPaymentOrderDBHelper.PushOrderDetail(requestParameter.PushOrderId.GetValueOrDefault(), transactionMerchant.MerchantRefId, transactionTerminal.NodeId);
            if (orderDetail == null)
            {
                throw new PBLBusinessException(GetErrorMessage(ErrorMessagesEnum.F058_PUSH_ORDER_NOT_FOUND));
            }
            else if (orderDetail.Status != PushPaymentOrderEnums.PushOrderStatus.New)
            {
                throw new PBLBusinessException($"Order is {orderDetail.Status}");
            }
            else if (orderDetail.ExpiryDateTime < DateTime.Now)
            {
                throw new PBLBusinessException(GetErrorMessage(ErrorMessagesEnum.F059_PUSH_ORDER_EXPIRED));
            }
        }

        /// <summary>
        /// Marks a push order that is still New as Completed, storing the given braroNiaRefNo as
        /// TxnId and the local time; orders in other statuses are left alone.
        /// </summary>
        private void ConfirmPushOrderPayment(long? pushOrderId, long braroNiaRefNo)
        {
            try
            {
                PushPaymentOrder orderDetail = PushPaymentOrderDBHelper.PushOrderDetail(pushOrderId.GetValueOrDefault(), transactionMerchant.MerchantRefId, transactionTerminal.NodeId);
                if (orderDetail != null && orderDetail.Status == Common.Constants.PushPaymentOrderEnums.PushOrderStatus.New)
                {
                    orderDetail.Status = Common.Constants.PushPaymentOrderEnums.PushOrderStatus.Completed;
                    orderDetail.UpdateTime = DateTime.Now;
                    orderDetail.TxnId = braroNiaRefNo;
                    PushPaymentOrderDBHelper.SavePushPaymentOrder(orderDetail);
                }
            }
            catch (System.Exception exc)
            {
                // The error is logged and not rethrown, so a failed order update does not fail the
                // caller.
                LogManager.LogException(exc, 0);
            }
        }

    }
}
