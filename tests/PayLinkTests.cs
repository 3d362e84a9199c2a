/*
 * Exercises the payment backend end to end through Api. Each test writes the URLs of local test
 * services into a copy of the data file, starts those services, starts the API on that data, then
 * posts JSON requests and checks both the answers and what the services or the store recorded.
 * Helpers build requests for one merchant terminal and sign them with a hash over alphabetically
 * ordered name=value fields. PaidQR chains QR generation, a wallet payment and a UPG notification
 * for tests that need a paid order. Every URL must be in the data before Api.Start reads it, and
 * services are stopped in finally or Dispose.
 */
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
            // Callers that also configure other services pass their own data, so that Api.Start
            // below sees every URL; with none, a fresh copy of the data file is used.
            data = data ?? Api.Data();
            // The PWMSServiceUrl parameter is pointed at a free local port. UrlFrom then reads
            // that same value back, so the service listens where the API will call it.
            data["ConfigurationParameter"].First(p => (string)p["ParamName"] == "PWMSServiceUrl")["ParamValue"] = "http://127.0.0.1:" + StandIn.FreePort() + "/";
            var pwms = new PWMSStandIn();
            pwms.Start(pwms.UrlFrom(data));
            // The API is started only after the PWMS URL is in the data and the service is
            // listening.
            Api.Start(data);
            return pwms;
        }

        /// <summary>A QR request of the Nile Cafe's digital-QR terminal; signed with the merchant's secure key when asked.</summary>
        static JObject QRRequest(bool signed)
        {
            // With TahweelQR set, generating this QR registers a pending PWMS transfer. The amount
            // 45.5 must come back in the QR as "45.50".
            var request = new JObject { ["Amount"] = 45.5m, ["Currency"] = "818", ["TahweelQR"] = true };
            // Unsigned requests carry no SecureHash, which
            // RequestWithoutCredentialsIsRefusedWith401 relies on.
            return signed ? Signed(request) : Cafe(request);
        }

        /// <summary>The request from the Nile Cafe's digital-QR terminal at a time of its own.</summary>
        static JObject Cafe(JObject request)
        {
            // The one-millisecond pause keeps two requests built back to back from sharing a
            // DateTimeLocalTrxn, and that timestamp is part of every signed string.
            System.Threading.Thread.Sleep(1);
            request["MerchantId"] = "1000401";
            request["TerminalId"] = "50000401";
            // yyyyMMddHHmmssffffff gives the 20-digit local timestamp that Signed and the channel
            // and session tests put into their hashes.
            request["DateTimeLocalTrxn"] = DateTime.Now.ToString("yyyyMMddHHmmssffffff");
            return request;
        }

        /// <summary>The request signed with the Nile Cafe's secure key.</summary>
        static JObject Signed(JObject request)
        {
            // Cafe runs before the right-hand side is evaluated, so the timestamp exists when it
            // is read into the signed string. The fields appear in alphabetical order:
            // DateTimeLocalTrxn, MerchantId, TerminalId.
            Cafe(request)["SecureHash"] = PBL.Security.SecureHash.GenerateSecureHash("DateTimeLocalTrxn=" + request["DateTimeLocalTrxn"] + "&MerchantId=1000401&TerminalId=50000401", "nile-cafe-secure-key");
            return request;
        }

        /// <summary>A QR generated for 45.50 at the cafe; its QR order's id.</summary>
        static long GenerateQR()
        {
            // The request is signed with the merchant's key; a failed call stops the test with the
            // API's Message.
            var (status, res) = Api.Post("GenerateQRService", QRRequest(true));
            Assert.True((bool)res["Success"], (string)res["Message"]);
            // TxnId is the QR order id that CheckTxnStatusService requests and the notification's
            // MerchantReference refer to later.
            return (long)res["TxnId"];
        }

        [Fact]
        public void QRStatusIsPendingAtPWMSThenPaidOnceAWalletPaysIt()
        {
            var data = Api.Data();
            // InvoiceCloud is started without starting the API, so StartWithPWMS can add the PWMS
            // URL to the same data and start the API once with both.
            var invoiceCloud = StartInvoiceCloud(data, false);
            var pwms = StartWithPWMS(data);
            try
            {
                long order = GenerateQR();
                // Before any payment the transfer is still pending at PWMS, so the status check
                // answers Success with IsPaid false and Message "Pending".
                var (_, pending) = Api.Post("CheckTxnStatusService", Signed(new JObject { ["TxnId"] = order }));
                Assert.True((bool)pending["Success"], (string)pending["Message"]);
                Assert.False((bool)pending["IsPaid"]);
                Assert.Equal("Pending", (string)pending["Message"]);

                // Posting to the PWMS service's Pay endpoint pays the one transfer GenerateQR
                // created from the given wallet number; the next status check reads that payment
                // back.
                new System.Net.WebClient().UploadString(pwms.Url + "Pay", new JObject { ["TxnId"] = pwms.Transfers.Single().TxnId, ["SenderNumber"] = "201000000401", ["SenderName"] = "Mona", ["SenderScheme"] = "Tahweel" }.ToString());
                var (_, paid) = Api.Post("CheckTxnStatusService", Signed(new JObject { ["TxnId"] = order }));
                Assert.True((bool)paid["IsPaid"] && (bool)paid["IsTahweelPaid"]);
                // A Tahweel QR paid at PWMS reports PaidThrough "PWTAHWEELQR" and the paying
                // number as Payer.
                Assert.Equal("PWTAHWEELQR", (string)paid["PaidThrough"]);
                Assert.Equal("201000000401", (string)paid["Payer"]);
            }
            finally
            {
                // Both services are stopped even when an assertion fails.
                invoiceCloud.Stop();
                pwms.Stop();
            }
        }

        /// <summary>A Tahweel request to pay from the cafe's digital-QR terminal to the wallet of the number.</summary>
        static JObject RequestToPay(string number) =>
            Api.Post("R2PService", new { IsMoMoPay = false, MerchantId = "1000401", TerminalId = "50000401", Amount = 33m, Currency = 818, MobileNumber = number, MerchantReference = "r2p-1" }).Body;

        [Fact]
        public void TahweelRequestToPayIsAnsweredWithTheWalletAndReadsPaidOnceItPays()
        {
            var pwms = StartWithPWMS();
            try
            {
                // 201000000777 is a number the PWMS service has a wallet for, so the request
                // succeeds with Success 1 and the wallet holder's name as ReceiverName.
                var res = RequestToPay("201000000777");
                Assert.Equal(1, (int)res["Success"]);
                Assert.Equal("Hoda Samir", (string)res["ReceiverName"]);

                // Paying the transfer that the request to pay created makes the returned TxnId
                // read as paid through the same CheckTxnStatusService used for QR orders.
                new System.Net.WebClient().UploadString(pwms.Url + "Pay", new JObject { ["TxnId"] = pwms.Transfers.Single().TxnId, ["SenderNumber"] = "201000000777", ["SenderName"] = "Hoda Samir" }.ToString());
                var (_, status) = Api.Post("CheckTxnStatusService", Signed(new JObject { ["TxnId"] = res["TxnId"] }));
                Assert.True((bool)status["IsPaid"] && (bool)status["IsTahweelPaid"]);
                Assert.Equal("201000000777", (string)status["Payer"]);
            }
            finally
            {
                pwms.Stop();
            }
        }

        [Fact]
        public void TahweelRequestToPayToAnUnknownWalletFails()
        {
            var pwms = StartWithPWMS();
            try
            {
                // The PWMS service has no wallet for 201000000999, so the API answers Success 0
                // with "Wallet not found.".
                var res = RequestToPay("201000000999");
                Assert.Equal(0, (int)res["Success"]);
                Assert.Equal("Wallet not found.", (string)res["Message"]);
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
                // The merchant and terminal ids come back as the store and terminal labels of the
                // additional data template, and 45.5 comes back as the amount "45.50".
                Assert.Equal("1000401", qr.AdditionalDataFieldTemplate.StoreLabel);
                Assert.Equal("50000401", qr.AdditionalDataFieldTemplate.TerminalLabel);
                Assert.Equal("45.50", qr.TransactionAmount);
                // Generating the QR creates exactly one PWMS transfer, still Pending, and the
                // stored QROrder keeps its id as PWMSTxnId.
                Assert.Equal("Pending", pwms.Transfers.Single().Status);
                Assert.Equal(pwms.Transfers.Single().TxnId, Stubs.Store.Table<Common.DbPropertyLayer.QROrder>().Single(q => q.Id == (long)res["TxnId"]).PWMSTxnId);
            }
            finally
            {
                pwms.Stop();
            }
        }

        /// <summary>A notification signed as UPG signs it for the cafe's UPG merchant.</summary>
        static JObject SignedByUpg(JObject notification)
        {
            // The UPG hash joins Amount, Currency, DateTimeLocalTrxn, MerchantId and TerminalId as
            // name=value pairs with &, in that alphabetical order. It uses the UPG merchant's key,
            // not the terminal's secure key.
            notification["SecureHash"] = PBL.Security.SecureHash.GenerateSecureHash(string.Join("&", new[] { "Amount", "Currency", "DateTimeLocalTrxn", "MerchantId", "TerminalId" }.Select(f => f + "=" + notification[f])), "nile-cafe-upg-key");
            return notification;
        }

        /// <summary>A QR generated at the cafe, paid by a wallet at PWMS, and the payment's notification from UPG posted; the
        /// merchant's notify URL, InvoiceCloud, PWMS and the payment interface on stand-ins of the test.</summary>
        class PaidQR : IDisposable
        {
            public readonly MerchantNotifyReceiver Notify = new MerchantNotifyReceiver();
            public readonly PayInterfaceStandIn PayInterface = new PayInterfaceStandIn();
            public readonly InvoiceCloudStandIn InvoiceCloud;
            public readonly PWMSStandIn PWMS;
            public readonly long Order;
            /// <summary>
            /// NetworkReference is the ExternalTxnId that PWMS returns for the payment. The
            /// notification carries it, and Stored finds the transaction by it.
            /// </summary>
            public readonly string NetworkReference;
            public readonly JObject Response;
            public readonly JObject Notification;

            public PaidQR()
            {
                var data = Api.Data();
                // The merchant with MerchantRefId 401 gets a notify URL on a free port, and the
                // receiver listens there before the API starts.
                Notify.Start((string)(data["Merchant"].First(m => (int)m["MerchantRefId"] == 401)["NotifyURL"] = "http://127.0.0.1:" + StandIn.FreePort() + "/notify"));
                // Configuration parameter 690 is pointed at the PayInterface service; the
                // paid-notification test expects one check call there.
                PayInterface.Start((string)(data["ConfigurationParameter"].First(p => (int)p["Id"] == 690)["ParamValue"] = "http://127.0.0.1:" + StandIn.FreePort() + "/"));
                // All four URLs are written into one data object and only StartWithPWMS starts the
                // API, so they are all in place when it reads the data.
                InvoiceCloud = StartInvoiceCloud(data, false);
                PWMS = StartWithPWMS(data);
                Order = GenerateQR();
                // TxnId 1 is the id expected for the only transfer this freshly started PWMS
                // service holds after GenerateQR; other tests read the id from Transfers.Single()
                // instead.
                NetworkReference = (string)JObject.Parse(new System.Net.WebClient().UploadString(PWMS.Url + "Pay", new JObject { ["TxnId"] = 1, ["SenderName"] = "Mona", ["SenderNumber"] = "201000000401" }.ToString()))["ExternalTxnId"];
                // MerchantReference ties the payment to the QR order and NetworkReference ties it
                // to PWMS. Amount "4550" goes with the 45.50 QR. MerchantId is "7000401", not the
                // terminal's 1000401.
                Notification = new JObject { ["MerchantId"] = "7000401", ["TerminalId"] = "50000401", ["DateTimeLocalTrxn"] = DateTime.Now.ToString("yyyyMMddHHmmssffffff"), ["Amount"] = "4550", ["Tip"] = "0",
                    ["Currency"] = "818", ["TxnType"] = 1, ["PaidThrough"] = "Tahweel", ["MerchantReference"] = Order.ToString(), ["NetworkReference"] = NetworkReference, ["ActionCode"] = "0", ["PayerName"] = "Mona" };
                Response = Api.Post("TxnPushNotificationsService", SignedByUpg(Notification)).Body;
                // Pending jobs are run here so tests can inspect the merchant's received
                // notifications right after construction.
                Api.RunJobs();
            }

            /// <summary>
            /// The transaction is looked up on each access, so it reflects the store after later
            /// posts; Single fails if the payment was stored zero times or several times.
            /// </summary>
            public Common.DbPropertyLayer.Transaction Stored => Stubs.Store.Table<Common.DbPropertyLayer.Transaction>().Single(t => t.ExternalReceiptNo == NetworkReference);

            public void Dispose()
            {
                Notify.Stop();
                PayInterface.Stop();
                InvoiceCloud.Stop();
                PWMS.Stop();
            }
        }

        [Fact]
        public void PaymentNotificationStoresTheTransactionAndNotifiesTheMerchant()
        {
            using (var qr = new PaidQR())
            {
                // The notification must be accepted, the stored transaction linked back to the QR
                // order, and the merchant told its id as SystemReference with Status "Success".
                Assert.True((bool)qr.Response["Success"], (string)qr.Response["Message"]);
                Assert.Equal(qr.Stored.ID, Stubs.Store.Table<Common.DbPropertyLayer.QROrder>().Single(q => q.Id == qr.Order).TransactionId);
                Assert.Equal(qr.Stored.ID.ToString(), (string)JObject.Parse(qr.Notify.Received.Single().Body)["SystemReference"]);
                Assert.Equal("Success", (string)JObject.Parse(qr.Notify.Received.Single().Body)["Status"]);
                // CubeTxnId in the status answer is that same stored transaction id.
                var (_, status) = Api.Post("CheckTxnStatusService", Signed(new JObject { ["TxnId"] = qr.Order }));
                Assert.Equal(qr.Stored.ID, (long)status["CubeTxnId"]);
                var check = qr.PayInterface.Checks.Single();   // the payment page is told to check the paid order
                // The check is keyed by the QR order's OrderId rather than its Id.
                Assert.Equal(Stubs.Store.Table<Common.DbPropertyLayer.QROrder>().Single(q => q.Id == qr.Order).OrderId, check.OrderKey);
                Assert.Equal("CUBEGetCommunicationLog", check.Action);

                var declined = (JObject)qr.Notification.DeepClone();   // a payment that the wallet's scheme declined
                // ActionCode "51" replaces "0", and the network and merchant references match
                // nothing stored; the merchant's last notification must then read "Failed".
                declined["ActionCode"] = "51";
                declined["NetworkReference"] = "UPG-DECLINED";
                declined["MerchantReference"] = "no-order";
                // A fresh timestamp is set before SignedByUpg, since the hash covers
                // DateTimeLocalTrxn.
                declined["DateTimeLocalTrxn"] = DateTime.Now.ToString("yyyyMMddHHmmssffffff");
                Api.Post("TxnPushNotificationsService", SignedByUpg(declined));
                Api.RunJobs();
                Assert.Equal("Failed", (string)JObject.Parse(qr.Notify.Received.Last().Body)["Status"]);
            }
        }

        [Fact]
        public void CardPaymentNotificationConfirmsTheOrderAtInvoiceCloud()
        {
            var data = Api.Data();
            var invoiceCloud = StartInvoiceCloud(data);
            try
            {
                // MerchantReference "601" names the InvoiceCloud order this card payment settles.
                var notification = new JObject { ["MerchantId"] = "7000401", ["TerminalId"] = "50000401", ["DateTimeLocalTrxn"] = DateTime.Now.ToString("yyyyMMddHHmmssffffff"), ["Amount"] = "9900", ["Tip"] = "0",
                    ["Currency"] = "818", ["TxnType"] = 1, ["PaidThrough"] = "Card", ["MerchantReference"] = "601", ["NetworkReference"] = "UPG-CARD-1", ["ActionCode"] = "0", ["PayerAccount"] = "411111******1111" };
                var (_, res) = Api.Post("TxnPushNotificationsService", SignedByUpg(notification));

                Assert.True((bool)res["Success"], (string)res["Message"]);
                // That order gets OrderStatus 3 and the UPG network reference as its payment
                // reference number.
                var order = invoiceCloud.Orders.Single(o => o.OrderId == 601);
                Assert.Equal(3, order.OrderStatus);
                Assert.Equal("UPG-CARD-1", order.PaymentRefNumber);
                var stored = Stubs.Store.Table<Common.DbPropertyLayer.Transaction>().Single(t => t.ExternalReceiptNo == "UPG-CARD-1");
                Assert.Equal(402, stored.TerminalNodeId);   // the cafe's mobile POS
                Assert.Equal(1, stored.Reported);
            }
            finally
            {
                invoiceCloud.Stop();
            }
        }

        [Fact]
        public void PaidQRIsRefundedAtPWMS()
        {
            using (var qr = new PaidQR())
            {
                // The stored merchant, its channel and the paid transaction are loaded here and
                // serialised as a PWMSRefundReq.
                var merchant = PBL.DBHelper.MerchantDBHelper.GetMerchantByMerchantId(1000401, false);
                var channel = new Framework.Core.FetchMerchantChannel().ExecuteOperation(new Common.Message.Framework.core.FetchMerchantChannelReq { Merchant = merchant });
                var request = JObject.FromObject(new Common.Message.Framework.core.PWMSRefundReq { CurrentMerchant = merchant, MerchantChannel = channel, Txn = qr.Stored, Amount = 20m, RefundReason = "One item returned" });
                request["MerchantChannel"]["MerchantIdForSupportServices"] = 1000401;   // as a client writes it, without a decimal point
                var (_, refund) = Api.Post("PWMSRefundBase", request);

                Assert.Equal((int)Framework.Definitions.SuccessEnum.Success, (int)refund["Success"]);
                Assert.Equal("Mona", (string)refund["ReceiverName"]);
                // Refunding 20 of the 45.50 payment records 20 against the one PWMS transfer, and
                // the answer names the original payer as ReceiverName.
                Assert.Equal(20m, qr.PWMS.Transfers.Single().Refunded);
            }
        }

        [Fact]
        public void CardsPointsBalanceFromTheTouchPointsHost()
        {
            var data = Api.Data();
            var host = data["Host"].First(h => (int)h["HostID"] == 600);
            var touchPoints = new TouchPointsStandIn();
            // Host 600's URL is pointed at the TouchPoints service on a free port before the API
            // starts.
            touchPoints.Start((string)(host["URL"] = "http://127.0.0.1:" + StandIn.FreePort() + "/"));
            touchPoints.UrlFrom(data);
            Api.Start(data);
            try
            {
                var (_, res) = Api.Post("CheckCardBalanceForPointService", Signed(new JObject { ["PAN"] = "4111111111111111", ["CardHolderName"] = "MONA ADEL", ["DateExpiration"] = "3012", ["AmountTrxn"] = "100000" }));

                Assert.True((bool)res["Success"], (string)res["Message"]);
                // 12500 points are valued at 1250.00, ten points per unit of the equivalent
                // amount.
                Assert.Equal("12500", (string)res["TotalTouchPoints"]);
                Assert.Equal("1250.00", (string)res["EquivalentAmount"]);
                Assert.True((bool)res["IsAllowPayByPoint"] && (bool)res["CanPayTotalAmountByPoint"]);   // 1250.00 pays 1000.00
            }
            finally
            {
                touchPoints.Stop();
            }
        }

        [Fact]
        public void CafesDigitalQRTerminalIsActive()
        {
            // Without data the API starts on the unmodified data file; no outside service is
            // involved in this check.
            Api.Start();
            var merchant = Stubs.Store.Table<Common.DbPropertyLayer.Merchant>().Single(m => m.MerchantRefId == 401);
            var terminal = Stubs.Store.Table<Common.DbPropertyLayer.Terminal>().Single(t => t.NodeId == 401);
            // The stored merchant and terminal records are posted as they are and checked for the
            // POS channel.
            var (_, res) = Api.Post("CheckActivityMerchantAndTerminal", new { CurrentMerchant = merchant, CurrentTerminal = terminal, CheckForChannel = "POS" });

            Assert.True((bool)res["IsValid"]);
        }

        [Fact]
        public void ABackOfficeSessionTokenSignsWithTheUsersKey()
        {
            var pwms = StartWithPWMS();
            // Api.Authorization is shared state, so it stays set for later tests unless the
            // finally block resets it.
            Api.Authorization = "nile-cafe-session-7f3a";
            try
            {
                var request = Cafe(new JObject { ["Amount"] = 12m, ["Currency"] = "818", ["TahweelQR"] = true });
                // With a session token, the hash is made with the session user's key instead of
                // the merchant's.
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

        /// <summary>The data with InvoiceCloud's stand-in started on a free port.</summary>
        static InvoiceCloudStandIn StartInvoiceCloud(JObject data, bool start = true)
        {
            // Configuration parameter 600 is pointed at a free port, and UrlFrom reads it back for
            // the InvoiceCloud service.
            data["ConfigurationParameter"].First(p => (int)p["Id"] == 600)["ParamValue"] = "http://127.0.0.1:" + StandIn.FreePort() + "/";
            var invoiceCloud = new InvoiceCloudStandIn();
            invoiceCloud.Start(invoiceCloud.UrlFrom(data));
            // Callers still configuring other services pass false and start the API themselves
            // once the data is complete.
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
                // The Benefit reference "BNF-600" must answer paid, with SystemReference 600 and
                // the payer's name held at InvoiceCloud.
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
            // The third argument asks for Arabic; an unknown ExtraInfo fails, and the failure
            // message must end with the Arabic text asserted below.
            var (_, res) = Api.Post("CheckBenefitTxnStatusService", Signed(new JObject { ["ExtraInfo"] = "not-a-reference" }), "ar");

            Assert.False((bool)res["Success"]);
            Assert.EndsWith("حدث خطأ ما. يرجى المحاولة مرة أخرى.", (string)res["Message"]);
        }

        [Fact]
        public void WhatsAppQRForTheMerchantsMobileComesAsAnImage()
        {
            var pwms = StartWithPWMS();
            try
            {
                // Amount 4550 for the merchant's mobile number registers a PWMS transfer of 45.50,
                // and the QR comes back as a base64 image.
                var (_, res) = Api.Post("GenerateQRWhatsApp", new JObject { ["MobileNumber"] = "201000000400", ["Amount"] = 4550, ["CurrencyId"] = 818 });

                Assert.True((bool)res["Success"], (string)res["Message"]);
                byte[] png = Convert.FromBase64String((string)res["QRImage"]);
                // In every PNG file, bytes 1 to 3 spell "PNG" after the first signature byte, so
                // this checks the image format.
                Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(png, 1, 3));
                Assert.Equal(45.50m, pwms.Transfers.Single().Amount);
            }
            finally
            {
                pwms.Stop();
            }
        }

        [Fact]
        public void RequestOfAChannelIsServedWhenSignedWithTheChannelsKey()
        {
            var pwms = StartWithPWMS();
            try
            {
                // The channel hash puts ClientId=1 first to keep the alphabetical order, and it is
                // signed with the given key.
                JObject ChannelRequest(string key)
                {
                    var request = Cafe(new JObject { ["Amount"] = 45.5m, ["Currency"] = "818", ["TahweelQR"] = true, ["ClientId"] = 1 });
                    request["SecureHash"] = PBL.Security.SecureHash.GenerateSecureHash("ClientId=1&DateTimeLocalTrxn=" + request["DateTimeLocalTrxn"] + "&MerchantId=1000401&TerminalId=50000401", key);
                    return request;
                }
                var (status, res) = Api.Post("GenerateQRService", ChannelRequest("partner-channel-key"));
                Assert.Equal(200, status);
                Assert.True((bool)res["Success"], (string)res["Message"]);

                // The same request signed with any other key is refused with HTTP 401.
                Assert.Equal(401, Api.Post("GenerateQRService", ChannelRequest("not-the-channel-key")).Status);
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
            // With no SecureHash the request has no credentials, so the API answers 401 and
            // Success false.
            var (status, res) = Api.Post("GenerateQRService", QRRequest(false));

            Assert.Equal(401, status);
            Assert.False((bool)res["Success"]);
        }
    }
}
