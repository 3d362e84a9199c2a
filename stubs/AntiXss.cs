// Stand-in for the AntiXSS library (Microsoft.Security.Application), which the package registry does not serve:
// its Sanitizer hands the HTML fragment on to HtmlSanitizer, which keeps the safe markup and drops scripts.
namespace Microsoft.Security.Application
{
    public static class Sanitizer
    {
        private static readonly Ganss.Xss.HtmlSanitizer HtmlSanitizer = new Ganss.Xss.HtmlSanitizer();

        /// <summary>The fragment with every unsafe element and attribute taken out.</summary>
        public static string GetSafeHtmlFragment(string input)
        {
            return input == null ? null : HtmlSanitizer.Sanitize(input);
        }
    }
}
