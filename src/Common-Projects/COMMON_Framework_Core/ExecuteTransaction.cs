/*
 * Handles the transaction-side work of a generic operation: reversing a transaction, validating
 * and closing terminal batches, uploading a batch to the host and then settling it, checking and
 * returning trace numbers (STAN) in auto-batch mode, building settlement totals, logging a masked
 * copy of the request, and mapping failures to action codes and messages. The methods share
 * instance state rather than passing it along. That state includes transactionMerchant and
 * transactionTerminal, the transactionBatch loaded by CheckTransactionBatch and updated by
 * CloseTerminalBatch, the isAutoBatch flag, StanForAutoBatch, batchId and ListExceptionDetails.
 * The merchant and terminal must therefore be set before any batch or STAN method runs. Failures
 * are raised as PBLBusinessException with a MwServerConstants text, and FillErrorMessage later
 * matches that exact text.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.CubeMessages;
using Common.Message.Framework.core;
using Common.Message.IntegrationMessages;
using Common.Message.IntegrationMessages.Tokenization;
using Framework.Manager;
using Newtonsoft.Json;
using PBL.DBHelper;
using PBL.Security;
using PBL.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static Common.Constants.MessageTypeConstants;
using static Common.Constants.ProcessingCodeConstants;

namespace Framework.Core
{
    public partial class ExecuteTransaction<T, R> : CubeOperationBase<T, R> where T : ExecuteTransactionReq, new() where R : ExecuteTransactionRes, new()
    {
        #region Operation Methods
        /// <summary>
        /// Forwards the original request's host, trace number, fingerprint reference and amounts,
        /// with the given merchant, terminal and external message, to a new ReversalTransaction
        /// operation. Any exception is logged and then thrown again to the caller.
        /// </summary>
        public void ReversalTransaction(ExecuteTransactionReq transaction, Common.Message.IntegrationMessages.ExternalRequestBase message, Merchant transactionMerchant, Terminal transactionTerminal)
        {
            try
            {
                ReversalTransaction reversalTransaction = new ReversalTransaction();
                reversalTransaction.ExecuteOperation(new ReversalTransactionReq()
                {
                    CurrentMerchant = transactionMerchant,
                    CurrentTerminal = transactionTerminal,
                    Message = message,
                    HostId = transaction.HostID,
                    SystemTraceNr = transaction.SystemTraceNr,
                    FingerPrintReference = transaction.FingerPrintReference,
                    AmountTrxn = transaction.AmountTrxn,
                    TipAmount = transaction.TipAmount,
                    FeeAmount = transaction.FeeAmount,
                    IsWebRequest = transaction.IsWebRequest
                });
            }
            catch (Exception ex)
            {
                LogManager.LogException(ex);
                throw ex;
            }
        }
        #endregion
        /// <summary>
        /// Confirms that the batch named in the request exists and is still open before the
        /// transaction goes on. If it does, it stays in transactionBatch for later batch methods.
        /// For a settlement-type request it also requires at least one transaction in that batch.
        /// </summary>
        private void CheckTransactionBatch(T requestParameter, R responseParameter)
        {
            // Convert.ToInt32 throws on a non-numeric BatchID, so a malformed batch number fails
            // here before any lookup.
            int batchTmp = Convert.ToInt32(requestParameter.BatchID);
            transactionBatch = TerminalMerchantBatchDBHelper.GetTerminalMerchantBatch(transactionMerchant.MerchantRefId, transactionTerminal.NodeId, batchTmp);

            // Status 0 is the value CloseTerminalBatch writes when it closes a batch, so a closed
            // batch is rejected here just like a missing one.
            if (transactionBatch == null || transactionBatch.Status == 0)
            {
                // Before rejecting, the two-argument lookup fetches the merchant/terminal batch
                // without the requested number. If one is found, its id and status are echoed in
                // the response so the terminal can learn which batch to use.
                transactionBatch = TerminalMerchantBatchDBHelper.GetTerminalMerchantBatch(transactionMerchant.MerchantRefId, transactionTerminal.NodeId);
                if (transactionBatch != null)
                {
                    responseParameter.BatchID = transactionBatch.BatchId.ToString("0");
                    responseParameter.BatchStatus = transactionBatch.Status.ToString();
                }
                throw new PBLBusinessException(MwServerConstants.InvalidBatch);
            }

            // Takes the node and merchant from the loaded batch, not from the request, so the
            // lookup matches the record that was just checked.
            Transaction transaction = TransactionDBHelper.GetTransactionByBatchNodeMerchant(decimal.Parse(requestParameter.BatchID), transactionBatch.NodeId, transactionBatch.MerchantRefId);

            // The empty-batch check applies only to MT0500 with PC920000. Other message types pass
            // even when the batch holds no transactions.
            if (transaction == null && requestParameter.MessageTypeID == MT0500 && requestParameter.ProcessingCode == PC920000)
            {
                throw new PBLBusinessException(MwServerConstants.NoBatchTransactions);
            }
        }

        /// <summary>
        /// In auto-batch mode, copies the response's trace number into TransactionNo. A blank trace
        /// number leaves TransactionNo unchanged.
        /// </summary>
        private void UpdateStanFormatForResponse(T transaction, R responseParameter)
        {
            if (isAutoBatch && !string.IsNullOrWhiteSpace(responseParameter.SystemTraceNr))
            {
                responseParameter.TransactionNo = responseParameter.SystemTraceNr;
            }
        }

        /// <summary>
        /// Sends every transaction of the current batch to the host as an MT0320 record. If all
        /// records are accepted, it then sends an MT0500/PC960000 settlement and closes the batch
        /// through CloseTerminalBatch.
        /// </summary>
        private async Task UploadBatchAutomaticWithSettlementAsync(T requestParameter, R responseParameter)
        {
            // The work runs on a separate task that is neither returned nor awaited, so the caller
            // continues before the upload finishes. Results reach the batch record and the logs,
            // not the caller.
            Task.Factory.StartNew(() =>
            {
                List<TransactionWithToken> allTransactionOfBatch = TransactionDBHelper.GetAllTransactionWithTokenForUploadBatch(transactionBatch.BatchId, transactionTerminal.NodeId, transactionMerchant.MerchantRefId);

                if (allTransactionOfBatch != null && allTransactionOfBatch.Any())
                {
                    // Only records with a non-blank token are sent for card lookup. Records
                    // without a token are still uploaded, but with no card fields.
                    var tokens = allTransactionOfBatch.Where(s => !string.IsNullOrWhiteSpace(s.Token)).Select(s => s.Token).ToList();
                    List<CardTokens> cards = FetchTokenData(tokens);

                    ExecuteTransactionReq requestForUploadBatch = null;
                    ExecuteTransactionRes responseForUploadBatch = null;
                    // If the token service returns no cards, nothing is uploaded, no settlement is
                    // sent and the batch is left as it is.
                    if (cards != null && cards.Any())
                    {
                        foreach (var item in allTransactionOfBatch)
                        {
                            requestForUploadBatch = new ExecuteTransactionReq();
                            responseForUploadBatch = new ExecuteTransactionRes();

                            requestForUploadBatch.HostID = requestParameter.HostID;
                            requestForUploadBatch.BatchID = requestParameter.BatchID;

                            // The processing code comes from the cached transaction-type list. If
                            // the type id is not cached, the request is sent without a processing
                            // code.
                            var trnTypeForUploadBatch = CacheManager.Instance.TransactionTypesList.FirstOrDefault(s => s.TransactionTypeId == item.TxnTypeId);
                            if (trnTypeForUploadBatch != null)
                            {
                                requestForUploadBatch.ProcessingCode = trnTypeForUploadBatch.ProcessingCode;
                            }
                            requestForUploadBatch.MessageTypeID = MT0320;

                            var card = cards.FirstOrDefault(s => s.Token == item.Token);
                            if (card != null)
                            {
                                requestForUploadBatch.PAN = card.CardNumber;
                                requestForUploadBatch.DateExpiration = card.ExpDate;
                                requestForUploadBatch.cvv2 = card.CVV;
                                requestForUploadBatch.Track2Data = card.Track2Data;
                                requestForUploadBatch.ICCardSystemRelatedData = card.ICCardSystemRelatedData;
                            }
                            // A missing transaction date becomes DateTime's default value, so
                            // DateEffective is then "0101" and DateTimeLocalTrxn is
                            // "010101000000".
                            requestForUploadBatch.DateEffective = item.Date.GetValueOrDefault().ToString("MMdd");
                            requestForUploadBatch.MsgReasonCode = item.PosConditionCode;
                            requestForUploadBatch.ApprovalCode = item.AuthCode;
                            requestForUploadBatch.ActionCode = (item.ResponseCode ?? 0).ToString();
                            // Format "0" writes the amount as a whole number with no decimal
                            // separator; for example, 1250.00 becomes "1250".
                            requestForUploadBatch.AmountTrxn = item.Amount.GetValueOrDefault().ToString("0");
                            requestForUploadBatch.RetrievalRefNr = item.ExternalReceiptNo;
                            requestForUploadBatch.DateTimeLocalTrxn = item.Date.GetValueOrDefault().ToString("yyMMddHHmmss");
                            requestForUploadBatch.CurrencyCodeTrxn = item.CurrencyId.ToString();
                            requestForUploadBatch.CardAcceptorTerminalID = transactionTerminal.TerminalId.ToString("0");
                            requestForUploadBatch.SystemTraceNr = item.STAN;
                            // The method id is padded to three digits; for example, 5 becomes
                            // "005" and a null becomes "000".
                            requestForUploadBatch.POSEntryMode = (item.TransactionMethodId ?? 0).ToString().PadLeft(3, '0');
                            requestForUploadBatch.FunctionCode = "91";

                            // The loop retries each record until the host returns the success
                            // action code. The check count > 3 comes before the increment, so
                            // calls happen at count 0, 1, 2 and 3, which makes four attempts. At
                            // count 4 the loop closes the batch with the last failed response and
                            // returns from the task. That skips any remaining records and the
                            // settlement step.
                            int count = 0;
                            while (string.IsNullOrWhiteSpace(responseForUploadBatch.ActionCode) || responseForUploadBatch.ActionCode != MiGSConstants.SuccessActionCode)
                            {
                                if (count > 3)
                                {
                                    // The response still carries a non-success code, so
                                    // CloseTerminalBatch takes its failure branch and marks the
                                    // batch with status 2.
                                    CloseTerminalBatch((R)(object)responseForUploadBatch);
                                    return;
                                }
                                else
                                {
                                    try
                                    {
                                        count++;
                                        HostCallExecute(requestForUploadBatch, responseForUploadBatch, currCommunicationLog, bankId);
                                    }
                                    catch (Exception ex)
                                    {
                                        // A host exception is recorded and the loop tries again.
                                        // These errors stay in this instance's list, not in the
                                        // list that the settlement's finally block writes to the
                                        // log.
                                        ListExceptionDetails.Add(new ExceptionDetails(ex));
                                    }
                                }
                            }
                        }

                        // The settlement message reuses the original request's terminal, merchant,
                        // currency, function code, trace number and local time, with a fixed
                        // MT0500/PC960000 type and code.
                        ExecuteTransactionReq request = new ExecuteTransactionReq();
                        ExecuteTransactionRes response = new ExecuteTransactionRes();

                        request.ProcessingCode = PC960000;
                        request.MessageTypeID = MT0500;
                        request.HostID = requestParameter.HostID;
                        request.BatchID = requestParameter.BatchID;
                        request.CardAcceptorTerminalID = requestParameter.CardAcceptorTerminalID;
                        request.CardAcceptorIDcode = requestParameter.CardAcceptorIDcode;
                        request.CurrencyCodeTrxn = requestParameter.CurrencyCodeTrxn;
                        request.FunctionCode = requestParameter.FunctionCode;
                        request.ISFromPOS = requestParameter.ISFromPOS;
                        request.SystemTraceNr = requestParameter.SystemTraceNr;
                        request.DateTimeLocalTrxn = requestParameter.DateTimeLocalTrxn;

                        // A separate operation instance sends the settlement, with the merchant,
                        // terminal, batch, channel and format state copied over. Its
                        // ExternalRequest, ExternalResponse and exception list therefore describe
                        // only the settlement call.
                        ExecuteTransaction<ExecuteTransactionReq, ExecuteTransactionRes> executeTransaction = new ExecuteTransaction<ExecuteTransactionReq, ExecuteTransactionRes>();
                        executeTransaction.ListExceptionDetails = new List<ExceptionDetails>();
                        executeTransaction.transactionMerchant = transactionMerchant;
                        executeTransaction.transactionTerminal = transactionTerminal;
                        executeTransaction.bankId = bankId;
                        executeTransaction.batchId = batchId;
                        executeTransaction.merchantChannel = merchantChannel;
                        executeTransaction.MessageFormatId = MessageFormatId;
                        executeTransaction.MessageTypeId = MessageTypeId;
                        executeTransaction.isAutoBatch = isAutoBatch;

                        try
                        {
                            // The communication log id passed is 0, so the host call is not tied
                            // to an existing log entry.
                            executeTransaction.HostCallExecute(request, response, 0L, bankId);
                            if (response.ActionCode == MiGSConstants.SuccessActionCode)
                            {
                                // Settlement data is stored only when the host approves it. The
                                // batch is closed after the call in both outcomes, and a
                                // non-success code gives status 2.
                                StoreSettlementInDB(request, executeTransaction.transactionMerchant, executeTransaction.transactionTerminal);
                            }
                            CloseTerminalBatch((R)(object)response);
                        }
                        catch (Exception ex)
                        {
                            executeTransaction.ListExceptionDetails.Add(new ExceptionDetails(ex));
                            // A fresh R has an empty ActionCode, so after an exception
                            // CloseTerminalBatch marks the batch with status 2 and no new batch is
                            // opened.
                            R responseExe = new R();
                            CloseTerminalBatch(responseExe);
                        }
                        finally
                        {
                            // Runs whether the settlement succeeded or failed. The exchanged
                            // request and response are encrypted with RC5 when present, one
                            // communication log entry is written, and every settlement exception
                            // is then logged against that entry's id.
                            string encryptedExternalRequest = !string.IsNullOrWhiteSpace(executeTransaction.ExternalRequest) ? RC5DataEncryption.EncryptData(executeTransaction.ExternalRequest) : null;
                            string encryptedExternalResponse = !string.IsNullOrWhiteSpace(executeTransaction.ExternalResponse) ? RC5DataEncryption.EncryptData(executeTransaction.ExternalResponse) : null;

                            var tmpDate = DateTime.Now.ToString();
                            var clId = 0L;
                            var clntBatchId = batchId;
                            var logId = LogManager.LogCommunicationMessage(null, null, encryptedExternalRequest, encryptedExternalResponse, clId, transactionTerminal.NodeId, transactionMerchant.MerchantRefId,
                                        MessageTypeId, MessageFormatId, clntBatchId, tmpDate, 0, RC5DataEncryption.EncryptData(GetType().Name), null, null, null, null, null);
                            if (executeTransaction.ListExceptionDetails != null && executeTransaction.ListExceptionDetails.Any())
                            {
                                foreach (var ex in executeTransaction.ListExceptionDetails)
                                {
                                    LogManager.LogException(ex.Exception, logId);
                                }
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Works on the shared transactionBatch field, so a batch must already be loaded. On a
        /// success action code it closes that batch and opens the next one. Otherwise it marks the
        /// batch with status 2. In both cases the response carries the batch id and status the
        /// terminal should now use.
        /// </summary>
        private void CloseTerminalBatch(R responseParameter)
        {
            // if batch upload was successful
            if (responseParameter.ActionCode == MiGSConstants.SuccessActionCode)
            {
                // close batch
                transactionBatch.Status = 0;
                // The close date and the closer "Terminal" are set only on the object here. They
                // are written to the database by the save at the end of the method.
                transactionBatch.CloseDate = DateTime.Now;
                transactionBatch.ClosedBy = "Terminal";

                // create new batch
                decimal newBatchId = transactionBatch.BatchId + 1;

                // The two-argument lookup can return a batch other than transactionBatch. Its
                // number wins when present. For example, if the current batch is 7 and the lookup
                // returns 9, the new batch is 10; if the lookup returns null, it is 8.
                TerminalMerchantBatch lastTerminalMerchantBatch = TerminalMerchantBatchDBHelper.GetTerminalMerchantBatch(transactionMerchant.MerchantRefId, transactionTerminal.NodeId);
                if (lastTerminalMerchantBatch != null)
                {
                    newBatchId = lastTerminalMerchantBatch.BatchId + 1;
                }

                TerminalMerchantBatch newTerminalMerchantBatch = new TerminalMerchantBatch()
                {
                    NodeId = transactionTerminal.NodeId,
                    MerchantRefId = transactionMerchant.MerchantRefId,
                    BatchId = newBatchId,
                    Status = 1,
                    OpenDate = DateTime.Now
                };

                // The new batch is saved before the old one. On success both records are written,
                // the new one here and the closed one by the final save.
                TerminalMerchantBatchDBHelper.SaveTerminalMerchantBatch(newTerminalMerchantBatch);

                responseParameter.BatchID = newTerminalMerchantBatch.BatchId.ToString("0");
                responseParameter.BatchStatus = newTerminalMerchantBatch.Status.ToString();
            }
            else
            {
                // Status 2 is a third state, neither open (1) nor closed (0).
                // CheckTransactionBatch does not reject it, so later requests can still use the
                // batch.
                transactionBatch.Status = 2;
                responseParameter.BatchID = transactionBatch.BatchId.ToString("0");
                responseParameter.BatchStatus = transactionBatch.Status.ToString();
            }
            // Saves the batch changes made by either branch above.
            TerminalMerchantBatchDBHelper.SaveTerminalMerchantBatch(transactionBatch);
        }

        /// <summary>
        /// In auto-batch mode, the response's trace number is replaced by StanForAutoBatch, the
        /// value CheckStanWithIncrement stores from the request. The host-side value is discarded.
        /// </summary>
        private void UpdateStanForResponse(ExecuteTransactionReq transaction, ExecuteTransactionRes txResponse, PBL.HostsCommunicatorEngine.HostsCommunicator dstHost)
        {
            if (isAutoBatch)
            {
                txResponse.SystemTraceNr = StanForAutoBatch;
            }
        }

        /// <summary>
        /// Applies only to auto-batch MT0200 requests sent to a host whose format is none of the
        /// three excluded ones. Such a request must carry a trace number, and the number must not
        /// already appear for this merchant, terminal and batch. For example, if STAN "000045" is
        /// already recorded in batch 3, a second "000045" in batch 3 is rejected.
        /// </summary>
        private void CheckStanWithIncrement(ExecuteTransactionReq transaction, PBL.HostsCommunicatorEngine.HostsCommunicator dstHost)
        {
            if (isAutoBatch && transaction.MessageTypeID == MT0200)
            {
                if (dstHost.MessageFormat != Common.Constants.MessageFormat.BASE_TO_ONLINE_FORMAT &&
                    dstHost.MessageFormat != Common.Constants.MessageFormat.COLLECT_TO_ONLINE_CLOSING_ACTIVITIES &&
                    dstHost.MessageFormat != MessageFormat.NDC_FORMAT)
                {
                    if (string.IsNullOrWhiteSpace(transaction.SystemTraceNr))
                    {
                        throw new PBLBusinessException(MwServerConstants.InvalidSTAN);
                    }
                    // The request's own trace number is passed as the filter, so any non-empty
                    // result means a matching entry exists and the request fails.
                    string lastSTAN = TransactionDBHelper.GetLastStanForTransaction(transactionMerchant.MerchantRefId, transactionTerminal.NodeId, Convert.ToInt32(transaction.BatchID), transaction.SystemTraceNr);

                    if (!string.IsNullOrWhiteSpace(lastSTAN))
                    {
                        throw new PBLBusinessException(MwServerConstants.InvalidSTAN);
                    }

                    // Stored on the instance so UpdateStanForResponse can return the same number
                    // in the response.
                    StanForAutoBatch = transaction.SystemTraceNr;
                }
            }
        }

        /// <summary>
        /// Returns the next trace number for the batch. For example, a last STAN of "000123" gives
        /// 124, and a batch with no STAN gives 1. TryParse leaves stan at 0 on failure, so the else
        /// branch resets it to 1.
        /// </summary>
        private long GetNewStan(ExecuteTransactionReq transaction)
        {
            string lastSTAN = TransactionDBHelper.GetLastStanForTransaction(transactionMerchant.MerchantRefId, transactionTerminal.NodeId, Convert.ToInt32(transaction.BatchID), null);

            long stan = 1;
            if (!string.IsNullOrWhiteSpace(lastSTAN))
            {
                if (long.TryParse(lastSTAN, out stan))
                    stan++;
                else
                    stan = 1;
            }
            return stan;
        }

        /// <summary>
        /// Builds field 63 from the stored settlement totals as sale count (3 digits), sale amount
        /// (12), refund count (3) and refund amount (12). For example, 5 sales of 1500 give
        /// "005000000001500" as the first two parts. PadLeft never truncates, so a value longer
        /// than its width makes the field longer.
        /// </summary>
        private void ComposeField63ForSettlement(ExecuteTransactionReq transaction)
        {
            int batchTmp = Convert.ToInt32(transaction.BatchID);
            // The totals are also kept in the settlementTotals field, so later steps can use the
            // same figures.
            settlementTotals = TransactionDBHelper.GetSettlementTotals(transactionTerminal.NodeId, transactionMerchant.MerchantRefId, batchTmp, transaction.HostID);
            if (settlementTotals != null)
            {
                transaction.B63 = settlementTotals.SaleTotalCount.ToString().PadLeft(3, '0');
                transaction.B63 += settlementTotals.SaleTotalAmount.ToString().PadLeft(12, '0');
                transaction.B63 += settlementTotals.RefundTotalCount.ToString().PadLeft(3, '0');
                transaction.B63 += settlementTotals.RefundTotalAmount.ToString().PadLeft(12, '0');
            }
            if (string.IsNullOrWhiteSpace(transaction.SystemTraceNr))
            {
                // If no trace number was supplied, a random six-digit one is generated; "D6" pads
                // it, so 42 becomes "000042".
                transaction.SystemTraceNr = random.Next(0, 1000000).ToString("D6");
            }
        }

        /// <summary>
        /// Serializes the request with PAN, track 2 data, CVV2, PIN key and PIN block masked, and
        /// keeps the JSON in InternalRequest. The original values are then put back, so the request
        /// that goes on to the host is unchanged. Returns false and records the exception in
        /// validationEx and the list when any step fails.
        /// </summary>
        private bool LogInternalRequest(ExecuteTransactionReq transaction, out long communicationLogId)
        {
            communicationLogId = 0L;
            try
            {
                var value = string.Empty;
                var pan = transaction.PAN;
                var track2Data = transaction.Track2Data;
                var cvv2 = transaction.cvv2;
                var pinKey = transaction.PINKey;
                var pindData = transaction.PINData;

                if (!string.IsNullOrEmpty(transaction.PAN))
                {
                    value = transaction.PAN.MaskCard();
                    transaction.PAN = value;
                }
                if (!string.IsNullOrWhiteSpace(transaction.Track2Data))
                {
                    // Only the account part of track 2 is masked: the text before '=', with any
                    // leading ';' start sentinel removed. For ";account=rest", only "account" is
                    // replaced inside the full string, and the separators and trailing data stay
                    // as they were.
                    string track2DataSplitted = transaction.Track2Data.Split(new[] { '=' })[0].TrimStart(new[] { ';' });
                    value = track2DataSplitted.MaskCard();
                    transaction.Track2Data = transaction.Track2Data.Replace(track2DataSplitted, value);
                }
                if (!string.IsNullOrWhiteSpace(transaction.cvv2))
                {
                    // CVV2, PIN key and PIN data are fully replaced with 'X', keeping their length
                    // so the log still shows how long each value was.
                    transaction.cvv2 = new string('X', transaction.cvv2.Length);
                }
                if (!string.IsNullOrWhiteSpace(transaction.PINKey))
                {
                    var maskedPinKey = new string('X', transaction.PINKey.Length);
                    transaction.PINKey = maskedPinKey;
                }
                if (!string.IsNullOrWhiteSpace(transaction.PINData))
                {
                    var maskedPinData = new string('X', transaction.PINData.Length);
                    transaction.PINData = maskedPinData;
                }
                // Serialization must happen while the fields are masked, and restoration must
                // happen right after; reversing this order would either log clear card data or
                // send masked data to the host.
                var internalRequest = JsonConvert.SerializeObject(transaction);
                transaction.PAN = pan;
                transaction.Track2Data = track2Data;
                transaction.cvv2 = cvv2;
                transaction.PINKey = pinKey;
                transaction.PINData = pindData;

                if (!string.IsNullOrWhiteSpace(transaction.BatchID))
                {
                    // Also updates the shared batchId field, which later logging calls pass as the
                    // client batch id.
                    batchId = Convert.ToInt32(transaction.BatchID);
                }
                InternalRequest = internalRequest;
                return true;
            }
            catch (Exception ex)
            {
                validationEx = ex;
                ListExceptionDetails.Add(new ExceptionDetails(ex));
            }
            return false;
        }

        /// <summary>
        /// Picks an action code and a localized message for a failed transaction. Exceptions are
        /// matched by their exact Message text, so a business exception must use the same
        /// MwServerConstants string to reach its branch. Anything unmatched becomes a general error
        /// with PENDING_IGNORE.
        /// </summary>
        private string FillErrorMessage(T requestParameter, R responseParameter, Exception ex, long logId)
        {
            string errorMessage;

            // A thread-local state of "connected" takes priority over the exception's text. The
            // transaction is then reported as rolled back whatever the cause.
            if (Thread.GetData(Thread.GetNamedDataSlot(MwServerConstants.TxState)) != null &&
                  Convert.ToString(Thread.GetData(Thread.GetNamedDataSlot(MwServerConstants.TxState))) == MwServerConstants.MwtxConnected)
            {
                // An MWActionCode already set to "400" is kept. Any other value, including blank,
                // becomes DECLINED_IGNORE.
                if (string.IsNullOrWhiteSpace(responseParameter.MWActionCode) || responseParameter.MWActionCode != "400")
                {
                    responseParameter.MWActionCode = Convert.ToString((int)MWActionCodes.DECLINED_IGNORE);
                }
                errorMessage = GetErrorMessage(ErrorMessagesEnum.TRX_ROLLBACK);
            }
            else if (ex.Message.Equals(MwServerConstants.InsufficientFunds))
            {
                responseParameter.MWActionCode = Convert.ToString((int)MWActionCodes.PENDING_IGNORE);
                errorMessage = GetErrorMessage(ErrorMessagesEnum.INSUFFICIENT_FUNDS);
            }
            else if (ex.Message.Equals(MwServerConstants.InvalidRequest))
            {
                responseParameter.MWActionCode = Convert.ToString((int)MWActionCodes.PENDING_IGNORE);
                errorMessage = GetErrorMessage(ErrorMessagesEnum.EXPIRED_CARD);
            }
            else if (ex.Message.Equals(MwServerConstants.InvalidBatch))
            {
                responseParameter.MWActionCode = Convert.ToString((int)MWActionCodes.PENDING_PRINT);
                errorMessage = GetErrorMessage(ErrorMessagesEnum.INVALID_BATCH);
            }
            else if (ex.Message.Equals(MwServerConstants.LimitedExceeded) ||
                ex.Message.Equals(MwServerConstants.MerchantMaxBalanceLimitExceeded) ||
                ex.Message.Equals(MwServerConstants.MinTransactionLimit) ||
                ex.Message.Equals(MwServerConstants.MaxTransactionLimit) ||
                ex.Message.Equals(MwServerConstants.ReachedMaxCountTransactionDaily) ||
                ex.Message.Equals(MwServerConstants.ReachedMaxAmountTransactionDaily) ||
                ex.Message.Equals(MwServerConstants.ReachedMaxAmountTransactionMonthly))
            {
                responseParameter.MWActionCode = Convert.ToString((int)MWActionCodes.CANCEL_BY_USER);
                errorMessage = GetErrorMessage(ErrorMessagesEnum.TRANSACTION_LIMIT_EXCEEDED);
            }
            else if (ex.Message.Equals(MwServerConstants.NoBatchTransactions))
            {
                // These two cases use a literal "01" and return the raw constant text instead of a
                // resource message.
                responseParameter.MWActionCode = "01";
                errorMessage = MwServerConstants.NoBatchTransactions;
            }
            else if (ex.Message.Equals(MwServerConstants.AmountNotValid))
            {
                responseParameter.MWActionCode = "01";
                errorMessage = MwServerConstants.AmountNotValid;
            }
            else if (ex.Message.Equals(MwServerConstants.RefusedFromDecisionManager))
            {
                responseParameter.MWActionCode = Convert.ToString((int)MWActionCodes.PENDING_IGNORE);
                errorMessage = (GetErrorMessage(ErrorMessagesEnum.TRANSACTION_REFUSED_DM));
            }
            else
            {
                responseParameter.MWActionCode = Convert.ToString((int)MWActionCodes.PENDING_IGNORE);
                errorMessage = GetErrorMessage(ErrorMessagesEnum.GENERAL_EXCEPTION);
            }
            // With a positive log id, the message is prefixed with the ticket text built from
            // ErrorTicketFormat and the id, then ":". A log id of 0 leaves the message as it is.
            if (logId > 0)
            {
                errorMessage = string.Format(MwServerConstants.ErrorTicketFormat, logId) + ":" + errorMessage;
            }
            return errorMessage;
        }

        /// <summary>
        /// Echoes the current batch's id and status with SETTLEMENT_PENDING. It relies on
        /// transactionBatch already being loaded.
        /// </summary>
        private void FillResponseIfSettlementNotSucess(R responseParameter)
        {
            responseParameter.BatchID = transactionBatch.BatchId.ToString("0");
            responseParameter.BatchStatus = transactionBatch.Status.ToString();
            responseParameter.MWActionCode = Convert.ToString((int)MWActionCodes.SETTLEMENT_PENDING);
        }

        /// <summary>
        /// Decides whether the transaction is recorded. MT0904 with PC970000, every MT0320 (the
        /// per-record upload message used above), and NDC-format hosts with any processing code
        /// other than PC000000 are excluded. A null host skips the format check and returns true.
        /// </summary>
        private bool IsLogTransaction(T requestParameter, PBL.HostsCommunicatorEngine.HostsCommunicator currentHost)
        {
            if ((requestParameter.MessageTypeID == MT0904 && requestParameter.ProcessingCode == PC970000) ||
                requestParameter.MessageTypeID == MT0320)
            {
                return false;
            }
            if (currentHost != null)
            {
                if (currentHost.MessageFormat == MessageFormat.NDC_FORMAT && requestParameter.ProcessingCode != PC000000)
                {
                    return false;
                }
            }

            return true;
        }

        #region Helpers
        /// <summary>
        /// Reads the resource named after the enum member in the culture chosen for the language. A
        /// missing or blank resource gives an empty string instead of null.
        /// </summary>
        protected string GetNotificationMessage(NotificationMessagesEnum messageKey, CUBELang lang)
        {
            var cultureInfo = GetCulture(lang);

            var notiMessage = Common.Constants.Resources.NotificationMessages.ResourceManager.GetObject(messageKey.ToString(), cultureInfo);
            if (notiMessage != null && !string.IsNullOrWhiteSpace(notiMessage.ToString()))
            {
                return notiMessage.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Puts the currency code before the amount, for example "840" and "10.00" give "840
        /// 10.00".
        /// </summary>
        protected string FormatAmount(string amount, string currencyCode)
        {
            string Amount = string.Format("{0} {1}", currencyCode, amount);
            return Amount;
        }

        /// <summary>
        /// Reverses the order used by FormatAmount, so the same inputs give "10.00 840".
        /// </summary>
        protected string FormatAmountForArabic(string amount, string currencyCode)
        {
            string Amount = string.Format("{0} {1}", amount, currencyCode);
            return Amount;
        }

        /// <summary>
        /// Maps four message-type constants to channels (MT200 to POS, MT700 to Web, MT600 to MPOS,
        /// MT220 to Mobile). Zero, negative or any other id gives 0.
        /// </summary>
        private int MapTransactionTypeToChannel(int typeId)
        {
            int channelId = 0;
            if (typeId > 0)
            {
                if (typeId == MT200)
                {
                    channelId = (int)TransactionChannel.POS;
                }
                else if (typeId == MT700)
                {
                    channelId = (int)TransactionChannel.Web;
                }
                else if (typeId == MT600)
                {
                    channelId = (int)TransactionChannel.MPOS;
                }
                else if (typeId == MT220)
                {
                    channelId = (int)TransactionChannel.Mobile;
                }
            }
            return channelId;
        }

        /// <summary>
        /// Builds a key-sorted query-style string; for example, {b=2, a=1} becomes "a=1&amp;b=2". A
        /// null or empty dictionary gives an empty string. Values are inserted as they are, with no
        /// escaping.
        /// </summary>
        private string ComposeData(Dictionary<string, string> requestParameters)
        {
            if (requestParameters == null) return string.Empty;
            string data = string.Empty;

            requestParameters = requestParameters
                .OrderBy(pair => pair.Key)
                .ToDictionary(pair => pair.Key, pair => pair.Value);

            foreach (var item in requestParameters)
            {
                data += string.Format("{0}={1}&", item.Key, item.Value);
            }

            // Trim removes the final separator, and also any '&' at the very start or end of the
            // first key or last value.
            return data.Trim('&');
        }

        /// <summary>
        /// Always checks the merchant and terminal against the POS channel, whatever the request's
        /// own channel is.
        /// </summary>
        private void CheckActivityForMerchantAndTerminal()
        {
            CheckActivityMerchantAndTerminal checkActivityMerchantAndTerminal = new CheckActivityMerchantAndTerminal();
            CheckActivityMerchantAndTerminalRes checkActivityMerchantAndTerminalRes = checkActivityMerchantAndTerminal.ExecuteOperation(new CheckActivityMerchantAndTerminalReq()
            {
                CurrentMerchant = transactionMerchant,
                CurrentTerminal = transactionTerminal,
                CheckForChannel = TransactionChannel.POS
            });
            // isRequestValid is set before the throw, so the flag shows an inactive merchant or
            // terminal even when the exception ends the operation.
            isRequestValid = checkActivityMerchantAndTerminalRes.IsValid;
            if (!checkActivityMerchantAndTerminalRes.IsValid)
            {
                throw new PBLBusinessException(GetErrorMessage(ErrorMessagesEnum.MERCHANT_TERMINAL_INACTIVE));
            }
        }
        #endregion
    }
}
