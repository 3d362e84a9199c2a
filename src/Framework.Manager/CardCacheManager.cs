/*
 * Adds response-code and transaction-type lookups to CacheManager by parsing the stored string
 * codes as numbers.
 */
using System.Collections.Generic;
using System.Linq;
using Common.DbPropertyLayer;

namespace Framework.Manager
{
    public partial class CacheManager
    {
        /// <summary>
        /// Reads the store on every access, unlike the lists that Init caches.
        /// </summary>
        public List<TransactionResponseCode> TransactionResponseList => Stubs.Store.Table<TransactionResponseCode>();

        /// <summary>The transaction type of a message type and processing code (TransactionTypes table), 0 if none.</summary>
        public int WrapTransactionLookup(int messageTypeId, int processingCode, bool isOfflinePinValid)
        {
            // Compares by parsed number, so a stored "0200" matches 200. Rows whose codes do not
            // parse are skipped, and a null list gives 0.
            var type = TransactionTypesList?.FirstOrDefault(t => int.TryParse(t.MessageTypeID, out int mti) && mti == messageTypeId
                && int.TryParse(t.ProcessingCode, out int pc) && pc == processingCode);
            return type?.TransactionTypeId ?? 0;
        }

        public string GetTransactionResponseDescription(int responseCode)
        {
            // Null when no code matches.
            return TransactionResponseList.FirstOrDefault(r => int.TryParse(r.TranResponseCode, out int code) && code == responseCode)?.Description;
        }
    }
}
