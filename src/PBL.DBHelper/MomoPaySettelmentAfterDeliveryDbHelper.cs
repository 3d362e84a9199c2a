/*
 * Reads and saves per-merchant settlement shares of delivered sales. A share can be found by id,
 * by sale and merchant, by master transaction, or by the ids of the delivery, commission and
 * logistic fees rows it came from. Single reads and list items go through Stubs.Store.Copy, while
 * saving passes the object as given.
 */
using System.Collections.Generic;
using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static class MomoPaySettelmentAfterDeliveryDbHelper
    {
        public static MomoPaySettelmentAfterDelivery GetById(long id)
        {
            return Stubs.Store.Copy(Stubs.Store.Table<MomoPaySettelmentAfterDelivery>().FirstOrDefault(s => s.Id == id));
        }

        /// <summary>The share of the sale (not a refund), for the merchant when one is named.</summary>
        public static MomoPaySettelmentAfterDelivery GetByTxnIdAndMerchantRefId(long transactionId, int? merchantRefId = null)
        {
            // With merchantRefId null any merchant matches, giving the first non-refund share of
            // the sale.
            return Stubs.Store.Copy(Stubs.Store.Table<MomoPaySettelmentAfterDelivery>()
                .FirstOrDefault(s => s.TransactionId == transactionId && !s.IsRefund && (merchantRefId == null || s.MerchantRefId == merchantRefId)));
        }

        public static List<MomoPaySettelmentAfterDelivery> GetAllMasterTransactionSubMerchantsData(long masterTransactionId)
        {
            // An unknown master id gives an empty list.
            return Stubs.Store.Table<MomoPaySettelmentAfterDelivery>().Where(s => s.MasterTransactionId == masterTransactionId).Select(Stubs.Store.Copy).ToList();
        }

        /// <summary>The sub merchant's share whose delivery amount is the given row (and commission and logistic fees rows when named).</summary>
        public static MomoPaySettelmentAfterDelivery GetSubMerchantDataByDeliveryOriginalId(long? deliveryOriginalId, long? commissionOriginalId, long? logisticFeesOriginalId)
        {
            // Each null id matches any value. Passing only a delivery id of 7 returns the first
            // share with DeliveryOriginalId 7, whatever its other ids; all three null returns the
            // first row.
            return Stubs.Store.Copy(Stubs.Store.Table<MomoPaySettelmentAfterDelivery>().FirstOrDefault(s => (deliveryOriginalId == null || s.DeliveryOriginalId == deliveryOriginalId)
                && (commissionOriginalId == null || s.CommissionOriginalId == commissionOriginalId)
                && (logisticFeesOriginalId == null || s.LogisticFeesOriginalId == logisticFeesOriginalId)));
        }

        public static long SaveMomoPaySettelmentAfterDelivery(MomoPaySettelmentAfterDelivery settlement)
        {
            return Stubs.Store.Save(settlement);
        }
    }
}
