// Stand-in for the identity service (configuration parameter IdentityServiceUrl), the sign-in service that gives out the
// API keys that PayLink requests bring as `Authorization: Bearer <token>`: holds the tokens of the data file's ApiToken
// table, each with the merchant and terminal it belongs to and its expiry, and answers CheckToken from them; an unknown or
// expired token is not valid.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class IdentityStandIn : HttpStandIn
    {
        public class ApiToken
        {
            public string Token { get; set; }
            public string MerchantId { get; set; }
            public string TerminalId { get; set; }
            public DateTime ExpiresAt { get; set; }
        }

        public List<ApiToken> Tokens { get; } = new List<ApiToken>();

        public override string UrlFrom(JObject data)
        {
            if (data["ApiToken"] is JArray tokens)
            {
                Tokens.AddRange(tokens.ToObject<List<ApiToken>>());
            }
            return Parameter(data, "IdentityServiceUrl");
        }

        protected override (int Status, string Body) Handle(Call call)
        {
            if (!call.Path.EndsWith("/CheckToken"))
            {
                return (404, new JObject { ["Success"] = false, ["Message"] = "Unknown action." }.ToString());
            }
            string header = (string)JObject.Parse(call.Body)["AuthToken"] ?? "";
            string presented = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : header;
            var token = Tokens.FirstOrDefault(t => t.Token == presented && t.ExpiresAt > DateTime.Now);
            return (200, new JObject { ["Success"] = true, ["IsValid"] = token != null, ["MerchantId"] = token?.MerchantId, ["TerminalId"] = token?.TerminalId }.ToString());
        }
    }
}
