// Stand-in for the push notification service (configuration parameter PushNotificationServiceUrl): takes a push as
// JSON { to, Channel, Message, ... }, keeps it (token, channel, text) and answers as FCM's send does: success 1 with a
// message id, or failure 1 with MissingRegistration when the push names no device token. A GET gives back the pushes kept.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class PushServiceStandIn : HttpStandIn
    {
        public class Push
        {
            public string Token { get; set; }
            public int? Channel { get; set; }
            public string Text { get; set; }
        }

        /// <summary>Every push accepted, in order.</summary>
        public List<Push> Pushes { get; } = new List<Push>();

        public override string UrlFrom(JObject data)
        {
            return Parameter(data, "PushNotificationServiceUrl");
        }

        protected override (int Status, string Body) Handle(Call call)
        {
            if (call.Method == "GET")   // a run reads back the pushes kept
            {
                lock (Pushes) return (200, JArray.FromObject(Pushes).ToString());
            }
            var push = JObject.Parse(call.Body);
            var result = new JObject();
            if (string.IsNullOrWhiteSpace((string)push["to"]))
            {
                result["error"] = "MissingRegistration";
            }
            else
            {
                lock (Pushes) Pushes.Add(new Push { Token = (string)push["to"], Channel = (int?)push["Channel"], Text = (string)push["Message"] });
                result["message_id"] = "0:" + Guid.NewGuid().ToString("N");
            }
            bool sent = result["message_id"] != null;
            return (200, new JObject { ["success"] = sent ? 1 : 0, ["failure"] = sent ? 0 : 1, ["results"] = new JArray(result) }.ToString());
        }
    }
}
