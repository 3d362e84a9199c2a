// Stand-in for the bank's notification host (the Host row that BankConfiguration.HostRefIdForNotification names): takes
// each notification request (SMS, e-mail or a transaction's notification) with the host's API user in Basic
// authorization, keeps it and answers { Response: { ResponseCode: "0" } }; a wrong user or password gets 401. A GET gives
// back the notifications kept.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class BankNotificationHost : HttpStandIn
    {
        private JToken host;

        /// <summary>Every notification request accepted, in order (TranCode, AccessKey, SrcAccount, Message, ...).</summary>
        public List<JObject> Notifications { get; } = new List<JObject>();

        public override string UrlFrom(JObject data)
        {
            var refIds = (data["BankConfiguration"] as JArray)?.Select(b => (int?)b["HostRefIdForNotification"]).Where(r => r > 0).ToList();
            host = (data["Host"] as JArray)?.FirstOrDefault(h => refIds != null && refIds.Contains((int?)h["HostRefId"]));
            return (string)host?["URL"];
        }

        protected override (int Status, string Body) Handle(Call call)
        {
            if (call.Method == "GET")   // a run reads back the notifications kept
            {
                lock (Notifications) return (200, new JArray(Notifications).ToString());
            }
            call.Headers.TryGetValue("Authorization", out string authorization);
            string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes((string)host["APIUserId"] + ":" + (string)host["APIUserPassword"]));
            if (authorization != expected)
            {
                return (401, Answer("401", "Unauthorized"));
            }
            lock (Notifications) Notifications.Add((JObject)JObject.Parse(call.Body)["Request"]);
            return (200, Answer("0", "Sent"));
        }

        private static string Answer(string code, string message)
        {
            return new JObject { ["Response"] = new JObject { ["ResponseCode"] = code, ["ResponseMessage"] = message } }.ToString();
        }
    }
}
