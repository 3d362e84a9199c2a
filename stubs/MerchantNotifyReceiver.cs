// Stand-in for the merchants' (and aggregators') notify URLs: accepts each payment notification, keeps it,
// and answers { "Success": true } as a merchant's endpoint does; a GET reads back the notifications kept.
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
            if (call.Method == "GET")   // a run reads back the notifications kept
            {
                lock (Received) return (200, new JArray(Received.Where(c => c.Method == "POST").Select(c => JObject.Parse(c.Body))).ToString());
            }
            return (200, new JObject { ["Success"] = true }.ToString());
        }
    }
}
