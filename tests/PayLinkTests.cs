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
            string now = DateTime.Now.ToString("yyyyMMddHHmmssffffff");
            var request = new JObject { ["MerchantId"] = "1000401", ["TerminalId"] = "50000401", ["DateTimeLocalTrxn"] = now, ["Amount"] = 45.5m, ["Currency"] = "818", ["TahweelQR"] = true };
            if (signed)
            {
                request["SecureHash"] = PBL.Security.SecureHash.GenerateSecureHash("DateTimeLocalTrxn=" + now + "&MerchantId=1000401&TerminalId=50000401", "nile-cafe-secure-key");
            }
            return request;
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
