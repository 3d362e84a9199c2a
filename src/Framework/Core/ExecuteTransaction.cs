/*
 * Builds a payment transaction record from a request, its host response and state held on the
 * instance (merchant, terminal, original transaction, invoice references, card numbers), saves it,
 * and queues follow-up work. An optional DCC record is saved first and linked by ID. The host is
 * then found by channel IP and port, and its message format decides the amount, STAN, RRN and
 * external receipt number. After `TransactionDBHelper.SaveTransaction` returns the new ID,
 * Hangfire jobs are queued for details, refunds, NPS data, fees, tips and point redemption. Errors
 * are collected in `ListExceptionDetails`, not thrown, and the request's CVV2 is restored in
 * `finally`, while its PAN stays masked.
 */
using System;
using System.Linq;
using Hangfire;
using PBL.DBHelper;
using PBL.Utilities;
using Constants = Common.Constants;

namespace Framework.Core
{
    public partial class ExecuteTransaction<T, R> : CubeOperationBase<T, R>
           where T : Common.Message.CubeMessages.ExecuteTransactionReq, new()
           where R : Common.Message.CubeMessages.ExecuteTransactionRes, new()
    {
        /// <summary>
        /// Returns the saved transaction ID, or 0 if the save was never reached, and sets
        /// `currentTransaction` on full success. `transactionMerchant` and `transactionTerminal`
        /// must already be set; if either is null, the outer catch records the error and 0 is
        /// returned.
        /// </summary>
        private long StoreTransactionInDB(Common.Message.CubeMessages.ExecuteTransactionReq posModel, Common.Message.CubeMessages.ExecuteTransactionRes response, string receiptToken, int reported, out DateTime? transactionDate, out decimal? rrn, out string externalReceiptNo)
        {
            // Outputs are set before any work, so on an early failure the caller gets 0 and nulls.
            long transactionId = 0;
            transactionDate = null;
            rrn = null;
            externalReceiptNo = null;
            long dccTransactionId = 0;
            // The plain CVV2 is kept so the `finally` block can put it back on the request after
            // the record and jobs are built without it.
            string plainCvv2 = posModel.cvv2;

            try
            {
                // DCC is saved only when all three foreign fields are present; a `ForeignAmount`
                // of 0 skips it.
                if (posModel.ForeignAmount > 0 && !string.IsNullOrWhiteSpace(posModel.ForeignCurrencyCode) && !string.IsNullOrWhiteSpace(posModel.ExchangeRate))
                {
                    dccTransactionId = SaveDCCTransaction(posModel);
                }

                short? cvv2 = null;
                if (posModel.cvv2 != null)
                {
                    // A failed parse leaves `c` at 0, so "abc" or "99999" (outside the short
                    // range) gives 0.
                    short.TryParse(posModel.cvv2, out short c);
                    cvv2 = c;
                }

                string mobileNo = null;
                // The value "0" counts as no mobile number.
                if (!string.IsNullOrWhiteSpace(posModel.MobileNo) && posModel.MobileNo != "0")
                {
                    mobileNo = posModel.MobileNo;
                }

                // A masked number already set on the instance is reused; otherwise the request PAN
                // is masked here.
                if (string.IsNullOrWhiteSpace(maskedCardNo) && !string.IsNullOrEmpty(posModel.PAN))
                {
                    maskedCardNo = posModel.PAN.MaskCard();
                }
                // The PAN on the request is overwritten for the rest of the call and is not
                // restored in `finally`.
                posModel.PAN = maskedCardNo;
                posModel.cvv2 = null;

                string email = null;
                if (!string.IsNullOrWhiteSpace(posModel.email) && posModel.email != "0")
                {
                    email = posModel.email;
                }

                Common.DbPropertyLayer.Transaction transaction = new Common.DbPropertyLayer.Transaction();
                if (dccTransactionId > 0)
                    transaction.DCCTxnId = dccTransactionId;
                if (!string.IsNullOrWhiteSpace(posModel.CampaignId))
                    transaction.InstallCampaign = posModel.CampaignId;
                transaction.ReceiptToken = receiptToken;
                transaction.Reported = reported;
                if (!response.DateTime.HasValue)
                {
                    // In the Testing environment the time comes from `GetDateTimeZone` for the
                    // merchant ID; otherwise it is local server time. It is written to the
                    // response so the caller sees the same timestamp.
                    response.DateTime = Constants.Resources.PBL_App_GlobalResources.EnvironmentName == Constants.EnvironmentName.Testing.ToString() ? GetDateTimeZone(Convert.ToDecimal(posModel.CardAcceptorIDcode), null) : DateTime.Now;
                }
                transaction.Date = response.DateTime;
                // If no host matches both port and IP, the result is null: `HostRefId` stays unset
                // and every host-specific branch below is skipped.
                var hostsCommunicator = MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(post => post.Port1 == posModel.ChannelPort.toInt32() && post.IPAddress == posModel.ChannelIP_Address);
                if (hostsCommunicator != null)
                {
                    transaction.HostRefId = hostsCommunicator.HostRefId;
                }
                // For Velvovel 0200 requests with processing code PC020000 or PC220000, the amount
                // comes from the response.
                if (hostsCommunicator != null && hostsCommunicator.MessageFormat == Constants.MessageFormat.Velvovel
                    && (((posModel.MessageTypeID == Constants.MessageTypeConstants.MT0200 && posModel.ProcessingCode == Constants.ProcessingCodeConstants.PC020000) ||
                    (posModel.MessageTypeID == Constants.MessageTypeConstants.MT0200 && posModel.ProcessingCode == Constants.ProcessingCodeConstants.PC220000))))
                {
                    var trxAmountReceived = Convert.ToDecimal(response.AmountTrxn);
                    // A zero response amount with an original transaction loaded falls back to the
                    // original total. For example, Amount 100, FeeAmount 2 and TipAmount null give
                    // 102.
                    if (trxAmountReceived > 0 || originalTrxn == null)
                    {
                        transaction.Amount = trxAmountReceived;
                    }
                    else
                    {
                        transaction.Amount = originalTrxn.Amount + originalTrxn.FeeAmount.GetValueOrDefault() + originalTrxn.TipAmount.GetValueOrDefault();
                    }
                }
                else
                {
                    transaction.Amount = Convert.ToDecimal(posModel.AmountTrxn);
                }
                // A non-numeric merchant ID throws here; the outer catch records it and nothing is
                // saved.
                transaction.MerchantId = Convert.ToDecimal(posModel.CardAcceptorIDcode);
                transaction.MerchantRefId = transactionMerchant.MerchantRefId;
                transaction.TerminalId = Convert.ToDecimal(posModel.CardAcceptorTerminalID);
                transaction.TerminalNodeId = transactionTerminal.NodeId;

                // Only the first terminal-merchant link for the node supplies the branch.
                var mt = TerminalMerchantDBHelper.GetTerminalMerchantByNodeId(transactionTerminal.NodeId).FirstOrDefault();
                if (mt != null) transaction.MerchantBranchId = mt.MerchantBranchId;

                if (!string.IsNullOrWhiteSpace(posModel.AcquiringInstID))
                {
                    int acqInstId = 0;
                    // `AcquirerId` is set only when the ID is numeric.
                    if (int.TryParse(posModel.AcquiringInstID, out acqInstId))
                    {
                        transaction.AcquirerId = acqInstId;
                    }
                }

                var stan = posModel.SystemTraceNr;

                // For auto-batch on hosts other than Velvovel, UPSI and CupVelteno, the response
                // STAN replaces the request STAN. The int round-trip drops leading zeros, so
                // "000123" becomes "123".
                if (isAutoBatch && hostsCommunicator != null && (hostsCommunicator.MessageFormat != Constants.MessageFormat.Velvovel && hostsCommunicator.MessageFormat != Constants.MessageFormat.UPSI && hostsCommunicator.MessageFormat != Constants.MessageFormat.CupVelteno))
                {
                    if (!string.IsNullOrWhiteSpace(response.SystemTraceNr))
                    {
                        int acqInstId = 0;
                        if (int.TryParse(response.SystemTraceNr, out acqInstId))
                        {
                            stan = acqInstId.ToString();
                        }
                    }
                }
                transaction.MerchantName = posModel.CardAcceptorNameLocation;
                transaction.IsOnlinePinValid = posModel.isOnlinePinValid;
                transaction.IsOfflinePinValid = posModel.isOfflinePinValid;
                transaction.CurrencyId = Convert.ToInt16(posModel.CurrencyCodeTrxn);
                transaction.Mobile = mobileNo;
                transaction.CardNo = posModel.PAN;
                transaction.TxnTypeId = TxnTypeId.GetValueOrDefault();
                transaction.Email = email;

                // The request entry mode comes first, and the response value is used only when it
                // is blank.
                var posEntryMode = posModel.POSEntryMode;
                if (string.IsNullOrWhiteSpace(posEntryMode))
                {
                    posEntryMode = response.POSEntryMode;
                }
                if (!string.IsNullOrWhiteSpace(posEntryMode))
                {
                    if (int.TryParse(posEntryMode, out int entryMode))
                    {
                        // Paymaya and MiGS web requests never store an entry mode, and neither
                        // does a value of 0 or below, such as "000".
                        bool isWeb = posModel.IsWebRequest && hostsCommunicator != null && (hostsCommunicator.MessageFormat == Constants.MessageFormat.Paymaya || hostsCommunicator.MessageFormat == Constants.MessageFormat.MiGS);
                        if (entryMode > 0 && !isWeb) //To Reduce POS dependency of POS Entry Mode
                        {
                            transaction.TransactionMethodId = entryMode;
                        }
                    }
                }

                if (transaction.ResponseCode == 100)//terms and condition
                {
                    transaction.ExtraInformation = invoiceReference1;
                    invoiceReference1 = string.Empty;
                }
                transaction.STAN = stan;
                transaction.PosConditionCode = posModel.MsgReasonCode;
                transaction.BatchNo = Convert.ToInt32(posModel.BatchID);
                transaction.CardHolderName = posModel.CardHolderName;
                transaction.ApplicationId = posModel.ApplicationID;
                transaction.ApplicationName = posModel.ApplicationName;
                transaction.ApplicationLabel = posModel.ApplicationLabel;
                transaction.OrderId = posModel.OrderId;
                transaction.InvoiceNumber = posModel.InvoiceNo;
                transaction.InvoiceReference1 = invoiceReference1;
                transaction.InvoiceReference2 = invoiceReference2;
                transaction.InvoiceReference3 = invoiceReference3;
                transaction.InvoiceNumber = InvoiceNumber;
                transaction.ExtraInformation = ExtraInformation;

                // In Testing, when a host is found and it is not AlipayTH, the response system
                // reference replaces the extra information set above.
                if (Constants.Resources.PBL_App_GlobalResources.EnvironmentName == Constants.EnvironmentName.Testing.ToString())
                {
                    if (hostsCommunicator != null && hostsCommunicator.MessageFormat != Constants.MessageFormat.AlipayTH)
                    {
                        transaction.ExtraInformation = response.SystemReference.ToString();
                    }
                }
                transaction.AggregatorId = transactionMerchant.AggregatorId;

                // The link to the original transaction is recorded only for PC200300 with an
                // original loaded.
                if (posModel.ProcessingCode == Constants.ProcessingCodeConstants.PC200300 && originalTrxn != null)
                {
                    transaction.OriginalTxnId = originalTrxn.ID;
                }

                // Each response field is parsed in its own try, so a bad value records a specific
                // error and leaves only that field unset while the save still goes ahead.
                try
                {
                    transaction.AuthCode = !string.IsNullOrWhiteSpace(response.ApprovalCode) ? response.ApprovalCode : null;
                }
                catch (Exception ex)
                {
                    ListExceptionDetails.Add(new ExceptionDetails(ex, Constants.MwServerConstants.ApprovalCodeError));
                }

                try
                {
                    // `ActionCode` takes precedence over `TxnResponseCode`; "05" is stored as 5.
                    if (!string.IsNullOrWhiteSpace(response.ActionCode))
                    {
                        transaction.ResponseCode = Convert.ToInt32(response.ActionCode);
                    }
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(response.TxnResponseCode))
                        {
                            transaction.ResponseCode = Convert.ToInt32(response.TxnResponseCode);
                        }
                    }

                    // Code 100 moves the first invoice reference into the extra information and
                    // clears it both on the record and on the instance.
                    if (transaction.ResponseCode == 100)//terms and condition
                    {
                        transaction.ExtraInformation = invoiceReference1;
                        transaction.InvoiceReference1 = invoiceReference1 = null;
                    }
                }
                catch (Exception ex)
                {
                    ListExceptionDetails.Add(new ExceptionDetails(ex, Constants.MwServerConstants.ResponseCodeError));
                }

                try
                {
                    // The RRN is set only when `TransactionNo` parses as a decimal; the `rrn`
                    // output mirrors it.
                    transaction.RRN = decimal.TryParse(response.TransactionNo, out decimal parsedRrn) ? (decimal?)parsedRrn : null;
                    rrn = transaction.RRN;
                    // The response URN is preferred over the request URN, but web requests are
                    // overridden below by `MerchantReference`.
                    transaction.URN = !string.IsNullOrWhiteSpace(response.UniqueReferenceNumber) ? response.UniqueReferenceNumber : posModel.UniqueReferenceNumber;
                    // For these formats no RRN is stored, and the `rrn` output is null as well.
                    if (hostsCommunicator != null && (hostsCommunicator.MessageFormat == Constants.MessageFormat.CupVelteno || hostsCommunicator.MessageFormat == Constants.MessageFormat.Paymaya ||
                        hostsCommunicator.MessageFormat == Constants.MessageFormat.MPGS || hostsCommunicator.MessageFormat == Constants.MessageFormat.Eghl || hostsCommunicator.MessageFormat == Constants.MessageFormat.ABAQR))
                    {
                        transaction.RRN = rrn = null;
                    }

                    // For Paymaya, MPGS, Eghl and ABAQR, the external receipt is the response
                    // `TransactionNo`; all other hosts, CupVelteno included, use `RetrievalRefNr`.
                    if (hostsCommunicator != null && (hostsCommunicator.MessageFormat == Constants.MessageFormat.Paymaya || hostsCommunicator.MessageFormat == Constants.MessageFormat.MPGS
                        || hostsCommunicator.MessageFormat == Constants.MessageFormat.Eghl || hostsCommunicator.MessageFormat == Constants.MessageFormat.ABAQR))
                    {
                        // For Eghl with no response `TransactionNo`, the 3DS XID is preferred,
                        // then the request `TransactionNo`, and the chosen value is written back
                        // onto the response.
                        if (string.IsNullOrWhiteSpace(response.TransactionNo) && hostsCommunicator.MessageFormat == Constants.MessageFormat.Eghl && (!string.IsNullOrWhiteSpace(posModel.vpc_3DSXID) || !string.IsNullOrWhiteSpace(posModel.TransactionNo)))
                        {
                            response.TransactionNo = !string.IsNullOrWhiteSpace(posModel.vpc_3DSXID) ? posModel.vpc_3DSXID : posModel.TransactionNo;
                        }
                        transaction.ExternalReceiptNo = response.TransactionNo;
                    }
                    else
                    {
                        transaction.ExternalReceiptNo = response.RetrievalRefNr;
                    }
                    externalReceiptNo = transaction.ExternalReceiptNo;

                }
                catch (Exception ex)
                {
                    ListExceptionDetails.Add(new ExceptionDetails(ex, Constants.MwServerConstants.RRNError));
                }

                try
                {
                    if (posModel.TransactionNo != null)
                    {
                        // The original transaction is updated only for refund, void, capture or
                        // type 34 requests that carry a `TransactionNo`. This runs before the new
                        // row is saved.
                        if (posModel.ProcessingCode == Constants.MiGSConstants.refundPC || posModel.ProcessingCode == Constants.MiGSConstants.voidPC || posModel.ProcessingCode == Constants.MiGSConstants.saleCapture || transaction.TxnTypeId == 34)
                        {
                            UpdateOriginalTransaction(posModel, response, transaction);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ListExceptionDetails.Add(new ExceptionDetails(ex));
                }

                try
                {
                    // A bad latitude throws before the longitude is set, leaving both unset.
                    transaction.Lat = Convert.ToDouble(posModel.Lat);
                    transaction.Lng = Convert.ToDouble(posModel.Lng);
                }
                catch (Exception ex)
                {
                    ListExceptionDetails.Add(new ExceptionDetails(ex, Constants.MwServerConstants.GPSLocationError));
                }

                if (posModel.IsWebRequest)
                {
                    transaction.URN = posModel.MerchantReference;
                }

                // The new ID goes to both the record and the return value. If saving throws,
                // `transactionId` stays 0.
                transaction.ID = transactionId = TransactionDBHelper.SaveTransaction(transaction);

                int? installmentMonths = null;
                // For installment requests (0200 with PC002000), `CampaignId` is the month count.
                // A non-numeric value throws after the row is saved, so the ID is still returned,
                // but no jobs are queued and `currentTransaction` is not set.
                if (posModel.MessageTypeID == Constants.MessageTypeConstants.MT0200 && posModel.ProcessingCode == Constants.ProcessingCodeConstants.PC002000)
                {
                    installmentMonths = int.Parse(posModel.CampaignId);
                }

                // Extra details are queued for installments, an e-commerce IP or a device
                // fingerprint.
                if (installmentMonths != null || !string.IsNullOrWhiteSpace(posModel.EComIp) || !string.IsNullOrWhiteSpace(posModel.DeviceFingerPrint))
                {
                    // Hangfire serializes job arguments when the job is queued, so jobs see the
                    // masked PAN, a null CVV2 and the record with its new ID.
                    BackgroundJob.Enqueue(() => SaveTransactionDetails(posModel, transaction, installmentMonths));
                }

                // Transaction type 2 also queues refund details.
                if (transaction.TxnTypeId == 2)
                {
                    BackgroundJob.Enqueue(() => SaveRefundTransactionDetails(posModel, transaction));
                }

                // NPS details need both an encrypted card number and a CupVelteno host.
                if (!string.IsNullOrWhiteSpace(encryptedCardNo) && hostsCommunicator != null && hostsCommunicator.MessageFormat == Constants.MessageFormat.CupVelteno)
                {
                    BackgroundJob.Enqueue(() => SaveNPSTransactionDetails(posModel, response, transactionId, merchantChannel.Enforce3DSecure));
                }

                decimal feeAmount;
                // Fee and tip jobs are queued only for positive parsed values, so "0" or blank
                // queues nothing. A failed parse leaves the amount at 0, which the point total
                // below relies on.
                if (decimal.TryParse(posModel.FeeAmount, out feeAmount) && feeAmount > 0)
                {
                    BackgroundJob.Enqueue(() => SaveFeesORTips(transaction, feeAmount, Constants.TransactionFeeType.Fee));
                }

                decimal tipAmount;
                if (decimal.TryParse(posModel.TipAmount, out tipAmount) && tipAmount > 0)
                {
                    BackgroundJob.Enqueue(() => SaveFeesORTips(transaction, tipAmount, Constants.TransactionFeeType.Tip));
                }

                // `transactionDate` is set only once the save and the queueing above have
                // succeeded.
                transactionDate = transaction.Date;
                // Point detail is recorded only for approved (code 0) ABAQR type 37 transactions.
                // The cast truncates the total: amount 100.75 with no fee or tip gives 100.
                if (hostsCommunicator != null && hostsCommunicator.MessageFormat == Constants.MessageFormat.ABAQR && transaction.TxnTypeId == 37 && transaction.ResponseCode == 0)
                {
                    BackgroundJob.Enqueue(() => PointDetailDBHelper.SavePointDetail(new Common.DbPropertyLayer.PointDetail()
                    {
                        PointTransactionId = transaction.ID,
                        CardTransactionId = posModel.PointCardTrxnId,
                        RedeemedTouchPoints = response.RedeemedTouchPoints,
                        TotalAmountByPoint = (long)((transaction.Amount.GetValueOrDefault()) + feeAmount + tipAmount),
                        TotalAmountByCard = (long)(posModel.PointCardTotalAmount)
                    }));
                }

                // Set only when every step above completed without an exception.
                currentTransaction = transaction;
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed into the list, so callers must check it as well as the
                // return value.
                ListExceptionDetails.Add(new ExceptionDetails(ex));
            }
            finally
            {
                // Runs on both success and failure, so callers always get their CVV2 back on the
                // request.
                posModel.cvv2 = plainCvv2;
            }
            // 0 means the transaction was not saved.
            return transactionId;
        }
    }
}
