// Stand-in for Twilio's REST API (TwilioApiUrl; the service's start points the Twilio package at it): takes
// POST /2010-04-01/Accounts/{AccountSid}/Messages.json with To, From and Body, checks the account SID and auth token of
// the Basic authorization, and answers the message resource (status queued), or Twilio's error 20003 with 401.
using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class TwilioApiStandIn : SmsGatewayStandIn
    {
        protected override string UrlParameter => "TwilioApiUrl";

        protected override (int Status, string Body) Take(Call call)
        {
            string sid = Parameter("TwilioAccountSID");
            call.Headers.TryGetValue("Authorization", out string authorization);
            string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(sid + ":" + Parameter("TwilioAuthToken")));
            if (authorization != expected || call.Path != "/2010-04-01/Accounts/" + sid + "/Messages.json")
            {
                return (401, new JObject { ["code"] = 20003, ["message"] = "Authenticate", ["more_info"] = "https://www.twilio.com/docs/errors/20003", ["status"] = 401 }.ToString());
            }
            var form = Fields(call.Body);
            Keep(form["To"], form["Body"], form["From"]);
            return (201, new JObject
            {
                ["sid"] = "SM" + Guid.NewGuid().ToString("N"),
                ["account_sid"] = sid,
                ["to"] = form["To"],
                ["from"] = form["From"],
                ["body"] = form["Body"],
                ["status"] = "queued",
                ["direction"] = "outbound-api",
                ["api_version"] = "2010-04-01",
                ["error_code"] = null,
                ["error_message"] = null
            }.ToString());
        }
    }
}
