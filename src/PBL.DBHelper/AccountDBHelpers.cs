/*
 * Finds a merchant's gateway accounts for one bank. MiGS and MPGS return only ids through the
 * shared generic query, CyberSource returns view models copied through JSON, and UPG account data
 * is found by its id.
 */
using System.Collections.Generic;
using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static class MiGSAccountDBHelper
    {
        public static List<int> GetMiGSAccountByMerchantRefId(long merchantRefId, long bankId)
        {
            return GatewayAccounts.Ids<MiGSAccount>(merchantRefId, bankId);
        }
    }

    public static partial class MPGSAccountDBHelper
    {
        public static List<int> GetMPGSAccountByMerchantRefId(long merchantRefId, long bankId)
        {
            return GatewayAccounts.Ids<MPGSAccount>(merchantRefId, bankId);
        }
    }

    public static partial class CyberSourceAccountDBHelper
    {
        public static List<CyberSourceAccountVM> GetCyberSourceAccountByMerchantRefId(long merchantRefId, long bankId)
        {
            // The JSON round trip copies the properties whose names match. Any other property of
            // the view model keeps its default value.
            return Stubs.Store.Table<CyberSourceAccount>().Where(a => a.MerchantRefId == merchantRefId && a.BankId == bankId)
                .Select(a => Newtonsoft.Json.Linq.JObject.FromObject(a).ToObject<CyberSourceAccountVM>()).ToList();
        }
    }

    internal static class GatewayAccounts
    {
        /// <summary>
        /// The GatewayAccount constraint provides MerchantRefId, BankId and Id. The list is empty
        /// when nothing matches.
        /// </summary>
        public static List<int> Ids<T>(long merchantRefId, long bankId) where T : GatewayAccount
        {
            return Stubs.Store.Table<T>().Where(a => a.MerchantRefId == merchantRefId && a.BankId == bankId).Select(a => a.Id).ToList();
        }
    }

    public static partial class UPGAccountDataDBHelper
    {
        public static UPGAccountData GetUPGAccountData(int? upgAccountId)
        {
            // The first row with that id, or null.
            return Stubs.Store.Table<UPGAccountData>().FirstOrDefault(a => a.Id == upgAccountId);
        }
    }
}
