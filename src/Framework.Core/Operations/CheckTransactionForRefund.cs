/*
 * Checks whether a requested refund amount can still be refunded against an original transaction,
 * and returns Success or throws a business exception. It first asks TransactionTypeUtility whether
 * the transaction type and refund history allow a refund. It then computes the remaining
 * refundable amount from the stored refund total and any AMS transaction extras, and compares the
 * request amount against it. CheckEnableRefundWithConvFees decides whether convenience fees count
 * toward that limit. It reads a per-bank switch and then a channel-specific switch.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.Framework.core;
using Framework.Definitions;
using Framework.Manager;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using PBL.Utilities;
using System.Linq;

namespace Framework.Core
{
    public class CheckTransactionForRefund : CheckTransactionForRefund<CheckTransactionForRefundReq, CheckTransactionForRefundRes>
    {
    }

    public class CheckTransactionForRefund<T, R> : PBLOperationBase<T, R>
            where T : CheckTransactionForRefundReq, new()
            where R : CheckTransactionForRefundRes, new()
    {
        public override R ExecuteOperation(T requestParameter)
        {
            R checkTransactionForRefundRes = new R();
            // A missing BankId is looked up as bank 0.
            bool isEnableMultiRefundTransactionPerBank = SysConfigurationManager.EnableMultiRefundTransactionPerBank(requestParameter.BankId??0);

            // Stays null when no host in the factory list has the request's HostRefId, so
            // RefundEnabled then receives the enum's default MessageFormat value.
            MessageFormat? messageFormat = null;
            HostsCommunicator hostsCommunicator = MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(x => x.HostRefId == requestParameter.HostRefId);
            if (hostsCommunicator != null)
                messageFormat = hostsCommunicator.MessageFormat;

            bool isRefundEnabled = TransactionTypeUtility.RefundEnabled(
                requestParameter.TxnTypeId,
                requestParameter.IsRefunded,
                isEnableMultiRefundTransactionPerBank,
                requestParameter.TransactionAmount,
                requestParameter.TotalAmountRefunded,
                messageFormat.GetValueOrDefault(),
                requestParameter.TxnDate);

            if (!isRefundEnabled)
                throw new PBLBusinessException(GetErrorMessage(ErrorMessagesEnum.TransactionTypeDoesNotSupportRefund, requestParameter.Lang));

            // The stored refund total, not the request's TotalAmountRefunded, drives the
            // remaining-amount check below.
            decimal totalRefundAmount = TransactionDBHelper.GetTotalAmountRefundForTransaction(requestParameter.TransactionId);
            // A transaction flagged as refunded but with no recorded refund amount is rejected
            // with the same message as an unsupported type.
            if (totalRefundAmount == 0 && requestParameter.IsRefunded)
            {
                throw new PBLBusinessException(GetErrorMessage(ErrorMessagesEnum.TransactionTypeDoesNotSupportRefund, requestParameter.Lang));
            }

            // For example, an original amount of 100 with 30 already refunded leaves 70
            // refundable.
            decimal txnAmount = requestParameter.TransactionAmount - totalRefundAmount;

            AMSTransactions AMSTransaction = AMSTransactionsDBHelper.GetAMSTransactionByTxnId(requestParameter.TransactionId);

            // Tips are always added when an AMS record exists, but convenience fees only when
            // CheckEnableRefundWithConvFees returns true. Continuing the example, fees 5 and tips
            // 2 raise the limit from 70 to 77.
            if (AMSTransaction != null)
            {
                bool enableRefundWithConvFees = CheckEnableRefundWithConvFees(requestParameter.TxnTypeId, requestParameter.HostRefId, requestParameter.BankId);
                if (enableRefundWithConvFees)
                    txnAmount += AMSTransaction.ConvFees;
                
                txnAmount += AMSTransaction.Tips;
            }


          
            // The check is strictly greater, so a request equal to the limit passes. A request of
            // 80 against 77 fails here.
            if (requestParameter.Amount > txnAmount)
            {
                // The error depends on whether this would be the first refund or a later one in a
                // multi-refund sequence.
                if (totalRefundAmount == 0)
                {
                    throw new PBLBusinessException(MwServerConstants.InvalidTransactionRefundAmount);
                }
                else
                {
                    throw new PBLBusinessException(MwServerConstants.InvalidTransactionMultiRefundAmount);
                }
            }

            checkTransactionForRefundRes.Success = SuccessEnum.Success;
            return checkTransactionForRefundRes;
        }

        /// <summary>
        /// Returns the bank-level switch unchanged when it is false or unparsable, since TryParse
        /// yields false on failure. When it is true, a recognised channel replaces it with that
        /// channel's own switch. Channels mapping to default keep the bank-level true.
        /// </summary>
        public bool CheckEnableRefundWithConvFees(int? transactionTypeId, int? hostRefId, long? bankId)
        {
            bool.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.EnableRefundWithConvFees, bankId), out bool EnableRefundWithConvFees);

            if (EnableRefundWithConvFees)
            {
                HostsCommunicator hostsCommunicator = MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(x => x.HostRefId == hostRefId);
                int transactionChannel = CacheManager.Instance.TransactionTypesList.Where(x => x.TransactionTypeId == transactionTypeId)
                                       .FirstOrDefault().TransactionChannel;

                // Channel 1 splits on the host's message format: Visa or MasterCard map to
                // OPS_NPS, and any other format maps to OPS_VisaMC. Channel 6 also maps to
                // OPS_VisaMC.
                TransactionChannel txnChannel = transactionChannel switch
                {
                    2 => TransactionChannel.OPS_TAHWEEL,
                    3 => TransactionChannel.OPS_MmgVisa,
                    1 when hostsCommunicator.MessageFormat == MessageFormat.Visa || hostsCommunicator.MessageFormat == MessageFormat.MasterCard => TransactionChannel.OPS_NPS,
                    1 when hostsCommunicator.MessageFormat != MessageFormat.Visa && hostsCommunicator.MessageFormat != MessageFormat.MasterCard => TransactionChannel.OPS_VisaMC,
                    6 => TransactionChannel.OPS_VisaMC,
                    _ => default
                };

                switch (txnChannel)
                {
                    case TransactionChannel.OPS_TAHWEEL:
                        bool.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.EnableRefundConvFeesWithTahweelRefund, bankId), out EnableRefundWithConvFees);
                        break;

                    case TransactionChannel.OPS_NPS:
                        bool.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.EnableRefundConvFeesWithNPSRefund, bankId), out EnableRefundWithConvFees);
                        break;

                    case TransactionChannel.OPS_MmgVisa:
                        bool.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.EnableRefundConvFeesWithmVisaRefund, bankId), out EnableRefundWithConvFees);
                        break;

                    case TransactionChannel.OPS_VisaMC:
                        bool.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.EnableRefundConvFeesWithVisaOrMasterCardRefund, bankId), out EnableRefundWithConvFees);
                        break;
                }
                return EnableRefundWithConvFees;
            }
            else
            {
                return EnableRefundWithConvFees;
            }
        }
    }
}
