using System;
using System.Collections.Concurrent;
using System.Linq;
using Common.DbPropertyLayer;
using Framework.Core;
using Newtonsoft.Json.Linq;
using Stubs;
using Xunit;

namespace Backend.Tests
{
    public class MoMoPayTests : IDisposable
    {
        readonly MoMoApiStandIn momo = new MoMoApiStandIn { CompleteAfter = TimeSpan.Zero };
        readonly MerchantNotifyReceiver notify = new MerchantNotifyReceiver();
        readonly PayInterfaceStandIn payInterface = new PayInterfaceStandIn();

        /// <summary>The data file with the MoMo hosts, the merchants' notify URLs and the payment interface on stand-ins of this test.</summary>
        public MoMoPayTests()
        {
            Start(momo, notify, payInterface);
        }

        /// <summary>Starts the service on the data file with the MoMo hosts, the merchants' notify URLs and the payment interface
        /// on the given stand-ins.</summary>
        internal static void Start(MoMoApiStandIn momo, MerchantNotifyReceiver notify, PayInterfaceStandIn payInterface)
        {
            var data = Api.Data();
            // The wallet API and the notify endpoint each get an address on a port from
            // StandIn.FreePort.
            string momoUrl = "http://127.0.0.1:" + StandIn.FreePort() + "/", notifyUrl = "http://127.0.0.1:" + StandIn.FreePort() + "/notify";
            // Only hosts whose URL equals the data file's fixed local address are moved to
            // momoUrl. Their CallBackURL is also cleared; other hosts are left alone.
            foreach (var host in data["Host"].Where(h => h["URL"]?.ToString() == "http://127.0.0.1:8091/"))
            {
                host["URL"] = momoUrl;
                host["CallBackURL"] = null;
            }
            // Every merchant that has a NotifyURL is pointed at the one receiver, so
            // notify.Received collects all notify calls.
            foreach (var merchant in data["Merchant"].Where(m => m["NotifyURL"] != null))
            {
                merchant["NotifyURL"] = notifyUrl;
            }
            momo.UrlFrom(data);
            momo.Start(momoUrl);
            notify.Start(notifyUrl);
            payInterface.Start((string)(data["ConfigurationParameter"].First(p => (int)p["Id"] == 690)["ParamValue"] = "http://127.0.0.1:" + StandIn.FreePort() + "/"));
            // Api.Start runs after every change to data, so the service loads the rewritten hosts,
            // notify URLs and parameter.
            Api.Start(data);
            // PendingRequests is static. Replacing it after Start drops entries from earlier
            // tests, which the Single lookups below need.
            MoMoPayCallBackManager.PendingRequests = new ConcurrentDictionary<Guid, PendingRequest>();
        }

        public void Dispose()
        {
            momo.Stop();
            notify.Stop();
            payInterface.Stop();
        }

        /// <summary>A request to pay from the cafe's till, then the listener's job for it once the MoMo API completed it.</summary>
        string RequestToPay(string payer, int amount)
        {
            // The till, merchant 2 and wallet account 101 are fixed; the answer's MoMoPayR2PRef is
            // the Guid that the rest of the flow is keyed on.
            var (_, res) = Api.Post("R2PService", new { IsMoMoPay = true, MomoPayAccountId = 101, AmountTrxn = amount, Currency = 818, MerchantRefId = 2, TerminalNodeId = 11, TerminalId = "50000011", MobileNumber = payer, CurrentUserBankId = 1, MerchantReference = "order-1" });
            string reference = (string)res["MoMoPayR2PRef"];
            System.Threading.SpinWait.SpinUntil(() => momo.Status(reference) != "PENDING", 5000);
            // The pending entry holds the host, number, reference and API credentials, and the
            // post replays them as the listener's check.
            var pending = MoMoPayCallBackManager.PendingRequests[Guid.Parse(reference)];
            Api.Post("MoMoPayCheckRequestToPay", new { Id = reference, pending.HostId, pending.MobileNumber, pending.MerchantReference, pending.MomoPayApiUser, pending.MomoPayApiPassword });
            return reference;
        }

        /// <summary>
        /// Single throws if the stored row for that Guid is missing or duplicated.
        /// </summary>
        static MomoPayCallBackRequest CallBackRequest(string reference) =>
            Stubs.Store.Table<MomoPayCallBackRequest>().Single(r => r.IdGuid == Guid.Parse(reference));

