/*
 * Reaches hosts other than host 200 through the Request and Execute helpers of
 * CardTransactionTests, imported statically. The constructor gives host 800 a URL and each host
 * above 800 a free port with a /gateway URL. It also clears merchant 3's notify URL and points
 * configuration parameter 800 at the tokenization listener. It then starts every listener from the
 * edited data and starts the API last. The follow-ups go through ReversalTransaction,
 * VoidAuthTransactionBase and CaptureTransactionBase instead of ExecuteTransaction.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static Backend.Tests.CardTransactionTests;

namespace Backend.Tests
{
    /// <summary>The card follow-ups on hosts other than the ISO card host: a reversal through CyberSource, voids at the
    /// HyperPay and PayBy hosts, a capture at Meeza's web service with the card of the tokenization service.</summary>
    public class GatewayHostFollowUpTests : IDisposable
    {
        const string Card = "4111111111111111";
        /// <summary>
        /// One copy of the data per test instance; the constructor edits it, and the tests read it
        /// again for merchant, terminal and host rows.
        /// </summary>
        readonly JObject data = Api.Data();
        readonly Stubs.CyberSourceStandIn cyberSource = new Stubs.CyberSourceStandIn();
        readonly Stubs.HyperPayStandIn hyperPay = new Stubs.HyperPayStandIn();
        readonly Stubs.PayByStandIn payBy = new Stubs.PayByStandIn();
        readonly Stubs.MeezaWebServiceStandIn meeza = new Stubs.MeezaWebServiceStandIn();
        readonly Stubs.TokenizationStandIn tokenization = new Stubs.TokenizationStandIn();

        public GatewayHostFollowUpTests()
        {
            string url = "http://127.0.0.1:" + Stubs.StandIn.FreePort() + "/cybersource";
            data["Host"].First(h => (int)h["HostID"] == 800)["URL"] = url;
            foreach (var host in data["Host"].Where(h => (int)h["HostID"] > 800))
            {
                // Port1 is kept on the host row because AtHost sends it back as the request's
                // ChannelPort.
                host["Port1"] = Stubs.StandIn.FreePort();
                host["URL"] = "http://127.0.0.1:" + host["Port1"] + "/gateway";
            }
            data["Merchant"].First(m => (int)m["MerchantRefId"] == 3)["NotifyURL"] = null;
            NotificationTests.Quiet(data);
            data["ConfigurationParameter"].First(p => (int)p["Id"] == 800)["ParamValue"] = "http://127.0.0.1:" + Stubs.StandIn.FreePort() + "/tokenization";
            cyberSource.Start(cyberSource.UrlFrom(data));
            meeza.Start(meeza.UrlFrom(data));
            tokenization.Start(tokenization.UrlFrom(data));
            hyperPay.Start(hyperPay.UrlFrom(data));
            payBy.Start(payBy.UrlFrom(data));
            Api.Start(data);
        }

        public void Dispose()
        {
            cyberSource.Stop();
            hyperPay.Stop();
            payBy.Stop();
            meeza.Stop();
            tokenization.Stop();
        }

        [Fact]
        public void ReversalGivesBackTheCyberSourceSale()
        {
            // A web sale at host 800 from terminal 50000500; FingerPrintReference carries the same
            // order reference that the reversal later gives as clientReferenceInformation.code.
            var sale = Execute(Request("0200", "000000", "801", 10000, extra: new { CardAcceptorTerminalID = "50000500", HostID = 800, IsWebRequest = true, FingerPrintReference = "order-801" }));
            Assert.Equal("00", (string)sale["ActionCode"]);
            Assert.Equal(490000, cyberSource.Accounts[Card].Balance);

            // The body carries whole merchant and terminal rows from the data, and a message whose
            // $type entry names its class and assembly.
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
            // The whole 10000 is given back: the account is at 500000 again, and exactly one
            // Reversal operation of that amount was seen.
            Assert.Single(cyberSource.Operations, o => o.Kind == "Reversal" && o.Amount == 10000);
        }

        /// <summary>A request of the web terminal on the channel (address and port) of the host.</summary>
        JObject AtHost(int id, string mti, string pc, string stan, long amount)
        {
            var host = data["Host"].First(h => (int)h["HostID"] == id);
            // The channel port is the chosen host's Port1; these fields are merged before Request
            // signs, so the changed terminal id is covered by the hash.
            return Request(mti, pc, stan, amount, extra: new { CardAcceptorTerminalID = "50000500", HostID = id, ChannelPort = (string)host["Port1"] });
        }

        [Fact]
        public void VoidsAtHyperPayAndPayByGiveBackThePurchaseAndTheAuthorisation()
        {
            // A 6000 purchase at host 801 and a 7000 authorisation with processing code 003000 at
            // host 802.
            var sale = Execute(AtHost(801, "0200", "000000", "811", 6000));
            var auth = Execute(AtHost(802, "0100", "003000", "812", 7000));
            Assert.Equal(494000, hyperPay.Accounts[Card].Balance);
            Assert.Equal(7000, payBy.Accounts[Card].Held);

            // Only the transaction id is sent; each void still reaches the host of its own
            // transaction, as the two listeners' balances show.
            var (_, viaHyperPay) = Api.Post("VoidAuthTransactionBase", new { TransactionId = (long)sale["SystemReference"] });
            var (_, viaPayBy) = Api.Post("VoidAuthTransactionBase", new { TransactionId = (long)auth["SystemReference"] });

            Assert.Equal(1, (int)viaHyperPay["Success"]);
            Assert.Equal(1, (int)viaPayBy["Success"]);
            Assert.Equal(500000, hyperPay.Accounts[Card].Balance);
            Assert.Equal(0, payBy.Accounts[Card].Held);
            Assert.Equal("020000", (string)JObject.Parse(hyperPay.Received.Last().Body)["Request"]["ProcessingCode"]);
            Assert.Equal("220000", (string)JObject.Parse(payBy.Received.Last().Body)["Request"]["ProcessingCode"]);
        }

        [Fact]
        public void CaptureAtMeezaTakesTheCardOfTheAuthorisationsToken()
        {
            Assert.Equal(5000, meeza.Accounts[Card].Held);   // the data file's authorisation 800, whose card the tokenization service holds
            // Captures 4500 of the 5000 hold: the balance falls from 500000 to 495500, and the
            // whole hold is cleared, not left at 500.
            var (_, res) = Api.Post("CaptureTransactionBase", new { TransactionId = 800, Amount = 4500 });

            Assert.Equal(1, (int)res["Success"]);
            Assert.Equal(495500, meeza.Accounts[Card].Balance);
            Assert.Equal(0, meeza.Accounts[Card].Held);
            // The capture sent exactly one token lookup and exactly one 0220 message to the Meeza
            // host.
            Assert.Equal("T8000000000004111", (string)JObject.Parse(tokenization.Received.Single().Body)["Tokens"][0]);
            Assert.Equal("0220", (string)JObject.Parse(meeza.Received.Single().Body)["Request"]["MessageTypeID"]);
            Assert.True(Stubs.Store.Table<Common.DbPropertyLayer.Transaction>().Single(t => t.ID == 800).IsCaptured);
        }
    }
}
