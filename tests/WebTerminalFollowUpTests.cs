/*
 * Runs card follow-up operations (void, capture, refund and e-mailed receipt) on transactions made
 * at one web terminal. Each test instance gets its own copy of the data file, with the card host,
 * SMTP, NPS and NPG URLs pointed at local services that the constructor starts and Dispose stops.
 * Sales and authorisations are made through Execute and Request from CardTransactionTests. Results
 * are checked against the services' accounts, operations and mails and against the store. Amounts
 * are in minor units, so 12345 is printed as 123.45.
 */
using System;
using System.Linq;
using Common.Constants;
using Common.DbPropertyLayer;
using Newtonsoft.Json.Linq;
using Xunit;
using static Backend.Tests.CardTransactionTests;

namespace Backend.Tests
{
    /// <summary>Void, capture, refunds and the receipt of card transactions at the Book Shop's web terminal (50000500),
    /// against the card host stand-in.</summary>
    public class WebTerminalFollowUpTests : IDisposable
    {
        const string Card = "4111111111111111";
        static readonly object Web = new { CardAcceptorTerminalID = "50000500" };
        /// <summary>
        /// xUnit builds the class afresh for each test, so each test gets its own data copy and
        /// services.
        /// </summary>
        readonly JObject data = Api.Data();
        readonly Stubs.CardHostStandIn host = new Stubs.CardHostStandIn();
        readonly Stubs.SmtpStandIn smtp = new Stubs.SmtpStandIn();
        readonly Stubs.NpsStandIn nps = new Stubs.NpsStandIn();
        readonly Stubs.NpgStandIn npg = new Stubs.NpgStandIn();

        public WebTerminalFollowUpTests()
        {
            string hostUrl = "http://127.0.0.1:" + Stubs.StandIn.FreePort() + "/cardhost";
            // Host 200's URL is set to the card host service's address before the service starts.
            data["Host"].First(h => (int)h["HostID"] == 200)["URL"] = hostUrl;
            NotificationTests.Quiet(data);
            // MerchantRefId 3 gets a shadow balance of 100000, dated today.
            data["ShadowBalance"] = JArray.FromObject(new[] { new ShadowBalance { Id = 500, MerchantRefId = 3, Balance = 100000, RunningDate = DateTime.Today } });
            // Parameter 322 takes only a free port number, not a URL.
            data["ConfigurationParameter"].First(p => (int)p["Id"] == 322)["ParamValue"] = Stubs.StandIn.FreePort().ToString();
            data["ConfigurationParameter"].First(p => (int)p["Id"] == 503)["ParamValue"] = "http://127.0.0.1:" + Stubs.StandIn.FreePort() + "/nps";
            data["ConfigurationParameter"].First(p => (int)p["Id"] == 504)["ParamValue"] = "http://127.0.0.1:" + Stubs.StandIn.FreePort() + "/npg";
            host.UrlFrom(data);
            host.Start(hostUrl);
            // Each of these services reads its own URL back from the data written above.
            foreach (var standIn in new Stubs.StandIn[] { smtp, nps, npg })
            {
                standIn.Start(standIn.UrlFrom(data));
            }
            // The API starts last, after every URL is in the data.
            Api.Start(data);
        }

        public void Dispose()
        {
            host.Stop();
            smtp.Stop();
            nps.Stop();
            npg.Stop();
        }

        static long Id(JObject response) => (long)response["SystemReference"];

        static Transaction Stored(long id) => Stubs.Store.Table<Transaction>().Single(t => t.ID == id);

        /// <summary>
        /// TransactionId and MasterTransactionId both name the sale itself.
        /// </summary>
        static (int Status, JObject Body) Refund(long saleId, long amount) =>
            Api.Post("CubeRefundTransaction", new { TransactionId = saleId, MasterTransactionId = saleId, MerchantId = 1000003, TransactionAmount = amount });

        [Fact]
        public void VoidReleasesTheAuthorisation()
        {
            // An authorisation of 7000 on the web terminal holds 7000 on the card until the void.
            var auth = Execute(Request("0100", "003000", "501", 7000, extra: Web));
            Assert.Equal(7000, host.Accounts[Card].Held);
            var (_, res) = Api.Post("VoidAuthTransactionBase", new { TransactionId = Id(auth) });

            Assert.Equal(1, (int)res["Success"]);
            Assert.Equal(0, host.Accounts[Card].Held);
            // The void is stored as its own transaction of type 23, for the full 7000 with
            // response code 0.
            Assert.Contains(Stubs.Store.Table<Transaction>(), t => t.TxnTypeId == 23 && t.ResponseCode == 0 && t.Amount == 7000);
        }