        [Fact]
        public void RequestToPayAPayerWhoCanPayStoresTheSaleAndNotifiesTheMerchant()
        {
            int transactions = Stubs.Store.Table<Transaction>().Count;
            string reference = RequestToPay("201011111111", 2500);

            Assert.Equal((int)Common.Constants.Constants.MOMOPayCallBackStatus.TerminatedAndSuccessful, CallBackRequest(reference).CallBackStatus);
            var sale = Stubs.Store.Table<Transaction>().Single(t => t.ID == CallBackRequest(reference).TransactionId);
            Assert.Equal(2500m, sale.Amount);
            Assert.Equal("201011111111", sale.Mobile);
            Assert.Equal(transactions + 1, Stubs.Store.Table<Transaction>().Count);
            // The payer starts at 500, the level the refund tests return to: 500 − 25 = 475, and
            // the merchant's wallet goes from 0 to 25.
            Assert.Equal(475m, momo.Balance("201011111111"));
            Assert.Equal(25m, momo.Balance("201000000002"));
            Assert.Equal(2500m, Stubs.Store.Table<ShadowBalance>().Single(b => b.MerchantRefId == 2).Balance);
            // The notify body must carry the new sale's id as SystemReference and the payer's
            // number as PayerAccount.
            Assert.Contains(notify.Received, c => (string)JObject.Parse(c.Body)["SystemReference"] == sale.ID.ToString() && (string)JObject.Parse(c.Body)["PayerAccount"] == "201011111111");
            Api.RunJobs();
            Assert.Equal(reference, payInterface.Checks.Single(c => c.Action == "CheckStatus").OrderKey);   // the payment page is told to check the request
        }

        [Fact]
        public void RequestToPayStatusIsPaidForTheTillsApiTokenOnly()
        {
            var identity = new IdentityStandIn();
            identity.UrlFrom(Api.Data());
            identity.Start("http://127.0.0.1:" + StandIn.FreePort() + "/");
            Stubs.Store.Table<ConfigurationParameter>().Single(p => p.ParamName == "IdentityServiceUrl").ParamValue = identity.Url;
            try
            {
                string reference = RequestToPay("201011111111", 2500);
                // Built afresh on each call, with a 20-digit yyyyMMddHHmmssffffff timestamp.
                object Status() => new { MerchantId = "1000002", TerminalId = "50000011", DateTimeLocalTrxn = DateTime.Now.ToString("yyyyMMddHHmmssffffff"), MoMoPayR2PRef = reference };

                // Api.Authorization stays set for later posts until it is reset; the finally block
                // clears it so that other tests post without it.
                Api.Authorization = "Bearer cafe-till-api-token";
                var (status, res) = Api.Post("CheckTxnStatusService", Status());
                Assert.Equal(200, status);
                Assert.True((bool)res["IsPaid"] && (bool)res["IsMoMoPayPaid"], (string)res["Message"]);
                // CubeTxnId must be the sale the stored callback request points to.
                Assert.Equal(CallBackRequest(reference).TransactionId, (long)res["CubeTxnId"]);

                Api.Authorization = "Bearer not-the-tills-token";
                Assert.Equal(401, Api.Post("CheckTxnStatusService", Status()).Status);
            }
            finally
            {
                Api.Authorization = null;
                identity.Stop();
            }
        }

        [Fact]
        public void RequestToPayAPayerWhoCannotPayFailsWithoutATransaction()
        {
            int transactions = Stubs.Store.Table<Transaction>().Count;
            // This payer holds 5, short of the 25 asked, so the wallet fails the request and no
            // sale, balance move or notify call follows.
            string reference = RequestToPay("201022222222", 2500);

            Assert.Equal("FAILED", momo.Status(reference));
            Assert.Equal((int)Common.Constants.Constants.MOMOPayCallBackStatus.TerminatedAndFailed, CallBackRequest(reference).CallBackStatus);
            Assert.Equal(transactions, Stubs.Store.Table<Transaction>().Count);
            Assert.Equal(5m, momo.Balance("201022222222"));
            Assert.Empty(notify.Received);
        }

