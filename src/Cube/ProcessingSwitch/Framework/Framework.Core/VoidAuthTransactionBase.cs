/*
 * Voids an earlier transaction. It finds the transaction by id or network reference, checks that
 * its merchant and terminal are active for its channel, and sends a void built from the stored
 * data through ExecuteTransaction. For HyperPay and PayBy hosts the reference is changed, and for
 * a HyperPay purchase the processing code is changed too. Each failure, including a declined host
 * reply, is thrown and caught once at the end, where it is logged and turned into an error list
 * and ticket on the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using PBL.DBHelper;
using Common.DbPropertyLayer;
using Framework.Definitions;
using Common.Constants;
using Common.Exceptions;
using Common.Message.CubeMessages;
using PBL.Utilities;
using Framework.Manager;

namespace Framework.Core
{
    /// <summary>
    /// Binds the generic version to the base void request and response messages so it can be used
    /// without type arguments.
    /// </summary>
    public class VoidAuthTransactionBase : VoidAuthTransactionBase<Common.Message.Framework.core.VoidAuthTransactionBaseReq, Common.Message.Framework.core.VoidAuthTransactionBaseRes>
    {
    }

    public class VoidAuthTransactionBase<T, R> : PBLOperationBase<T, R>
            where T : Common.Message.Framework.core.VoidAuthTransactionBaseReq, new()
            where R : Common.Message.Framework.core.VoidAuthTransactionBaseRes, new()
    {
        public override R ExecuteOperation(T requestParameter)
        {
            R response = new R();

            try
            {
                Transaction txn = null;
                // The id lookup runs only for a positive id. If it is skipped or finds nothing,
                // the network reference is tried together with the terminal id, and if both fail
                // the request is rejected.
                if (requestParameter.TransactionId > 0)
                    txn = TransactionDBHelper.GetTransaction(requestParameter.TransactionId);
                if(txn == null && !string.IsNullOrEmpty(requestParameter.NetworkReference))
                    txn = TransactionDBHelper.GetTransactionByRRN(requestParameter.NetworkReference, requestParameter.TerminalId);
               
                if(txn == null)
                    throw new PBLBusinessException(MwServerConstants.InvalidRequest);

                // Missing reference ids become 0 through GetValueOrDefault. Of the two lookups,
                // only a missing terminal is checked here.
                Merchant m = MerchantDBHelper.GetMerchant((long)txn.MerchantRefId.GetValueOrDefault(), false);
                Terminal t = TerminalDBHelper.GetTerminal(txn.TerminalNodeId.GetValueOrDefault());

                if (t == null)
                {
                    throw new PBLBusinessException(MwServerConstants.InvalidTerminal);
                }

                // The channel comes from the cached definition of the transaction's type and
                // decides which channel the merchant and terminal must be active for.
                int channel = CacheManager.Instance.TransactionTypesList.Where(x => x.TransactionTypeId == txn.TxnTypeId).FirstOrDefault().TransactionChannel;
                var checkForActiveMerchantAndTerminal = new CheckActivityMerchantAndTerminal();
                var validationResponse = checkForActiveMerchantAndTerminal.ExecuteOperation(new Common.Message.Framework.core.CheckActivityMerchantAndTerminalReq()
                {
                    CurrentMerchant = m,
                    CurrentTerminal = t,
                    CheckForChannel = (TransactionChannel)channel
                });

                if (!validationResponse.IsValid)
                {
                    throw new PBLBusinessException(GetErrorMessage(ErrorMessagesEnum.ChannelNotAllow));
                }

                var host = HostsDBHelper.GetHost((long)txn.HostRefId.GetValueOrDefault());

                ExecuteTransactionReq voidTxnMessage = new Common.Message.CubeMessages.ExecuteTransactionReq
                {
                    DateTimeLocalTrxn = DateTime.Now.ToString("yyMMddHHmmss"),
                    AmountTrxn = Convert.ToInt64(txn.Amount).ToString(),
                    CardAcceptorTerminalID = Convert.ToString(txn.TerminalId),
                    CardAcceptorIDcode = Convert.ToString(txn.MerchantId),
                    SystemTraceNr = new Random().Next(0, 9999).ToString("D4"),
                    TransactionNo = Convert.ToString(txn.RRN),
                    CurrencyCodeTrxn = Convert.ToString(txn.CurrencyId),
                    HostID = host.HostId.Value,
                    ProcessingCode = MiGSConstants.VoidsaleAuth,
                    MessageTypeID = MiGSConstants.MTID,
                    IsWebRequest = true,
                    OriginalTransactionId = txn.ID,
                    CardHolderName = txn.CardHolderName,
                    email = txn.Email
                };

                if ((host.CommunicationMessageFormatName == MessageFormat.HyperPay.ToString()) ||
                        (host.CommunicationMessageFormatName == MessageFormat.PayBy.ToString()))
                {
                    // For these formats the stored external receipt number replaces the RRN as the
                    // reference to the original transaction.
                    voidTxnMessage.TransactionNo = Convert.ToString(txn.ExternalReceiptNo);

                    if (txn.TxnTypeId == (int)TransactionTypeLookup.Purchase && host.CommunicationMessageFormatName == MessageFormat.HyperPay.ToString())
                    {
                        voidTxnMessage.ProcessingCode = ProcessingCodeConstants.PC020000;
                    }
                }

                ExecuteTransaction execTxn = new ExecuteTransaction { AllowAnonymous = true };
                ExecuteTransactionRes voidResponse = execTxn.ExecuteOperation(voidTxnMessage);

                // Three checks run in order: no reply, a middleware action code, then a host
                // action code other than 00. The Success value set before each throw is kept
                // because the catch block writes to the same response object.
                if (voidResponse == null)
                {
                    response.Success = SuccessEnum.Fail;
                    response.ErrorTicket = "";
                    throw new PBLBusinessException(MwServerConstants.ServerConnectionError);
                }

                if (!string.IsNullOrWhiteSpace(voidResponse.MWActionCode))
                {
                    response.Success = SuccessEnum.NotSuccess;
                    throw new PBLBusinessException(voidResponse.MWMessage);
                }

                if (voidResponse.ActionCode != "00")
                {
                    response.Success = SuccessEnum.NotSuccess;
                    var msg = (voidResponse.Message);
                    if (string.IsNullOrWhiteSpace(msg))
                    {
                        msg = "Error";
                    }
                    throw new PBLBusinessException(msg);
                }
                response.Success = SuccessEnum.Success;
            }
            catch (Exception ex)
            {
                // Errors is recreated so it holds only this exception's message. The formatted
                // ticket replaces the empty ErrorTicket set for a missing reply.
                long ticket = LogManager.LogException(ex);

                response.Errors = new List<string>();
                response.Errors.Add(ex.Message);
                response.ErrorTicket = string.Format(MwServerConstants.ErrorTicketFormat, ticket);
            }

            return response;
        }
    }
}
