/*
 * Turns a currency id string into its description from the currency list held by CacheManager,
 * picking the Arabic text (DescriptionAr) or the other text (Describtion). The first overload
 * picks by the current thread culture and the second by a language the caller passes. Both load
 * the cache when the list is null and return the code itself when the chosen text is blank.
 */
using Common.Constants;
using Framework.Manager;
using System.Linq;
using System.Threading;

namespace Framework.Core
{
    public class CurrencyHelper
    {
        public static string GetCurrency(string currencyCode)
        {
            if (CacheManager.Instance.CurrencyList == null)
                CacheManager.Instance.Init();
            // Matching compares each Id's string form with currencyCode, and First throws when
            // nothing matches.
            var result = CacheManager.Instance.CurrencyList.First(s => s.Id.ToString() == currencyCode);
            var o = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName == CUBELang.ar.ToString() ? result.DescriptionAr : result.Describtion;
            if (o != null && !string.IsNullOrWhiteSpace(o.ToString()))
            {
                return o.ToString();
            }
            else
            {
                // A null or whitespace description falls back to the raw input code.
                return currencyCode;
            }
        }

        public static string GetCurrency(string currencyCode, CUBELang RequestLanguage)
        {
            if (CacheManager.Instance.CurrencyList == null)
                CacheManager.Instance.Init();
            var result = CacheManager.Instance.CurrencyList.First(s => s.Id.ToString() == currencyCode);
            var o = RequestLanguage == CUBELang.ar ? result.DescriptionAr : result.Describtion;
            if (o != null && !string.IsNullOrWhiteSpace(o.ToString()))
            {
                return o.ToString();
            }
            else
            {
                return currencyCode;
            }
        }
    }
}
