using System;
using System.Linq;
using MeezaDigitalIntegrationAdapter.QRParser;
using Newtonsoft.Json.Linq;
using Stubs;
using Xunit;

namespace Backend.Tests
{
    public class PayLinkTests
    {
        /// <summary>The data file with the wallet switch's stand-in started on a free port.</summary>
        static PWMSStandIn StartWithPWMS(JObject data = null)
        {
            data = data ?? Api.Data();
            data["ConfigurationParameter"].First(p => (string)p["ParamName"] == "PWMSServiceUrl")["ParamValue"] = "http://127.0.0.1:" + StandIn.FreePort() + "/";
            var pwms = new PWMSStandIn();
            pwms.Start(pwms.UrlFrom(data));
            Api.Start(data);
            // Mono's web requests read their configuration once: read it outside a test's HttpContext, whose worker
            // request can't map the configuration's path.
            try { new System.Net.WebClient().UploadString(pwms.Url, "{}"); } catch (System.Net.WebException) { }
            return pwms;
        }

        /// <summary>A QR request of the Nile Cafe's digital-QR terminal; signed with the merchant's secure key when asked.</summary>
        static JObject QRRequest(bool signed)
        {
            var request = new JObject { ["Amount"] = 45.5m, ["Currency"] = "818", ["TahweelQR"] = true };
            return signed ? Signed(request) : Cafe(request);
        }

        /// <summary>The request from the Nile Cafe's digital-QR terminal at a time of its own.</summary>
        static JObject Cafe(JObject request)
        {
            System.Threading.Thread.Sleep(1);
            request["MerchantId"] = "1000401";
            request["TerminalId"] = "50000401";
            request["DateTimeLocalTrxn"] = DateTime.Now.ToString("yyyyMMddHHmmssffffff");
            return request;
        }

        /// <summary>The request signed with the Nile Cafe's secure key.</summary>
        static JObject Signed(JObject request)
        {
            Cafe(request)["SecureHash"] = PBL.Security.SecureHash.GenerateSecureHash("DateTimeLocalTrxn=" + request["DateTimeLocalTrxn"] + "&MerchantId=1000401&TerminalId=50000401", "nile-cafe-secure-key");
            return request;
        }

        /// <summary>A QR generated for 45.50 at the cafe; its QR order's id.</summary>
        static long GenerateQR()
        {
            var (status, res) = Api.Post("GenerateQRService", QRRequest(true));
            Assert.True((bool)res["Success"], (string)res["Message"]);
            return (long)res["TxnId"];
        }

        [Fact]
        public void QRStatusIsPendingAtPWMSThenPaidOnceAWalletPaysIt()
        {
            var data = Api.Data();
            var invoiceCloud = StartInvoiceCloud(data, false);
            var pwms = StartWithPWMS(data);
            try
            {
                long order = GenerateQR();
                var (_, pending) = Api.Post("CheckTxnStatusService", Signed(new JObject { ["TxnId"] = order }));
                Assert.True((bool)pending["Success"], (string)pending["Message"]);
                Assert.False((bool)pending["IsPaid"]);
                Assert.Equal("Pending", (string)pending["Message"]);

                new System.Net.WebClient().UploadString(pwms.Url + "Pay", new JObject { ["TxnId"] = pwms.Transfers.Single().TxnId, ["SenderNumber"] = "201000000401", ["SenderName"] = "Mona", ["SenderScheme"] = "Tahweel" }.ToString());
                var (_, paid) = Api.Post("CheckTxnStatusService", Signed(new JObject { ["TxnId"] = order }));
                Assert.True((bool)paid["IsPaid"] && (bool)paid["IsTahweelPaid"]);
                Assert.Equal("PWTAHWEELQR", (string)paid["PaidThrough"]);
                Assert.Equal("201000000401", (string)paid["Payer"]);
            }
            finally
            {
                invoiceCloud.Stop();
                pwms.Stop();
            }
        }

        [Fact]
        public void QRForTheCafesDigitalTerminalParsesBackToMerchantTerminalAndAmount()
        {
            var pwms = StartWithPWMS();
            try
            {
                var (status, res) = Api.Post("GenerateQRService", QRRequest(true));

                Assert.Equal(200, status);
                Assert.True((bool)res["Success"], (string)res["Message"]);
                QRData qr = Parser.ComposeQrData((string)res["ISOQR"]);   // refuses a payload whose CRC doesn't match
                Assert.Equal("1000401", qr.AdditionalDataFieldTemplate.StoreLabel);
                Assert.Equal("50000401", qr.AdditionalDataFieldTemplate.TerminalLabel);
                Assert.Equal("45.50", qr.TransactionAmount);
                Assert.Equal("Pending", pwms.Transfers.Single().Status);
                Assert.Equal(pwms.Transfers.Single().TxnId, Stubs.Store.Table<Common.DbPropertyLayer.QROrder>().Single(q => q.Id == (long)res["TxnId"]).PWMSTxnId);
            }
            finally
            {
                pwms.Stop();
            }
        }

