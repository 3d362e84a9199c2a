using System.Linq;
using Common.DbPropertyLayer;
using Common.Message.Framework.core;

namespace PBL.DBHelper
{
    public static class RefundShadowBalanceDBHelper
    {
        /// <summary>Adds the refund to what was refunded of the transaction so far; StatusID 0 when that would pass
        /// the transaction's amount (and nothing is added), 1 when it is within it.</summary>
        public static RefundShadowBalance UpdateRefundShadowBalance(RefundShadowBalanceReq request)
        {
            lock (typeof(RefundShadowBalanceDBHelper))
            {
                var transaction = TransactionDBHelper.GetTransaction(request.TxnId);
                var row = Stubs.Store.Table<RefundShadowBalance>().FirstOrDefault(r => r.TxnId == request.TxnId)
                    ?? new RefundShadowBalance { TxnId = request.TxnId };
                row.MethodId = request.MethodId;
                if (transaction == null || row.RefundedAmount + request.RefundTrxnAmount > transaction.Amount.GetValueOrDefault())
                {
                    row.StatusID = 0;
                    return row;
                }
                row.RefundedAmount += request.RefundTrxnAmount;
                row.StatusID = 1;
                Stubs.Store.Save(row);
                return row;
            }
        }
    }
}
