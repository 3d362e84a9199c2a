/*
 * Reads merchants from the store by reference id, merchant id or bank, and can fill in their
 * terminals. A lookup by merchant id goes through GetMerchant, so terminal loading lives in one
 * place.
 */
using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static partial class MerchantDBHelper
    {
        public static Merchant GetMerchant(long merchantRefId, bool withTerminals = false)
        {
            var merchant = Stubs.Store.Table<Merchant>().FirstOrDefault(m => m.MerchantRefId == merchantRefId);
            // Terminals are loaded only when asked for and only for a found merchant; otherwise
            // Terminals is left untouched.
            if (merchant != null && withTerminals)
            {
                merchant.Terminals = TerminalDBHelper.GetAllTerminalsByMerchantRefId(merchant.MerchantRefId);
            }
            return merchant;
        }

        public static Merchant GetMerchantByMerchantId(decimal merchantId, bool withTerminals = false)
        {
            var merchant = Stubs.Store.Table<Merchant>().FirstOrDefault(m => m.MerchantId == merchantId);
            return merchant == null ? null : GetMerchant(merchant.MerchantRefId, withTerminals);
        }

        public static Merchant GetBankCommissionMerchant(long bankId)
        {
            return Stubs.Store.Table<Merchant>().FirstOrDefault(m => m.BankId == bankId && m.IsBankCommissionMerchant);
        }
    }
}
