/*
 * Checks CurrencyHelper's name lookup for currency 818 in Arabic and English, and
 * CurrencyManagement's decimal places, where null falls back to the default currency's 2.
 */
using Common.Constants;
using Framework.Core;
using Xunit;

namespace Backend.Tests
{
    public class CurrencyTests
    {
        [Fact]
        public void CurrencyNameFollowsTheLanguageInAnySpelling()
        {
            Api.Start();
            Assert.Equal("جنيه", CurrencyHelper.GetCurrency("818", CUBELang.AR));   // the helper compares with CUBELang.ar
            Assert.Equal("EGP", CurrencyHelper.GetCurrency("818", CUBELang.English));
            Assert.Equal(3, CurrencyManagement.GetDecimalFraction(48));
            Assert.Equal(2, CurrencyManagement.GetDecimalFraction(null));          // the default currency, EGP
        }
    }
}