        [Fact]
        public void PaymentNotificationStoresTheTransactionAndNotifiesTheMerchant()
        {
            var data = Api.Data();
            var notify = new MerchantNotifyReceiver();
            notify.Start((string)(data["Merchant"].First(m => (int)m["MerchantRefId"] == 401)["NotifyURL"] = "http://127.0.0.1:" + StandIn.FreePort() + "/notify"));
            var invoiceCloud = StartInvoiceCloud(data, false);
            var pwms = StartWithPWMS(data);
            try
            {
                long order = GenerateQR();
                string paid = (string)JObject.Parse(new System.Net.WebClient().UploadString(pwms.Url + "Pay", new JObject { ["TxnId"] = 1, ["SenderName"] = "Mona" }.ToString()))["ExternalTxnId"];
                var notification = new JObject { ["MerchantId"] = "7000401", ["TerminalId"] = "50000401", ["DateTimeLocalTrxn"] = DateTime.Now.ToString("yyyyMMddHHmmssffffff"), ["Amount"] = "4550", ["Tip"] = "0",
                    ["Currency"] = "818", ["TxnType"] = 1, ["PaidThrough"] = "Tahweel", ["MerchantReference"] = order.ToString(), ["NetworkReference"] = paid, ["ActionCode"] = "0", ["PayerName"] = "Mona" };
                notification["SecureHash"] = PBL.Security.SecureHash.GenerateSecureHash("Amount=4550&Currency=818&DateTimeLocalTrxn=" + notification["DateTimeLocalTrxn"] + "&MerchantId=7000401&TerminalId=50000401", "nile-cafe-upg-key");
                var (_, res) = Api.Post("TxnPushNotificationsService", notification);
                Api.RunJobs();

                Assert.True((bool)res["Success"], (string)res["Message"]);
                var stored = Stubs.Store.Table<Common.DbPropertyLayer.Transaction>().Single(t => t.ExternalReceiptNo == paid);
                Assert.Equal(stored.ID, Stubs.Store.Table<Common.DbPropertyLayer.QROrder>().Single(q => q.Id == order).TransactionId);
                Assert.Equal(stored.ID.ToString(), (string)JObject.Parse(notify.Received.Single().Body)["SystemReference"]);
                var (_, status) = Api.Post("CheckTxnStatusService", Signed(new JObject { ["TxnId"] = order }));
                Assert.Equal(stored.ID, (long)status["CubeTxnId"]);
            }
            finally
            {
                notify.Stop();
                invoiceCloud.Stop();
                pwms.Stop();
            }
        }

        [Fact]
        public void ABackOfficeSessionTokenSignsWithTheUsersKey()
        {
            var pwms = StartWithPWMS();
            Api.Authorization = "nile-cafe-session-7f3a";
            try
            {
                var request = Cafe(new JObject { ["Amount"] = 12m, ["Currency"] = "818", ["TahweelQR"] = true });
                request["SecureHash"] = PBL.Security.SecureHash.GenerateSecureHash("DateTimeLocalTrxn=" + request["DateTimeLocalTrxn"] + "&MerchantId=1000401&TerminalId=50000401", "nile-cafe-user-key");
                var (status, res) = Api.Post("GenerateQRService", request);

                Assert.True((bool)res["Success"], (string)res["Message"]);
                Assert.Equal("12.00", Parser.ComposeQrData((string)res["ISOQR"]).TransactionAmount);
                var (refused, _) = Api.Post("GenerateQRService", QRRequest(true));   // the merchant's key is not the session's
                Assert.Equal(401, refused);
            }
            finally
            {
                Api.Authorization = null;
                pwms.Stop();
            }
        }

        /// <summary>The data with InvoiceCloud's stand-in started on a free port, and a Benefit payment of its order 600.</summary>
        static InvoiceCloudStandIn StartInvoiceCloud(JObject data, bool start = true)
        {
            data["ConfigurationParameter"].First(p => (int)p["Id"] == 600)["ParamValue"] = "http://127.0.0.1:" + StandIn.FreePort() + "/";
            ((JArray)data["Transaction"]).Add(new JObject { ["ID"] = 600, ["Date"] = "2026-12-10T10:30:00", ["Amount"] = 2500, ["MerchantId"] = 1000401, ["MerchantRefId"] = 401,
                ["TerminalId"] = 50000401, ["TerminalNodeId"] = 401, ["CurrencyId"] = 818, ["ResponseCode"] = 0, ["ExtraInformation"] = "BNF-600", ["OrderId"] = "600" });
            var invoiceCloud = new InvoiceCloudStandIn();
            invoiceCloud.Start(invoiceCloud.UrlFrom(data));
            if (start)
            {
                Api.Start(data);
            }
            return invoiceCloud;
        }

        [Fact]
        public void BenefitPaymentStatusWithThePayerFromInvoiceCloud()
        {
            var invoiceCloud = StartInvoiceCloud(Api.Data());
            try
            {
                var (_, res) = Api.Post("CheckBenefitTxnStatusService", Signed(new JObject { ["ExtraInfo"] = "BNF-600" }));

                Assert.True((bool)res["Success"], (string)res["Message"]);
                Assert.True((bool)res["IsPaid"]);
                Assert.Equal(600, (long)res["SystemReference"]);
                Assert.Equal("Karim Adel", (string)res["PayerName"]);
            }
            finally
            {
                invoiceCloud.Stop();
            }
        }

        [Fact]
        public void ArabicRequestIsAnsweredInArabic()
        {
            Api.Start();
            var (_, res) = Api.Post("CheckBenefitTxnStatusService", Signed(new JObject { ["ExtraInfo"] = "not-a-reference" }), "ar");

            Assert.False((bool)res["Success"]);
            Assert.EndsWith("حدث خطأ ما. يرجى المحاولة مرة أخرى.", (string)res["Message"]);
        }

        [Fact]
        public void RequestWithoutCredentialsIsRefusedWith401()
        {
            Api.Start();
            var (status, res) = Api.Post("GenerateQRService", QRRequest(false));

            Assert.Equal(401, status);
            Assert.False((bool)res["Success"]);
        }
    }
}
