// Stand-in for the NPG SMS gateway (NPGSMSServiceUrl): takes username, password, to and message in the query string
// of a GET; answers 200 when it sends the message and 401 to a wrong username or password.
namespace Stubs
{
    public class NpgSmsGateway : SmsGatewayStandIn
    {
        protected override string UrlParameter => "NPGSMSServiceUrl";

        protected override (int Status, string Body) Take(Call call)
        {
            var query = Fields(call.Query);
            if (!Accepts(query, "username", "password", "NPGSMSUsername", "NPGSMSPassword"))
            {
                return (401, "Unauthorized");
            }
            Keep(query["to"], query["message"], query["username"]);
            return (200, "Message sent");
        }
    }
}
