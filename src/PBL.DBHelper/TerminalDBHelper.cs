/*
 * Reads terminals by node id, by terminal id, or all of a merchant's by MerchantRefId. Single
 * reads give null on a miss, and the list is empty when nothing matches.
 */
using System.Collections.Generic;
using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static partial class TerminalDBHelper
    {
        public static Terminal GetTerminal(long nodeId)
        {
            return Stubs.Store.Table<Terminal>().FirstOrDefault(t => t.NodeId == nodeId);
        }

        public static Terminal GetTerminalByTerminalId(decimal? terminalId)
        {
            return Stubs.Store.Table<Terminal>().FirstOrDefault(t => t.TerminalId == terminalId);
        }

        public static List<Terminal> GetAllTerminalsByMerchantRefId(long merchantRefId)
        {
            return Stubs.Store.Table<Terminal>().Where(t => t.MerchantRefId == merchantRefId).ToList();
        }
    }
}
