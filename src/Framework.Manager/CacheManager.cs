/*
 * Keeps in-memory copies of lookup tables from the store in one shared instance. Every list is
 * null until Init runs. Lookups read these copies, so later changes in the store appear only after
 * Init is called again.
 */
using System.Collections.Generic;
using System.Linq;
using Common.DbPropertyLayer;

namespace Framework.Manager
{
    /// <summary>Holds the lookup lists read from the store; Init() fills them.</summary>
    public partial class CacheManager
    {
        /// <summary>
        /// Created once when the type is first used; all callers share it.
        /// </summary>
        public static CacheManager Instance { get; } = new CacheManager();

        public List<TransactionTypes> TransactionTypesList { get; private set; }
        public List<Currency> CurrencyList { get; private set; }
        public List<Country> CountryList { get; private set; }
        public List<State> StateList { get; private set; }
        public List<Governorate> GovernorateList { get; private set; }
        public List<IssuancePlaceOffice> IssuancePlaceOfficeList { get; private set; }
        public List<BankConfiguration> BankConfigurationlist { get; private set; }
        public List<Merchant> MerchantList { get; private set; }

        /// <summary>
        /// Replaces each list with a fresh copy of its table, so a second call reloads them all.
        /// </summary>
        public void Init()
        {
            TransactionTypesList = Stubs.Store.Table<TransactionTypes>().ToList();
            CurrencyList = Stubs.Store.Table<Currency>().ToList();
            CountryList = Stubs.Store.Table<Country>().ToList();
            StateList = Stubs.Store.Table<State>().ToList();
            GovernorateList = Stubs.Store.Table<Governorate>().ToList();
            IssuancePlaceOfficeList = Stubs.Store.Table<IssuancePlaceOffice>().ToList();
            BankConfigurationlist = Stubs.Store.Table<BankConfiguration>().ToList();
            MerchantList = Stubs.Store.Table<Merchant>().ToList();
        }

        public BankConfiguration GetBankConfiguration(long bankId)
        {
            // Returns the first row for the bank, or null. It throws if Init has not run, because
            // the list is still null.
            return BankConfigurationlist.FirstOrDefault(b => b.BankId == bankId);
        }
    }
}
