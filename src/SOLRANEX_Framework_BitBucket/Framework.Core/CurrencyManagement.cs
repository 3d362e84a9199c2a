/*
 * Gives a currency's number of decimal places from the cached currency list, loading the cache
 * when the list is null.
 */
using Common.Constants;
using Framework.Manager;
using System;
using System.Linq;

namespace Framework.Core
{
    public class CurrencyManagement
    {
        public static int GetDecimalFraction(int? currencyId)
        {
            if (CacheManager.Instance.CurrencyList == null)
                CacheManager.Instance.Init();
            // A null id looks up the PBLConstants.EGPCurrencyCode currency instead, and when no
            // currency matches, the result is 2.
            return currencyId != null ? CacheManager.Instance.CurrencyList.FirstOrDefault(s => s.Id == currencyId)?.DecimalPlace ?? 2 : CacheManager.Instance.CurrencyList.FirstOrDefault(s => s.Id == Convert.ToInt32(PBLConstants.EGPCurrencyCode))?.DecimalPlace ?? 2;
        }
    }
}
