/*
 * Tracks per-sale transfer status after delivery: read it by transaction id, list the pending
 * ones, and save changes through Stubs.Store.
 */
using System.Collections.Generic;
using System.Linq;
using Common.Constants;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static class MomoPayTransferAfterDeliveryStatusDbHelper
    {
        public static MomoPayTransferAfterDeliveryStatus GetByTxnId(long? transactionId)
        {
            return Stubs.Store.Copy(Stubs.Store.Table<MomoPayTransferAfterDeliveryStatus>().FirstOrDefault(t => t.TransactionId == transactionId));
        }

        /// <summary>The transfers still to be made: ready and not settled.</summary>
        public static List<MomoPayTransferAfterDeliveryStatus> GetMomoPayTransferAfterDeliveryStatusInitialNonSettledRequests()
        {
            // A row drops out of this list once its Status moves off Ready or IsSettled is set and
            // saved; each item goes through Copy.
            return Stubs.Store.Table<MomoPayTransferAfterDeliveryStatus>().Where(t => t.Status == MomoPayTransferAfterDeliveryStatusEum.Ready && !t.IsSettled).Select(Stubs.Store.Copy).ToList();
        }

        public static long SaveMomoPayTransfetAfterDeliveryStatus(MomoPayTransferAfterDeliveryStatus status)
        {
            return Stubs.Store.Save(status);
        }
    }
}
