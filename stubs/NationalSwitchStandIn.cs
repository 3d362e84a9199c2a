// Stand-ins for the domestic card switches: the national payment switch (NPS, configuration parameter NPSServiceUrl)
// and the national payment gateway (NPG, NPGServiceUrl). Each takes the switch's card message (IsoMessageReq as JSON,
// posted to its URL plus "/IsoMessageReq") and answers it as the card host stand-in does, on its own copy of the data
// file's card accounts: a refund (processing code 200000, in 0200 or NPG's 1200) credits the card.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public abstract class NationalSwitchStandIn : CardHostStandIn
    {
        protected abstract string UrlParameter { get; }

        public override string UrlFrom(JObject data)
        {
            base.UrlFrom(data);
            return Parameter(data, UrlParameter);
        }

        protected override JObject RequestOf(JObject body)
        {
            return body;
        }
    }

    public class NpsStandIn : NationalSwitchStandIn
    {
        protected override string UrlParameter => "NPSServiceUrl";
    }

    public class NpgStandIn : NationalSwitchStandIn
    {
        protected override string UrlParameter => "NPGServiceUrl";
    }
}