        [Fact]
        public void CaptureTakesTheAuthorisedAmountOnceAndNoMore()
        {
            var auth = Execute(Request("0100", "003000", "502", 5000, extra: Web));
            // Of a 5000 authorisation, 5001 is refused and 4000 is captured. A further 1000 is
            // then refused as already captured, so a capture may be partial but happens only once.
            var (_, over) = Api.Post("CaptureTransactionBase", new { TransactionId = Id(auth), Amount = 5001, PAN = Card, ExpiryDate = "3012" });
            var (_, res) = Api.Post("CaptureTransactionBase", new { TransactionId = Id(auth), Amount = 4000, PAN = Card, ExpiryDate = "3012" });
            var (_, again) = Api.Post("CaptureTransactionBase", new { TransactionId = Id(auth), Amount = 1000, PAN = Card, ExpiryDate = "3012" });

            Assert.Equal(MwServerConstants.InvalidTransactionCaptureAmount, (string)over["Errors"][0]);
            Assert.Equal(1, (int)res["Success"]);
            // Capturing 4000 of the 5000 hold charges 4000 and releases the rest, so Held drops to
            // 0. The capture is stored as its own transaction of type 24.
            Assert.Equal(496000, host.Accounts[Card].Balance);
            Assert.Equal(0, host.Accounts[Card].Held);
            Assert.True(Stored(Id(auth)).IsCaptured);
            Assert.Equal(24, Stored((long)res["SystemReference"]).TxnTypeId);
            Assert.Equal(MwServerConstants.TransactionAlreadyCaptured, (string)again["Errors"][0]);
        }

        [Fact]
        public void RefundCreditsTheCardUpToThePurchase()
        {
            var sale = Execute(Request("0200", "000000", "503", 10000, extra: Web));
            // The first 6000 of the 10000 sale is credited. A second 6000 would bring refunds to
            // 12000, above the sale, so it is refused with status 500 and the card host sees one
            // refund only.
            var (_, first) = Refund(Id(sale), 6000);
            var (status, second) = Refund(Id(sale), 6000);

            Assert.Equal("00", (string)first["ActionCode"]);
            // The 10000 sale less the 6000 credit leaves the card 4000 down, the same 496000 as
            // after the 4000 capture.
            Assert.Equal(496000, host.Accounts[Card].Balance);
            Assert.True(Stored(Id(sale)).IsRefunded);
            Assert.Equal(500, status);
            Assert.Equal(MwServerConstants.InvalidTransactionMultiRefundAmount, (string)second["error"]);
            Assert.Single(host.Operations, o => o.Kind == "Refund");
        }

        [Fact]
        public void RefundsThroughNPSAndNPGAreCreditedByTheSwitches()
        {
            var (_, viaNps) = Api.Post("RefundSaleNPS", CardFollowUpTests.Refund(40m));   // of the data file's sale 1, which NPS has settled
            var (_, viaNpg) = Api.Post("RefundSaleNPG", CardFollowUpTests.Refund(30m));

            Assert.Equal(1, (int)viaNps["Success"]);
            // 40 is credited as 4000, taking the NPS balance to 504000, and 30 as 3000 at NPG,
            // taking it to 503000. Both refunds are stored against sale 1 in that order.
            Assert.Equal(504000, nps.Accounts[Card].Balance);
            Assert.Equal(1, (int)viaNpg["Success"]);
            Assert.Equal(503000, npg.Accounts[Card].Balance);
            Assert.Equal(new[] { 4000m, 3000m }, Stubs.Store.Table<Transaction>().Where(t => t.OriginalTxnId == 1).Select(t => t.Amount.Value));
        }

        [Fact]
        public void NPSRefundTheSwitchDeclinesLeavesTheSaleUnrefunded()
        {
            var refund = JObject.FromObject(CardFollowUpTests.Refund(40m));
            refund["PAN"] = "4012888888881881";   // a card NPS doesn't hold
            var (_, res) = Api.Post("RefundSaleNPS", refund);

            Assert.Equal(0, (int)res["Success"]);
            // The declined refund leaves sale 1 not flagged as refunded.
            Assert.False(Stubs.Store.Table<Transaction>().Single(t => t.ID == 1).IsRefunded);
        }

        [Fact]
        public void ReceiptGoesByEmailWithTheAmountAndTheMaskedCard()
        {
            var sale = Execute(Request("0200", "000000", "504", 12345, extra: Web));
            var (_, res) = Api.Post("SendReceipt", new { EmailTo = "reader@example.com", TransactionId = Id(sale).ToString(), MerchantId = "1000003" });
            // RunJobs sends the queued mail before the SMTP service's messages are read.
            Api.RunJobs();
            // An address without @ is refused with status 500 and InvalidEmailTo.
            var (status, wrong) = Api.Post("SendReceipt", new { EmailTo = "reader.example.com", TransactionId = Id(sale).ToString() });

            var mail = smtp.Messages.Single();
            Assert.Equal("reader@example.com", mail.To.Single());
            Assert.Contains("123.45", mail.Raw);
            // The card appears with its first six and last four digits and X in between.
            Assert.Contains("411111XXXXXX1111", mail.Raw);
            Assert.Equal(500, status);
            Assert.Equal(MwServerConstants.InvalidEmailTo, (string)wrong["error"]);
            Api.Post("SendReceipt", new { EmailTo = "reader@bank.example", TransactionId = Id(sale).ToString(), MerchantId = "1000003" });   // a longer top-level domain
            Api.RunJobs();
            Assert.Contains(smtp.Messages, m => m.To.Single() == "reader@bank.example");
        }
    }
}
