// Stand-in for the payment interface, the payment pages that wait for a payment (configuration parameter
// PayInterfaceServiceUrl): takes a check of an order's status as JSON { OrderKey } on its action's path (CheckStatus,
// CUBEGetCommunicationLog), keeps the order key with the action, and answers { Success } as whether it got an order key.
// A GET gives back the checks kept.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class PayInterfaceStandIn : HttpStandIn
    {
        public class Check
        {
            public string OrderKey { get; set; }
            public string Action { get; set; }
        }

        /// <summary>Every check told with an order key, in order.</summary>
        public List<Check> Checks { get; } = new List<Check>();

        public override string UrlFrom(JObject data)
        {
            return Parameter(data, "PayInterfaceServiceUrl");
        }

        protected override (int Status, string Body) Handle(Call call)
        {
            if (call.Method == "GET")   // a run reads back the checks kept
            {
                lock (Checks) return (200, JArray.FromObject(Checks).ToString());
            }
            string orderKey = (string)JObject.Parse(call.Body)["OrderKey"];
            bool got = !string.IsNullOrWhiteSpace(orderKey);
            if (got)
            {
                lock (Checks) Checks.Add(new Check { OrderKey = orderKey, Action = call.Path.Substring(call.Path.LastIndexOf('/') + 1) });
            }
            return (200, new JObject { ["Success"] = got }.ToString());
        }
    }
}
