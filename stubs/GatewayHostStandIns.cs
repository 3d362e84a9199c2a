// Stand-ins for the HyperPay and PayBy payment gateways and for Meeza's web service (host rows of format HyperPay,
// PayBy and MeezaWebService): each answers the switch's card requests on its URL as the card host stand-in does, on its
// own copy of the data file's card accounts (a purchase voided by 020000, an authorisation by 220000 or captured by a
// 0220 completion, each found by the reference the gateway gave it).
namespace Stubs
{
    public class HyperPayStandIn : CardHostStandIn
    {
        protected override string MessageFormat => "HyperPay";
    }

    public class PayByStandIn : CardHostStandIn
    {
        protected override string MessageFormat => "PayBy";
    }

    public class MeezaWebServiceStandIn : CardHostStandIn
    {
        protected override string MessageFormat => "MeezaWebService";
    }
}
