/*
 * Checks a refund amount against a transaction's refund shadow balance. RefundShadowBalanceCheck
 * hands the request to UpdateRefundShadowBalance only when a transaction is attached. That method
 * has RefundShadowBalanceDBHelper update the balance and turns a status of 0 into one of two error
 * messages. ExecuteOperation does no work, so callers go through RefundShadowBalanceCheck.
 */
using System;
using Common.Exceptions;
using Common.Message.BalanceManagement;
using PBL.DBHelper;
using Common.Constants;

using System.Transactions;
using Common.Message.Framework.core;

namespace Framework.Core
{
    /// <summary>
    /// Closes the generic operation over the concrete request and response types, so callers need
    /// no type arguments.
    /// </summary>
    public class ValidateRefundShadowBalance : ValidateRefundShadowBalance<ValidateRefundShadowBalanceReq, ValidateRefundShadowBalanceRes>
    {
    }
    public class ValidateRefundShadowBalance<T, R> :
            PBLOperationBase<T, R>
            where T : ValidateRefundShadowBalanceReq, new()
            where R : ValidateRefundShadowBalanceRes, new()
    {
        public override R ExecuteOperation(T requestParameter)
        {
            return default(R);
        }

        public ValidateRefundShadowBalanceRes RefundShadowBalanceCheck(ValidateRefundShadowBalanceReq requestParameter)
        {
            R refundShadowBalanceRes = new R();
            // With no transaction, the fresh response is returned untouched, so Success keeps its
            // default value.
            if (requestParameter.Transaction != null)
            {
                var refundShadowBalance = UpdateRefundShadowBalance(requestParameter);
                refundShadowBalanceRes.ErrorMessage = refundShadowBalance.ErrorMessage;
                refundShadowBalanceRes.TransactionStatus = refundShadowBalance.TransactionStatus;
                refundShadowBalanceRes.Exception = refundShadowBalance.Exception;
                refundShadowBalanceRes.Success = refundShadowBalance.Success;
            }
            return refundShadowBalanceRes;
        }
        private ValidateRefundShadowBalanceRes UpdateRefundShadowBalance(ValidateRefundShadowBalanceReq requestParameter)
        {
            R refundShadowBalanceRes = new R();
            // A null or empty amount counts as 0; other text goes through Convert.ToDecimal and
            // throws if it is not numeric.
            decimal RefundtxnAmount = Convert.ToDecimal(string.IsNullOrEmpty(requestParameter.TxnAmount) ? "0" : requestParameter.TxnAmount);

            var updateRefundShadowBalance = PBL.DBHelper.RefundShadowBalanceDBHelper.UpdateRefundShadowBalance(new RefundShadowBalanceReq()
            {
                MethodId = requestParameter.MessageTypeID,
                RefundTrxnAmount = RefundtxnAmount,
                TxnId = requestParameter.Transaction.ID
            });

            // The database status is passed through as TransactionStatus whatever its value; only
            // 0 is inspected below.
            refundShadowBalanceRes.TransactionStatus = updateRefundShadowBalance.StatusID;

            if (updateRefundShadowBalance.StatusID == 0)
            {
                // Status 0 with a refund above the original amount (150 against 100) is an
                // over-refund; status 0 with 60 against 100 is reported as a multiple-refund
                // failure.
                if (RefundtxnAmount > requestParameter.Transaction.Amount)
                    refundShadowBalanceRes.ErrorMessage = MwServerConstants.InvalidTransactionRefundAmount;
                else
                    refundShadowBalanceRes.ErrorMessage = MwServerConstants.InvalidTransactionMultiRefundAmount;
            }

            // Success is derived purely from the absence of an error message, so any status other
            // than 0 counts as success here.
            if (string.IsNullOrEmpty(refundShadowBalanceRes.ErrorMessage))
            {
                refundShadowBalanceRes.Success = true;
            }
            return refundShadowBalanceRes;
        }
    }
}
