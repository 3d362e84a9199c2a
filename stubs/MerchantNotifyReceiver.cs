// Stand-in for the merchants' (and aggregators') notify URLs: accepts each payment notification, keeps it,
// and answers { "Success": true } as a merchant's endpoint does.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class MerchantNotifyReceiver : HttpStandIn
    {
        public override string UrlFrom(JObject data)
        {
            return (data["Merchant"] as JArray)?.Select(m => (string)m["NotifyURL"]).FirstOrDefault(u => !string.IsNullOrEmpty(u));
        }

        protected override (int Status, string Body) Handle(Call call)
        {
            return (200, new JObject { ["Success"] = true }.ToString());
        }
    }
}
