// Stand-in for the Smart SMS gateway (SmartSMSGatewayServiceUrl): takes username, password, sender, to, message and
// date in the query string of a POST and answers { data: { status }, errors: [ { title } ] }: SUCCESS when it sends the
// message, FAILED with the reason for a wrong username or password.
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class SmartSmsGateway : SmsGatewayStandIn
    {
        protected override string UrlParameter => "SmartSMSGatewayServiceUrl";

        protected override (int Status, string Body) Take(Call call)
        {
            var query = Fields(call.Query);
            bool sent = Accepts(query, "username", "password", "SmartSMSGatewayUsername", "SmartSMSGatewayPassword");
            if (sent)
            {
                Keep(query["to"], query["message"], query["sender"]);
            }
            var errors = sent ? new JArray() : new JArray(new JObject { ["title"] = "Invalid username or password" });
            return (200, new JObject { ["data"] = new JObject { ["status"] = sent ? "SUCCESS" : "FAILED" }, ["errors"] = errors }.ToString());
        }
    }
}
