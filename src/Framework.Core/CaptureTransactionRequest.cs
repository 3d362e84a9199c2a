/*
 * Captures a transaction that was held earlier: it finds the original by id or by network
 * reference and terminal, checks its type, that it has not been captured yet and that the
 * requested amount fits, then checks merchant and terminal activity for the channel of the
 * transaction type. It then builds an ExecuteTransactionReq from the original and the request,
 * changes it to suit the host's message format, and runs it through ExecuteTransaction. For the
 * Meeza format, card data comes from a payment-token lookup signed with a hash built by
 * ComposeData. When the host approves, the original is marked captured and saved. Every exception,
 * including the ones thrown on purpose, is caught at the end and turned into an error response
 * with a logged ticket, so callers always get a response back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.CubeMessages;
using Common.Message.Framework.core;
using Common.Message.IntegrationMessages.Tokenization;
using Framework.Core;
using Framework.Definitions;
using Framework.Manager;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using PBL.Security;

namespace Framework.Core
{
    /// <summary>
    /// Generic so that derived request and response types can reuse the capture flow; R needs a
    /// parameterless constructor because ExecuteOperation creates it with new() before anything
    /// else runs.
    /// </summary>
    public class CaptureTransactionBase<T, R> : PBLOperationBase<T, R>
        where T : Common.Message.Framework.core.CaptureTransactionBaseReq, new()
        where R : Common.Message.Framework.core.CaptureTransactionBaseRes, new()
    {
        /// <summary>
        /// Set only in the Meeza branch, to the returned token entry that matches the stored token;
        /// on other paths it keeps whatever value the instance already held, which is null on a new
        /// instance.
        /// </summary>
        public Common.Message.IntegrationMessages.Tokenization.CardTokens cardToken = null;
        public override R ExecuteOperation(T requestParameter)
        {
            // Created outside the try so the catch can fill it in and return it; a Message set
            // before a throw is kept, because the catch only sets Success, Errors and ErrorTicket.
            R response = new R();
            try
            {

                #region FundsHolding

                #region Get Transaction

                Transaction txn = null;

                // The id lookup runs only for positive ids; the RRN lookup, scoped to the
                // request's terminal, is the fallback when the id is not positive or finds
                // nothing.
                if (requestParameter.TransactionId > 0)
                    txn = TransactionDBHelper.GetTransaction(requestParameter.TransactionId);

                if (txn == null && !string.IsNullOrWhiteSpace(requestParameter.NetworkReference))
                    txn = TransactionDBHelper.GetTransactionByRRN(requestParameter.NetworkReference,
                        requestParameter.TerminalId);
                if (txn == null)
                {

                    response.Message = MwServerConstants.InvalidRequest;
                    throw new PBLBusinessException(MwServerConstants.InvalidRequest);
                }

                #endregion



                #region  Validation
                // Only originals with transaction type 23 or 33 can be captured; any other type is
                // rejected before the database is touched again.
                if (txn.TxnTypeId != 23 && txn.TxnTypeId != 33)
                {
                    response.Message = MwServerConstants.InvalidCapterRequestForOriginalTransaction;
                    throw new PBLBusinessException(MwServerConstants.InvalidCapterRequestForOriginalTransaction);
                }

                // Any existing capture count above zero blocks the request, so each original can
                // be captured once.
                Decimal countCaptured = TransactionDBHelper.GetCountCapturedOfTransaction(txn.ID);

                if (countCaptured > 0)
                {
                    response.Message = MwServerConstants.TransactionAlreadyCaptured;
                    throw new PBLBusinessException(MwServerConstants.TransactionAlreadyCaptured);
                }

                // The ceiling is amount plus tip plus fee, with missing parts counted as zero:
                // Amount 100, Tip null and Fee 2.5 give 102.5, so a capture of 102.5 passes and
                // 103 fails; capturing less than the ceiling is allowed.
                Decimal txnMaxAmount =
                    (txn.Amount.GetValueOrDefault() + txn.TipAmount.GetValueOrDefault() + txn.FeeAmount.GetValueOrDefault());

                if (txnMaxAmount < requestParameter.Amount)
                {
                    response.Message = MwServerConstants.InvalidTransactionCaptureAmount;
                    throw new PBLBusinessException(MwServerConstants.InvalidTransactionCaptureAmount);
                }

                #endregion



                #region MerchantAndTerminalValidation

                // Null reference ids become 0; only the terminal is checked for null here, and the
                // merchant goes to the activity check as returned.
                Merchant merchant = MerchantDBHelper.GetMerchant(txn.MerchantRefId ?? 0);
                Terminal terminal = TerminalDBHelper.GetTerminal(txn.TerminalNodeId ?? 0);
                if (terminal == null)
                {
                    response.Message = MwServerConstants.InvalidTerminal;
                    throw new PBLBusinessException(MwServerConstants.InvalidTerminal);
                }

                // The channel comes from the cached transaction-type entry for the original's type
                // and is cast to TransactionChannel; an entry for that type must be in the cache,
                // otherwise the member access throws and the outer catch returns an error.
                int transactionChannel = CacheManager.Instance.TransactionTypesList
                    .Where(x => x.TransactionTypeId == txn.TxnTypeId).FirstOrDefault().TransactionChannel;
                CheckActivityMerchantAndTerminal checkActivityMerchantAndTerminal =
                    new CheckActivityMerchantAndTerminal();
                CheckActivityMerchantAndTerminalRes checkActivityMerchantAndTerminalRes =
                    checkActivityMerchantAndTerminal.ExecuteOperation(
                        new Common.Message.Framework.core.CheckActivityMerchantAndTerminalReq()
                        {
                            CurrentMerchant = merchant,
                            CurrentTerminal = terminal,
                            CheckForChannel = (TransactionChannel)transactionChannel
                        });

                // Response.Message gets the constant, but the exception carries the text from
                // GetErrorMessage for CUBELang.ar, and the catch copies that text into Errors.
                if (!checkActivityMerchantAndTerminalRes.IsValid)
                {
                    response.Message = MwServerConstants.InActiveMerchantOrTerminal;
                    throw new PBLBusinessException(GetErrorMessage(ErrorMessagesEnum.InActiveMerchantOrTerminal,
                        CUBELang.ar));
                }

                #endregion

                RefundTransactionDetails refundTransactionDetails = new RefundTransactionDetails();
                // Host and communicator are both found by the original's HostRefId; a null
                // communicator skips every format-specific change below and sends the base request
                // as built.
                Host host = HostsDBHelper.GetHost(txn.HostRefId ?? 0);
                HostsCommunicator communicator =
                    MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(
                        x => x.HostRefId == txn.HostRefId);
                // The local time is formatted yyMMddHHmmss, so 14:05:09 ends in "140509".
                // Convert.ToInt64 rounds the amount to the nearest whole number, with halves going
                // to the even value: 10.5 becomes "10" and 11.5 becomes "12".
                ExecuteTransactionReq cubeRequest = new ExecuteTransactionReq()
                {
                    OriginalTransactionId = txn.ID,
                    PAN = requestParameter.PAN,
                    cvv2 = requestParameter.CVV2,
                    DateExpiration = requestParameter.ExpiryDate,
                    DateTimeLocalTrxn = DateTime.Now.ToString("yyMMddHHmmss"),
                    AmountTrxn = Convert.ToInt64(requestParameter.Amount).ToString(),
                    CardAcceptorTerminalID = Convert.ToString(txn.TerminalId),
                    CardAcceptorIDcode = Convert.ToString(txn.MerchantId),
                };
                // Without a STAN in the request, a random four-digit one is used: Next(0, 9999)
                // returns 0 to 9998, and "D4" pads 7 to "0007".
                cubeRequest.SystemTraceNr = !string.IsNullOrWhiteSpace(requestParameter.STAN)
                    ? requestParameter.STAN
                    : new Random().Next(0, 9999).ToString("D4");
                // RRN is the default network reference; the ISO 8583 and Meeza branches replace it
                // with the external receipt number.
                cubeRequest.TransactionNo = Convert.ToString(txn.RRN);
                cubeRequest.CurrencyCodeTrxn = Convert.ToString(txn.CurrencyId);
                // The host must have been found with a HostId; otherwise this throws and the outer
                // catch returns an error.
                cubeRequest.HostID = host.HostId.Value;
                cubeRequest.ProcessingCode = Common.Constants.MiGSConstants.saleCapture;
                cubeRequest.MessageTypeID = Common.Constants.MiGSConstants.MTID;
                cubeRequest.IsWebRequest = true;
                cubeRequest.email = !string.IsNullOrWhiteSpace(requestParameter.email)
                    ? requestParameter.email
                    : txn.Email;
                cubeRequest.NotifyOrderPayment = requestParameter.NotifyOrderPayment;
                cubeRequest.OrderId = requestParameter.OrderId;
                cubeRequest.MerchantReference = requestParameter.MerchantReference;
                cubeRequest.IsNotify = requestParameter.IsNotify;
                cubeRequest.MobileNo = requestParameter.MobileNo;
                cubeRequest.vpc_VerType = requestParameter.VerType;
                cubeRequest.vpc_VerToken = requestParameter.VerToken;
                cubeRequest.vpc_3DSXID = requestParameter.ThreeDSXID;
                cubeRequest.vpc_3DSECI = requestParameter.ThreeDSECI;
                cubeRequest.vpc_3DSenrolled = requestParameter.ThreeDSenrolled;
                cubeRequest.vpc_3DSstatus = requestParameter.ThreeDSstatus;
                cubeRequest.MotoFlag = requestParameter.MotoFlag;
                cubeRequest.ICCardSystemRelatedData = requestParameter.ICCardSystemRelatedData;
                cubeRequest.Track2Data = requestParameter.Track2Data;
                cubeRequest.PinBlock = requestParameter.PinBlock;
                // The transaction method id is left-padded to three digits, so 5 becomes "005"; a
                // null id converts to an empty string and becomes "000".
                cubeRequest.POSEntryMode = Convert.ToString(txn.TransactionMethodId).PadLeft(3, '0');
                cubeRequest.FingerPrintReference = requestParameter.FingerPrintReference;
                if (communicator != null)
                {
                    // Only three format groups change the request; any other format sends it
                    // unchanged.
                    if (communicator.MessageFormat == MessageFormat.MPGSWebService)
                    {
                        // The MPGS record stored for the original supplies the order id and auth
                        // code, and the stored card number is used when the request has no PAN;
                        // with no record, nothing changes.
                        MPGSTransaction mpgsTransaction =
                            PBL.DBHelper.MPGSTransactionDBHelper.GetMPGSTransactionByOriginalTrxn(
                                txn.ID);
                        if (mpgsTransaction != null)
                        {
                            cubeRequest.MPGSOrderId = mpgsTransaction.OrderId;
                            cubeRequest.AuthCode = mpgsTransaction.AuthCode;
                            cubeRequest.TransactionNo = Convert.ToString(txn.RRN);
                            cubeRequest.PAN = string.IsNullOrWhiteSpace(cubeRequest.PAN)
                                ? txn.CardNo
                                : cubeRequest.PAN;
                            cubeRequest.CardHolderName = txn.CardHolderName;
                        }
                    }
                    else if (communicator.MessageFormat == MessageFormat.MigsISO8583SAF ||
                             communicator.MessageFormat == MessageFormat.MigsISO8583WithCSV)
                    {
                        cubeRequest.TransactionNo = Convert.ToString(txn.ExternalReceiptNo);
                        cubeRequest.PAN = string.IsNullOrWhiteSpace(cubeRequest.PAN)
                            ? txn.CardNo
                            : cubeRequest.PAN;
                        cubeRequest.CardHolderName = txn.CardHolderName;
                    }
                    else if (communicator.MessageFormat == MessageFormat.MeezaWebService)
                    {
                        // Meeza switches the message type and processing code, and the token
                        // lookup below replaces PAN and expiry with the card data returned for the
                        // stored token.
                        cubeRequest.TransactionNo = txn.ExternalReceiptNo;
                        cubeRequest.MessageTypeID = Common.Constants.MiGSConstants.MeezaTID;
                        cubeRequest.ProcessingCode = Common.Constants.MiGSConstants.MeezaCapture;
                        try
                        {
                            GetPaymentTokenReq request = new GetPaymentTokenReq();
                            // The same local time string goes into both the hash input and the
                            // request, so the receiver can rebuild the signed string from the
                            // request fields.
                            string DateTimeLocalTrxn = DateTime.Now.ToString("yyMMddHHmmss");
                            Dictionary<string, string> parameters = new Dictionary<string, string>();
                            parameters.Add(MwServerConstants.MessageTypeID, MiGSConstants.MTID);
                            parameters.Add(MwServerConstants.DateTimeLocalTrxn, DateTimeLocalTrxn);
                            // The signed string contains only the message type and the local time,
                            // sorted by key in ComposeData and hashed with the tokenization secret
                            // key.
                            string stringForHashing = ComposeData(parameters);
                            string SecureHash = string.Empty;
                            try
                            {
                                SecureHash = PBL.Security.SecureHash.GenerateSecureHash(stringForHashing,
                                    MwServerConstants.TokenizationSecretKey);
                            }
                            catch (Exception)
                            {
                                response.Message = MwServerConstants.ErrorWhileGenerateSecureHash;
                                throw new PBLSystemException(MwServerConstants.ErrorWhileGenerateSecureHash);
                            }

                            // The token is looked up first for this original, then for the
                            // original's own original when OriginalTxnId is positive; if neither
                            // exists, the request stops with RequestTokenNotFound.
                            TransactionsToken token = PBL.DBHelper.TransactionsTokenDBHelper.GetTransactionsToken(txn.ID);
                            if (token == null)
                            {
                                if (txn.OriginalTxnId.HasValue && txn.OriginalTxnId.GetValueOrDefault() > 0)
                                {
                                    token =
                                        PBL.DBHelper.TransactionsTokenDBHelper.GetTransactionsToken(txn
                                            .OriginalTxnId.GetValueOrDefault());
                                }

                                if (token == null)
                                {
                                    response.Message = MwServerConstants.RequestTokenNotFound;
                                    throw new PBLSystemException(MwServerConstants.RequestTokenNotFound);
                                }
                            }

                            List<string> tokens = new List<string>();
                            tokens.Add(token.Token);
                            request.SecureHash = SecureHash;
                            request.Tokens = tokens;
                            request.MessageTypeID = MiGSConstants.MTID;
                            request.DateTimeLocalTrxn = DateTimeLocalTrxn;

                            GetPaymentTokenRes response1 = TokenizationCommunicator.Instance
                                .SendRequest<GetPaymentTokenRes>(request, TokenizationCommunicatorActions.GetPaymentToken);
                            // The reply must list the same token that was sent; a null reply, a
                            // null list or a missing match all end in RequestError.
                            if (response1 == null || response1.PaymentTokenList == null ||
                                !response1.PaymentTokenList.Any(x => x.Token == token.Token))
                            {
                                response.Message = MwServerConstants.RequestError;
                                throw new PBLSystemException(MwServerConstants.RequestError);
                            }

                            cardToken = response1.PaymentTokenList
                                .FirstOrDefault(x => x.Token == token.Token);


                            if (cardToken != null)
                            {
                                cubeRequest.DateExpiration = cardToken.ExpDate;
                                cubeRequest.PAN = cardToken.CardNumber;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Every failure in this branch, including the specific ones thrown
                            // above, is rethrown with its own text, so Message ends up as that
                            // exception text and replaces the constant set earlier.
                            response.Message = ex.Message;
                            throw new PBLSystemException(ex.Message);
                        }
                    }
                }

                ExecuteTransaction executeTransaction = new ExecuteTransaction();
                // Set before ExecuteOperation so the inner operation runs for this capture without
                // a caller identity.
                executeTransaction.AllowAnonymous = true;
                ExecuteTransactionRes executeTransactionRes = executeTransaction.ExecuteOperation(cubeRequest);
                // The result is checked in order: no response at all, then a non-empty middleware
                // action code, then a host action code other than "00"; an empty host message
                // becomes "Error".
                if (executeTransactionRes == null)
                {
                    response.Message = MwServerConstants.ServerConnectionError;
                    response.Success = SuccessEnum.Failed;
                    response.ErrorTicket = "";
                    throw new PBLBusinessException(MwServerConstants.ServerConnectionError);
                }

                if (!string.IsNullOrWhiteSpace(executeTransactionRes.MWActionCode))
                {
                    response.Message = executeTransactionRes.MWMessage;
                    response.Success = SuccessEnum.hasError;
                    throw new PBLBusinessException(executeTransactionRes.MWMessage);
                }

                if (executeTransactionRes.ActionCode != "00")
                {
                    response.Success = SuccessEnum.hasError;
                    string message = executeTransactionRes.Message;
                    if (string.IsNullOrWhiteSpace(message))
                    {
                        message = "Error";
                    }

                    response.Message = message;
                    throw new PBLBusinessException(message);
                }

                // The original is flagged IsCaptured and saved only after host approval, which is
                // always the case at this point.
                if (executeTransactionRes.ActionCode == "00" && txn != null)
                {
                    txn.IsCaptured = true;
                    TransactionDBHelper.SaveTransaction(txn);
                }

                response.Message = executeTransactionRes.Message;
                response.AuthCode = executeTransactionRes.ApprovalCode;
                // The receipt number comes from the host's retrieval reference, and the network
                // reference from the host's transaction number; the merchant reference echoes the
                // request.
                response.ReceiptNumber = executeTransactionRes.RetrievalRefNr;
                response.MerchantReference = requestParameter.MerchantReference;
                response.NetworkReference = executeTransactionRes.TransactionNo;
                response.SystemReference = executeTransactionRes.SystemReference;

                response.Success = SuccessEnum.Success;
                return response;
                #endregion
            }
            catch (Exception ex)
            {
                // Every failure path lands here, including the deliberate business and system
                // exceptions, and the error ticket is built from the number that logging returns.
                var ticketNumber = LogManager.LogException(ex);

                response.Success = SuccessEnum.hasError;
                response.Errors = new List<string> {ex.Message};
                response.ErrorTicket =
                    string.Format(Common.Constants.MwServerConstants.ErrorTicketFormat, ticketNumber);
                return response;
            }
        }

        /// <summary>
        /// Builds the string to hash as key=value pairs sorted by key and joined with "&amp;":
        /// {b:"2", a:"1"} gives "a=1&amp;b=2". A null dictionary gives an empty string, and Trim
        /// removes the trailing separator.
        /// </summary>
        private string ComposeData(Dictionary<string, string> requestParameters)
        {
            if (requestParameters == null)
                return String.Empty;

            string hashKey = string.Empty;
            requestParameters = requestParameters.OrderBy(pair => pair.Key)
                .ToDictionary(pair => pair.Key, pair => pair.Value);
            foreach (KeyValuePair<string, string> o in requestParameters)
            {
                hashKey += $"{o.Key}={Convert.ToString(o.Value)}&";
            }

            return hashKey.Trim('&');
        }
    }
}