        [Fact]
        public void RefundOfASaleMovesTheMoneyBackAndIsRecorded()
        {
            string sale = RequestToPay("201011111111", 2500);
            long saleId = CallBackRequest(sale).TransactionId.Value;
            // Runs the sale's queued jobs before the refund starts.
            Api.RunJobs();

            // Authorizing returns a ReferenceId whose pending entry carries the AuthReqId and
            // other values that the next post sends back.
            var (status, res) = Api.Post("MoMoPayAuthorizeMerchantForRefund", new { Merchant = new { MerchantRefId = 2, MerchantId = 1000002, BankId = 1, IsMoMoPay = true, MomoPayAccountId = 101 }, Terminal = new { NodeId = 11, TerminalId = 50000011 }, TransactionId = saleId, MasterTransactionId = saleId, TransactionAmount = 2500, BankId = 1 });
            Assert.Equal(200, status);
            var authorization = MoMoPayCallBackManager.PendingRequests[Guid.Parse((string)res["ReferenceId"])];
            Api.Post("MomoPayGetTokenAndRefundService", new { Id = (string)res["ReferenceId"], authorization.AuthReqId, authorization.HostId, authorization.MerchantRefId, authorization.MobileNumber, authorization.TransactionAmount, authorization.TransactionId, authorization.TerminalNodeId, authorization.MasterTransactionId });

            var refund = MoMoPayCallBackManager.PendingRequests.Single(p => p.Value.CallBackType == (int)Common.Framework.MomoPayCallBackType.CheckRefund);
            System.Threading.SpinWait.SpinUntil(() => momo.Status(refund.Key.ToString()) != "PENDING", 5000);
            Api.Post("MomoPayCheckRefundStatusService", new { ReferenceId = refund.Key, refund.Value.HostId, refund.Value.MerchantRefId, refund.Value.TerminalNodeId, refund.Value.TransactionId, refund.Value.TransactionAmount, refund.Value.MasterTransactionId });

            // Both wallets are back at 500 and 0, so the 25 the sale moved came back in full.
            Assert.Equal(500m, momo.Balance("201011111111"));
            Assert.Equal(0m, momo.Balance("201000000002"));
            var details = Stubs.Store.Table<MomoPayRefundTxnDetails>();
            Assert.Contains(details, d => d.TransactionId == saleId && d.Stage == 3 && d.Status == 1);
            Assert.Equal((int)Common.Constants.MOMOPayConstants.MOMOPayCallBackStatus.Succeed, CallBackRequest(refund.Key.ToString()).CallBackStatus);   // done: a restart doesn't book it again
            // Once finished, the refund's entry is gone from PendingRequests.
            Assert.False(MoMoPayCallBackManager.PendingRequests.ContainsKey(refund.Key));
        }

