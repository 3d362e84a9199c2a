using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static Backend.Tests.CardTransactionTests;

namespace Backend.Tests
{
    /// <summary>The card follow-ups on hosts other than the ISO card host: a reversal through CyberSource.</summary>
    public class CardFollowUp3Tests : IDisposable
    {
        const string Card = "4111111111111111";
        readonly JObject data = Api.Data();
        readonly Stubs.CyberSourceStandIn cyberSource = new Stubs.CyberSourceStandIn();

        public CardFollowUp3Tests()
        {
            string url = "http://127.0.0.1:" + Stubs.StandIn.FreePort() + "/cybersource";
            data["Host"].First(h => (int)h["HostID"] == 800)["URL"] = url;
            data["Merchant"].First(m => (int)m["MerchantRefId"] == 3)["NotifyURL"] = null;
            NotificationTests.Quiet(data);
            cyberSource.Start(cyberSource.UrlFrom(data));
            Api.Start(data);
            System.Net.WebRequest.Create(url);
            System.Net.ServicePointManager.FindServicePoint(new Uri(url));
        }

        public void Dispose()
        {
            cyberSource.Stop();
        }

        [Fact]
        public void ReversalGivesBackTheCyberSourceSale()
        {
            var sale = Execute(Request("0200", "000000", "801", 10000, extra: new { CardAcceptorTerminalID = "50000500", HostID = 800, IsWebRequest = true, FingerPrintReference = "order-801" }));
            Assert.Equal("00", (string)sale["ActionCode"]);
            Assert.Equal(490000, cyberSource.Accounts[Card].Balance);

            var (_, res) = Api.Post("ReversalTransaction", new JObject
            {
                ["HostId"] = 800,
                ["IsWebRequest"] = true,
                ["CurrentMerchant"] = data["Merchant"].First(m => (int)m["MerchantRefId"] == 3),
                ["CurrentTerminal"] = data["Terminal"].First(t => (int)t["NodeId"] == 500),
                ["Message"] = new JObject { ["$type"] = "Common.Message.IntegrationMessages.CyberSource.ProcessPaymentReq, Backend", ["clientReferenceInformation"] = new JObject { ["code"] = "order-801" } }
            });

            Assert.True((bool)res["Success"]);
            Assert.Equal(500000, cyberSource.Accounts[Card].Balance);
            Assert.Single(cyberSource.Operations, o => o.Kind == "Reversal" && o.Amount == 10000);
        }
    }
}
