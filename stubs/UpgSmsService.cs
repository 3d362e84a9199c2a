// Stand-in for the UPG SMS SOAP service (UpgServiceUrl): takes the SOAP call Send(mesLan, msg, org, mesReec) and
// answers SendResult true when it sends the message, false when the sender (org) is not the account's sender name.
using System.Linq;
using System.Xml.Linq;

namespace Stubs
{
    public class UpgSmsService : SmsGatewayStandIn
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Service = "http://tempuri.org/";

        protected override string UrlParameter => "UpgServiceUrl";

        protected override (int Status, string Body) Take(Call call)
        {
            var send = XElement.Parse(call.Body).Descendants(Service + "Send").Single();
            string Field(string name) => (string)send.Element(Service + name);
            bool sent = Field("org") == Parameter("UpgSmsSenderName");
            if (sent)
            {
                Keep(Field("mesReec"), Field("msg"), Field("org"));
            }
            var answer = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap),
                new XElement(Soap + "Body", new XElement(Service + "SendResponse", new XElement(Service + "SendResult", sent ? "true" : "false"))));
            return (200, answer.ToString(SaveOptions.DisableFormatting));
        }
    }
}
