/*
 * Drives ExecuteTransaction end to end. Each test signs a terminal request, posts it and runs the
 * queued background jobs. It then checks the action code, the stored Transaction row, the card
 * account kept by the local card host, merchant 3's shadow balance and the notifications received.
 * The constructor points host 200 and merchant 3 at listeners on free local ports and seeds a
 * shadow balance, and only then starts the API, so the API reads the edited data; Dispose stops
 * both listeners after each test. GatewayHostFollowUpTests reuses Request and Execute.
 */
using System;
using System.Linq;
using Common.DbPropertyLayer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>ExecuteTransaction at the Book Shop's POS (terminal 50000012, batch 1), against the card host stand-in.</summary>
    public class CardTransactionTests : IDisposable
    {
        const string Card = "4111111111111111", PoorCard = "5200000000000007";
        /// <summary>
        /// Static, so the count carries on across tests and classes. Padded to two digits, it ends
        /// DateTimeLocalTrxn, so no two requests share that value.
        /// </summary>
        static int clock;
        readonly Stubs.CardHostStandIn host = new Stubs.CardHostStandIn();
        readonly Stubs.MerchantNotifyReceiver notify = new Stubs.MerchantNotifyReceiver();

        public CardTransactionTests()
        {
            var data = Api.Data();
            NotificationTests.Quiet(data);
            string hostUrl = "http://127.0.0.1:" + Stubs.StandIn.FreePort() + "/cardhost";
            string notifyUrl = "http://127.0.0.1:" + Stubs.StandIn.FreePort() + "/notify/bookshop";
            // Both URLs are written into the data before host.UrlFrom reads it and before
            // Api.Start loads it; starting the API first would leave it using the data file's
            // addresses.
            data["Host"].First(h => (int)h["HostID"] == 200)["URL"] = hostUrl;
            data["Merchant"].First(m => (int)m["MerchantRefId"] == 3)["NotifyURL"] = notifyUrl;
            // Replaces all shadow balances with one row of 100000 for merchant 3, the base from
            // which ShadowBalance() sums start.
            data["ShadowBalance"] = JArray.FromObject(new[] { new ShadowBalance { Id = 200, MerchantRefId = 3, Balance = 100000, RunningDate = DateTime.Today } });
            host.UrlFrom(data);
            host.Start(hostUrl);
            notify.Start(notifyUrl);
            Api.Start(data);
        }

        public void Dispose()
        {
            host.Stop();
            notify.Stop();
        }

        /// <summary>A request of the terminal, signed as ValidateRequestSecureHash checks it.</summary>
        internal static JObject Request(string mti, string pc, string stan, long amount, string pan = Card, object extra = null)
        {
            // The defaults describe an approved purchase on terminal 50000012, batch 1. extra is
            // merged in before signing, so a field it overrides is still covered by the hash.
            var request = JObject.FromObject(new
            {
                MessageTypeID = mti, ProcessingCode = pc, PAN = pan, DateExpiration = "3012", cvv2 = "123", POSEntryMode = "012",
                AmountTrxn = amount.ToString(), CurrencyCodeTrxn = "818", SystemTraceNr = stan, BatchID = "1",
                DateTimeLocalTrxn = "2612101200" + (++clock).ToString("D2"), CardAcceptorTerminalID = "50000012", CardAcceptorIDcode = "1000003",
                HostID = 200, ChannelIP_Address = "127.0.0.1", ChannelPort = "8092"
            });
            if (extra != null) request.Merge(JObject.FromObject(extra));
            // Signed last, after every field is set; a field changed after this breaks the hash
            // unless Sign is called again, as WrongSecureHashIsRefused does with another key.
            request["SecureHash"] = Sign(request, "terminal-secret-key");
            return request;
        }

        static string Sign(JObject request, string key)
        {
            // The hash covers only these eight fields, joined as name=value with '&' in this fixed
            // order; fields such as PAN or HostID are not part of it.
            var fields = new[] { "AmountTrxn", "CardAcceptorIDcode", "CardAcceptorTerminalID", "DateTimeLocalTrxn", "MessageTypeID", "POSEntryMode", "ProcessingCode", "SystemTraceNr" };
            return PBL.Security.SecureHash.GenerateSecureHash(string.Join("&", fields.Select(f => f + "=" + (string)request[f])), key);
        }

        internal static JObject Execute(JObject request)
        {
            // The jobs run before the status is checked, so notifications and other queued work
            // are finished by the time the test reads the body and tables.
            var (status, body) = Api.Post("ExecuteTransaction", request);
            RunJobs();
            Assert.Equal(200, status);
            return body;
        }

        /// <summary>Runs the background jobs, and those they enqueue (the merchant notification after Notify).</summary>
        internal static void RunJobs()
        {
            // Stops only when the default queue's enqueued count reaches zero after a run.
            do Api.RunJobs(); while (Hangfire.JobStorage.Current.GetMonitoringApi().EnqueuedCount("default") > 0);
        }

        static Transaction Stored(long id) => Stubs.Store.Table<Transaction>().Single(t => t.ID == id);

        /// <summary>
        /// Sums every row of merchant 3, so a shadow move that is taken back shows as a net return
        /// to 100000.
        /// </summary>
        static decimal ShadowBalance() => Stubs.Store.Table<ShadowBalance>().Where(b => b.MerchantRefId == 3).Sum(b => b.Balance);

        [Fact]
        public void PurchaseIsApprovedStoredMaskedAndNotified()
        {
            var res = Execute(Request("0200", "000000", "101", 10000));

            Assert.Equal("00", (string)res["ActionCode"]);
            Assert.False(string.IsNullOrEmpty((string)res["ApprovalCode"]));
            var stored = Stored((long)res["SystemReference"]);
            // The first six and last four digits are kept and the middle six are replaced by X.
            Assert.Equal("411111XXXXXX1111", stored.CardNo);
            Assert.Equal(1, stored.TxnTypeId);
            // A purchase of 10000 takes the card from 500000 to 490000 and the shadow balance from
            // 100000 to 110000.
            Assert.Equal(490000, host.Accounts[Card].Balance);
            Assert.Equal(110000m, ShadowBalance());
            Assert.Contains(Stubs.Store.Table<AMSTransactions>(), a => a.TxnId == stored.ID);
            Assert.Contains(notify.Received, c => c.Body.Contains("411111XXXXXX1111"));
            Assert.DoesNotContain(Stubs.Store.Table<CommunicationLog>(), l => l.ExternalRequest != null && PBL.Security.RC5DataEncryption.DecryptData(l.ExternalRequest).Contains("\"cvv2\":\"123\""));   // the host's request is logged without the card's secrets
        }

        [Fact]
        public void PurchaseTheCardCannotCoverIsDeclinedAndTheShadowMoveTakenBack()
        {
            var res = Execute(Request("0200", "000000", "102", 10000, PoorCard));

            // The host declines with 51, the card keeps its 2000, and the shadow credit is taken
            // back, so the sum is 100000 again.
            Assert.Equal("51", (string)res["ActionCode"]);
            Assert.Equal(51, Stored((long)res["SystemReference"]).ResponseCode);
            Assert.Equal(2000, host.Accounts[PoorCard].Balance);
            Assert.Equal(100000m, ShadowBalance());
        }

        [Fact]
        public void RefundOfThePurchaseCreditsTheCard()
        {
            var sale = Execute(Request("0200", "000000", "201", 10000));
            // The refund uses processing code 200000 and names the sale by its RetrievalRefNr in
            // TransactionNo.
            var res = Execute(Request("0200", "200000", "202", 4000, extra: new { TransactionNo = (string)sale["RetrievalRefNr"] }));

            Assert.Equal("00", (string)res["ActionCode"]);
            // 490000 after the sale, plus the refund of 4000, gives 494000.
            Assert.Equal(494000, host.Accounts[Card].Balance);
            Assert.Equal(2, Stored((long)res["SystemReference"]).TxnTypeId);
            Assert.True(Stored((long)sale["SystemReference"]).IsRefunded);
            // Traced: 110000 after the sale, less 4000, less 20 (0.5% of 4000) gives 105980.
            Assert.Equal(105980m, ShadowBalance());   // less the refund and its 0.5% acquirer fee
        }

        [Fact]
        public void VoidReleasesThePreAuthorisation()
        {
            Execute(Request("0100", "000000", "301", 7000));
            Assert.Equal(7000, host.Accounts[Card].Held);
            // The void is a 0200 with processing code 020000 and amount 0, and finds the
            // pre-authorisation by its STAN in OrgTrxnStan, so the 7000 hold is released.
            var res = Execute(Request("0200", "020000", "302", 0, extra: new { OrgTrxnStan = "301" }));

            Assert.Equal("00", (string)res["ActionCode"]);
            Assert.Equal(0, host.Accounts[Card].Held);
            Assert.Equal(3, Stored((long)res["SystemReference"]).TxnTypeId);
        }

        [Fact]
        public void ReversalUndoesThePurchase()
        {
            var sale = Execute(Request("0200", "000000", "401", 10000));
            // The reversal is a 0400 with the sale's own STAN and amount; afterwards the card is
            // back at 500000 and the sale's ResponseCode is null.
            var res = Execute(Request("0400", "000000", "401", 10000));

            Assert.Equal("00", (string)res["ActionCode"]);
            Assert.Equal(500000, host.Accounts[Card].Balance);
            Assert.Null(Stored((long)sale["SystemReference"]).ResponseCode);
        }

        [Fact]
        public void PreAuthorisationIsHeldUntilItsCompletion()
        {
            var auth = Execute(Request("0100", "000000", "501", 8000));
            Assert.Equal("00", (string)auth["ActionCode"]);
            Assert.Equal(8000, host.Accounts[Card].Held);
            // A 0100 only holds funds; the balance is unchanged until the 0220 with the same STAN
            // turns the 8000 hold into a debit, from 500000 to 492000.
            Assert.Equal(500000, host.Accounts[Card].Balance);

            var res = Execute(Request("0220", "000000", "501", 8000));
            Assert.Equal("00", (string)res["ActionCode"]);
            Assert.Equal(0, host.Accounts[Card].Held);
            Assert.Equal(492000, host.Accounts[Card].Balance);
            Assert.Equal(21, Stored((long)res["SystemReference"]).TxnTypeId);
        }

        [Fact]
        public void SettlementAgreesOnTheTotalsAndClosesTheBatch()
        {
            Execute(Request("0200", "000000", "601", 10000));
            Execute(Request("0100", "000000", "602", 3000));
            // Settlement is a 0500 with processing code 920000 and amount 0; it returns the next
            // batch id, "2", and sets batch 1's status to 0.
            var res = Execute(Request("0500", "920000", "603", 0));

            Assert.Equal("00", (string)res["ActionCode"]);
            Assert.Equal("2", (string)res["BatchID"]);
            Assert.Equal(0, Stubs.Store.Table<TerminalMerchantBatch>().Single(b => b.BatchId == 1).Status);
            var settlement = Stubs.Store.Table<Settlement>().Single();
            // Only the 10000 purchase is counted; the 3000 pre-authorisation does not enter the
            // sale totals.
            Assert.Equal(1, settlement.SalesCount);
            Assert.Equal(10000, settlement.SaleTotals);
        }

        [Fact]
        public void WrongSecureHashIsRefused()
        {
            var request = Request("0200", "000000", "701", 10000);
            // The body is otherwise valid; only the hash is made with a different key.
            request["SecureHash"] = Sign(request, "not-the-terminal-key");
            var res = Execute(request);

            // A refused hash returns no action code, and no request reaches the card host.
            Assert.Null((string)res["ActionCode"]);
            Assert.Contains(Common.Constants.Resources.ErrorMessages.EXPIRED_CARD, (string)res["MWMessage"]);
            Assert.Empty(host.Received);
        }

        [Fact]
        public void MissingFieldIsRefused()
        {
            var request = Request("0200", "000000", "801", 10000);
            // The field is removed after signing; the refusal names it in the exception log as a
            // missing required field.
            request.Remove("CardAcceptorIDcode");
            var res = Execute(request);

            Assert.Contains(Common.Constants.Resources.ErrorMessages.GENERAL_EXCEPTION, (string)res["MWMessage"]);
            Assert.Contains(Stubs.Store.Table<ExceptionLog>(), e => e.Message == "Required fields are missing: CardAcceptorIDcode");
            Assert.Empty(host.Received);
        }
    }
}
