// Stand-in for the Ivas SMS service (IvasServiceUrl): takes { email, password, to, message } as JSON and answers
// { code, message }, code 5 when the message is sent; an unknown account or a wrong password gets code 3.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class IvasSmsGateway : SmsGatewayStandIn
    {
        protected override string UrlParameter => "IvasServiceUrl";

        protected override (int Status, string Body) Take(Call call)
        {
            var request = JObject.Parse(call.Body).ToObject<Dictionary<string, string>>();
            if (!Accepts(request, "email", "password", "IvasSMSEmail", "IvasSMSpassword"))
            {
                return (200, new JObject { ["code"] = 3, ["message"] = "Invalid email or password" }.ToString());
            }
            Keep(request["to"], request["message"], request["email"]);
            return (200, new JObject { ["code"] = 5, ["message"] = "Message sent" }.ToString());
        }
    }
}
