using System.Collections.Generic;
using System.Linq;

namespace PBL.Security
{
    public static class SecureHashGenerator
    {
        /// <summary>The parameters as key=value pairs ordered by key and joined with '&amp;', the text a secure hash is computed on.</summary>
        public static string ComposeData(Dictionary<string, string> parameters)
        {
            if (parameters == null)
            {
                return string.Empty;
            }
            return string.Join("&", parameters.OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value));
        }
    }
}
