// Stand-in for the TouchPoints loyalty host (the Host row of format ADCBTouchPoint): holds the points of the cards of the
// data file's TouchPointsCard table, each enrolled with a merchant, and answers a balance inquiry (SharedReq) with the
// card's points and what they are worth; a card not enrolled with the merchant asking is refused.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class TouchPointsStandIn : HttpStandIn
    {
        public class Card
        {
            public string PAN { get; set; }
            public string MerchantId { get; set; }
            public long Points { get; set; }
            /// <summary>What one point pays, in the currency's main unit.</summary>
            public decimal PointValue { get; set; }
        }

        public List<Card> Cards { get; } = new List<Card>();

        public override string UrlFrom(JObject data)
        {
            if (data["TouchPointsCard"] is JArray cards)
            {
                Cards.AddRange(cards.ToObject<List<Card>>());
            }
            return (data["Host"] as JArray)?.Where(h => (string)h["MessageFormat"] == "ADCBTouchPoint").Select(h => (string)h["URL"]).FirstOrDefault(u => !string.IsNullOrEmpty(u));
        }

        protected override (int Status, string Body) Handle(Call call)
        {
            var request = (JObject)JObject.Parse(call.Body)["Request"];
            string pan = (string)request?["Card"]?["PAN"];
            var card = Cards.FirstOrDefault(c => c.PAN == pan && c.MerchantId == (string)request["merchantId"]);
            var balance = card == null
                ? new JObject { ["success"] = "false", ["response"] = new JObject { ["errorDesc"] = "The card is not enrolled." } }
                : new JObject
                {
                    ["success"] = "true",
                    ["response"] = new JObject { ["totalTouchPoints"] = card.Points.ToString(), ["equivalentAmount"] = (card.Points * card.PointValue).ToString("0.00", CultureInfo.InvariantCulture) }
                };
            return (200, new JObject { ["ResponseStr"] = balance.ToString() }.ToString());
        }
    }
}
