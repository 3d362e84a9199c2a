// Stand-in for the card tokenization service (configuration parameter TokenizationServiceUrl): issues a token for a
// card (CreateToken) and keeps it with the tokens it issued before the start (the data file's PaymentToken table);
// GetToken and GetPaymentToken answer the cards of the tokens asked that it holds. Each request must carry the secure
// hash of its MessageTypeID and DateTimeLocalTrxn keyed with TokenizationSecretKey, else it is refused. A GET gives
// back the tokens with their cards masked.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class TokenizationStandIn : HttpStandIn
    {
        private string key;

        /// <summary>The cards by their tokens.</summary>
        public Dictionary<string, JObject> Tokens { get; } = new Dictionary<string, JObject>();

        public override string UrlFrom(JObject data)
        {
            key = Parameter(data, "TokenizationSecretKey");
            foreach (JObject card in data["PaymentToken"] as JArray ?? new JArray())
            {
                Tokens[(string)card["Token"]] = card;
            }
            return Parameter(data, "TokenizationServiceUrl");
        }

        protected override (int Status, string Body) Handle(Call call)
        {
            lock (Tokens)
            {
                if (call.Method == "GET")
                {
                    return (200, new JArray(Tokens.Values.Select(c => new JObject { ["Token"] = c["Token"], ["CardNumber"] = Mask((string)c["CardNumber"]) })).ToString());
                }
                var request = JObject.Parse(call.Body);
                if (key == null || (string)request["SecureHash"] != Sign("DateTimeLocalTrxn=" + request["DateTimeLocalTrxn"] + "&MessageTypeID=" + request["MessageTypeID"]))
                {
                    return (200, new JObject { ["Success"] = 0, ["Errors"] = new JArray("Invalid secure hash") }.ToString());
                }
                string action = call.Path.Substring(call.Path.LastIndexOf('/') + 1);
                switch (action)
                {
                    case "CreateToken":
                        string token = "T" + Guid.NewGuid().ToString("N").Substring(0, 15).ToUpperInvariant();
                        Tokens[token] = new JObject { ["Token"] = token, ["CardNumber"] = request["CardNumber"], ["ExpDate"] = request["ExpDate"], ["CVV"] = request["CVV"], ["CardHolderName"] = request["CardHolderName"], ["Track2Data"] = request["Track2Data"] };
                        return (200, new JObject { ["Success"] = 1, ["TokenPostFix"] = token }.ToString());
                    case "GetToken":
                    case "GetPaymentToken":
                        var asked = (request["Tokens"] as JArray ?? new JArray()).Select(t => (string)t).Where(Tokens.ContainsKey);
                        return (200, new JObject { ["Success"] = 1, ["PaymentTokenList"] = new JArray(asked.Select(t => Tokens[t])) }.ToString());
                    default:
                        return (404, new JObject { ["Success"] = 0, ["Errors"] = new JArray("Unknown action " + action) }.ToString());
                }
            }
        }

        private string Sign(string data)
        {
            return HmacSha256(data, key);
        }

        private static string Mask(string pan)
        {
            return pan == null || pan.Length < 10 ? pan : pan.Substring(0, 6) + new string('X', pan.Length - 10) + pan.Substring(pan.Length - 4);
        }
    }
}
