// Stand-in for Vodafone's SMS service (VodafoneServiceUrl): takes a SubmitSMSRequest in XML, checks the account, the
// password and the secure hash (HMAC-SHA256 of the request's fields under the account's secret key) and answers a
// SubmitSMSResponse: ResultStatus SUCCESS when it sends the message, INVALID_ACCOUNT or INVALID_SECURE_HASH when not.
using System.Linq;
using System.Xml.Linq;

namespace Stubs
{
    public class VodafoneSmsGateway : SmsGatewayStandIn
    {
        static readonly string[] Signed = { "AccountId", "Password", "SenderName", "ReceiverMSISDN", "SMSText" };

        protected override string UrlParameter => "VodafoneServiceUrl";

        protected override (int Status, string Body) Take(Call call)
        {
            var request = XElement.Parse(call.Body).Descendants().Where(e => !e.HasElements).ToDictionary(e => e.Name.LocalName, e => e.Value);
            string signed = string.Join("&", Signed.Where(n => !string.IsNullOrWhiteSpace(request[n])).Select(n => n + "=" + request[n]));

            string result = !Accepts(request, "AccountId", "Password", "VodafoneSMSAccountId", "VodafoneSMSPassword") ? "INVALID_ACCOUNT"
                : HmacSha256(signed, Parameter("VodafoneSecretKey")) != request["SecureHash"] ? "INVALID_SECURE_HASH" : "SUCCESS";
            if (result == "SUCCESS")
            {
                Keep(request["ReceiverMSISDN"], request["SMSText"], request["SenderName"]);
            }
            var answer = new XElement("SubmitSMSResponse", new XElement("ResultStatus", result), new XElement("SMSStatus", result == "SUCCESS" ? "SENT" : "NOT_SENT"));
            return (200, answer.ToString(SaveOptions.DisableFormatting));
        }
    }
}
