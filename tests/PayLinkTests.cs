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
        static PWMSStandIn StartWithPWMS()
        {
            var data = Api.Data();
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
            var pwms = StartWithPWMS();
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
        public void RequestWithoutCredentialsIsRefusedWith401()
        {
            Api.Start();
            var (status, res) = Api.Post("GenerateQRService", QRRequest(false));

            Assert.Equal(401, status);
            Assert.False((bool)res["Success"]);
        }
    }
}