        [Theory]
        [InlineData("GetMoMoPayMerchantInfo", "6d1f0a52-3c1e-4b7a-9a55-101000000001", 2)]
        [InlineData("MoMoPayAuthorizeForResetPassword", "6d1f0a52-3c1e-4b7a-9a55-102000000002", 4)]
        public void MerchantInfoIsReadWithTheHoldersConsent(string operation, string id, int answeredStatus)
        {
            // Gets a bearer token with Basic credentials, then an auth_req_id from bc-authorize
            // for the merchant's wallet; the operation below is posted with both ids.
            string token = (string)JObject.Parse(Post(momo.Url + "collection/token/", "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("switch-api-user:switch-api-key")), ""))["access_token"];
            string authReqId = (string)JObject.Parse(Post(momo.Url + "collection/v1_0/bc-authorize", "Bearer " + token, "login_hint=ID:201000000002/MSISDN"))["auth_req_id"];

            var (status, _) = Api.Post(operation, new { Id = id, auth_req_id = authReqId, MobileNumber = "201000000002", HostId = 102, CallBackURL = "http://elsewhere.example/" });

            Assert.Equal(200, status);   // not sent on to an address that the stored request doesn't hold
            var request = CallBackRequest(id);
            // The two operations leave different statuses on the stored request, given per case by
            // InlineData.
            Assert.Equal(answeredStatus, request.CallBackStatus);
            // ResponseStr keeps the wallet's answer as raw JSON, and its name must be the seeded
            // merchant's.
            Assert.Equal("Corner Cafe", (string)JObject.Parse(request.ResponseStr)["name"]);
        }

        /// <summary>
        /// Sends a form-encoded POST with the given Authorization header. WebClient throws a
        /// WebException on an error status.
        /// </summary>
        static string Post(string url, string authorization, string body)
        {
            using (var client = new System.Net.WebClient())
            {
                client.Headers[System.Net.HttpRequestHeader.Authorization] = authorization;
                client.Headers[System.Net.HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                return client.UploadString(url, body);
            }
        }

        /// <summary>The merchant is asked to pay a refund back: a request to pay from its wallet made with the API user's token.</summary>
        internal static Guid PayBack(MoMoApiStandIn momo, string apiUser, string merchantWallet, string amount)
        {
            // apiUser is the "user:key" pair, base64-encoded into the Basic header that gets the
            // token.
            string token = (string)JObject.Parse(Post(momo.Url + "collection/token/", "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(apiUser)), ""))["access_token"];
            // One new Guid serves as both X-Reference-Id and externalId, and is returned so that
            // the caller can follow that request.
            var refund = Guid.NewGuid();
            using (var client = new System.Net.WebClient())
            {
                client.Headers["Authorization"] = "Bearer " + token;
                client.Headers["X-Reference-Id"] = refund.ToString();
                client.Headers["Content-Type"] = "application/json";
                client.UploadString(momo.Url + "collection/v1_0/requesttopay", new JObject { ["amount"] = amount, ["currency"] = "EGP", ["externalId"] = refund.ToString(), ["payer"] = new JObject { ["partyIdType"] = "MSISDN", ["partyId"] = merchantWallet } }.ToString());
            }
            return refund;
        }

        [Fact]
        public void RefundByARequestToPayTheMerchantPaysBackIsStoredAndTransferredToThePayer()
        {
            string sale = RequestToPay("201011111111", 2500);
            long saleId = CallBackRequest(sale).TransactionId.Value;
            var refund = PayBack(momo, "switch-api-user:switch-api-key", "201000000002", "25");
            // The service didn't start this request, so a callback row is saved by hand. It ties
            // the Guid to the sale, merchant 2, till 11 and host 103, and the check below finds it
            // by ReferenceId.
            Stubs.Store.Save(new MomoPayCallBackRequest { IdGuid = refund, CallBackType = (int)Common.Framework.MomoPayCallBackType.R2PCallBack, CallBackStatus = 1, MerchantRefId = 2, TerminalNodeId = 11, TransactionAmount = 2500, HostRefId = 103, MasterTransactionId = saleId });
            System.Threading.SpinWait.SpinUntil(() => momo.Status(refund.ToString()) != "PENDING", 5000);

            var (_, res) = Api.Post("CheckRefundUsingR2pService", new { ReferenceId = refund, HostId = 103, MasterTransactionId = saleId, TransactionId = saleId, MerchantRefId = 2, TerminalNodeId = 11, TransactionAmount = 2500 });

            Assert.Equal(1, (int)res["Success"]);
            // The saved row's status moves from 1 to 2 once the check has seen the pay-back
            // complete.
            Assert.Equal(2, CallBackRequest(refund.ToString()).CallBackStatus);
            Assert.Contains(Stubs.Store.Table<Transaction>(), t => t.TxnTypeId == 2 && t.Amount == 2500m && t.MerchantRefId == 2);
            // The check then starts a transfer to the payer, seen as the single Transfer entry in
            // PendingRequests. Once it completes, both wallets are back where they started.
            var transfer = MoMoPayCallBackManager.PendingRequests.Single(p => p.Value.CallBackType == (int)Common.Framework.MomoPayCallBackType.Transfer).Key.ToString();
            System.Threading.SpinWait.SpinUntil(() => momo.Status(transfer) != "PENDING", 5000);
            Assert.Equal(500m, momo.Balance("201011111111"));
            Assert.Equal(0m, momo.Balance("201000000002"));
        }

        [Fact]
        public void RefundOfAnUnknownTransactionIsRefused()
        {
            // Transaction 9999 doesn't exist: the answer is 500 with InvalidTransaction under
            // "error", and no refund detail row is written.
            var (status, res) = Api.Post("MoMoPayAuthorizeMerchantForRefund", new { Merchant = new { MerchantRefId = 2, IsMoMoPay = true, MomoPayAccountId = 101 }, Terminal = new { NodeId = 11 }, TransactionId = 9999, TransactionAmount = 2500, BankId = 1 });

            Assert.Equal(500, status);
            Assert.Equal(Common.Constants.MwServerConstants.InvalidTransaction, (string)res["error"]);
            Assert.Empty(Stubs.Store.Table<MomoPayRefundTxnDetails>());
        }
    }
}
