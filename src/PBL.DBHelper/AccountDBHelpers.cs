using System.Collections.Generic;
using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static class MiGSAccountDBHelper
    {
        public static List<int> GetMiGSAccountByMerchantRefId(long merchantRefId, long bankId)
        {
            return Stubs.Store.Table<MiGSAccount>().Where(a => a.MerchantRefId == merchantRefId && a.BankId == bankId).Select(a => a.Id).ToList();
        }
    }

    public static class MPGSAccountDBHelper
    {
        public static List<int> GetMPGSAccountByMerchantRefId(long merchantRefId, long bankId)
        {
            return Stubs.Store.Table<MPGSAccount>().Where(a => a.MerchantRefId == merchantRefId && a.BankId == bankId).Select(a => a.Id).ToList();
        }
    }

    public static class CyberSourceAccountDBHelper
    {
        public static List<int> GetCyberSourceAccountByMerchantRefId(long merchantRefId, long bankId)
        {
            return Stubs.Store.Table<CyberSourceAccount>().Where(a => a.MerchantRefId == merchantRefId && a.BankId == bankId).Select(a => a.Id).ToList();
        }
    }

    public static class UPGAccountDataDBHelper
    {
        public static UPGAccountData GetUPGAccountData(int? upgAccountId)
        {
            return Stubs.Store.Table<UPGAccountData>().FirstOrDefault(a => a.Id == upgAccountId);
        }
    }
}
