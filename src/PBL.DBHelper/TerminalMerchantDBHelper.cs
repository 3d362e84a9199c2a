/*
 * Lists the terminal-merchant links of one terminal node, matched on TerminalNodeId; an unknown
 * node gives an empty list.
 */
using System.Collections.Generic;
using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static partial class TerminalMerchantDBHelper
    {
        public static List<TerminalMerchant> GetTerminalMerchantByNodeId(long nodeId)
        {
            return Stubs.Store.Table<TerminalMerchant>().Where(t => t.TerminalNodeId == nodeId).ToList();
        }
    }
}
