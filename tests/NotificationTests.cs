/*
 * Checks how a transaction's SMS, push, bank-host notification and email reach local servers. Each
 * test instance takes the data file, and the constructor silences three outputs. The test then
 * starts only the servers it needs through Start, which moves their URLs to free ports, and loads
 * the edited data with Api.Start. Dispose stops every server started this way. Asynchronous sends
 * are queued, so tests run the jobs before reading what a server received.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Message.BankNotificationManagement;
using Framework.Core;
using Framework.Definitions;
using Newtonsoft.Json.Linq;
using Stubs;
using Xunit;

namespace Backend.Tests
{
    public class NotificationTests : IDisposable
    {
        /// <summary>
        /// Every server started for the test, so Dispose can stop them all after it, whether it
        /// passed or failed.
        /// </summary>
        readonly List<StandIn> started = new List<StandIn>();
        readonly JObject data = Api.Data();

        public void Dispose() => started.ForEach(s => s.Stop());

        /// <summary>
        /// Returns the first parameter with that name, or throws if there is none; the token is
        /// live, so writing its ParamValue edits data.
        /// </summary>
        JToken Parameter(string name) => data["ConfigurationParameter"].First(p => (string)p["ParamName"] == name);

        public NotificationTests()
        {
            Quiet(data);
        }

        /// <summary>Sends a transaction's push, bank notification and the Book Shop's notification nowhere: the data names no push service, no
        /// notification host for the bank and no notify URL, so a test of other jobs reaches no server on the data file's ports.</summary>
        internal static void Quiet(JObject data)
        {
            data["ConfigurationParameter"].First(p => (string)p["ParamName"] == ConfParameterConstants.PushNotificationServiceUrl)["ParamValue"] = null;
            data["BankConfiguration"].First(b => (int)b["BankId"] == 1)["HostRefIdForNotification"] = null;
            // Merchant 3 is the shop the purchases below are made at.
            data["Merchant"].First(m => (int)m["MerchantRefId"] == 3)["NotifyURL"] = null;
        }

        /// <summary>Starts the stand-in on a free port, moving the URL in the data file to that port.</summary>
        T Start<T>(T standIn) where T : StandIn
        {
            // UrlFrom returns the URL the data holds for this server; the first JSON string in the
            // whole file equal to it is taken as its field.
            string url = standIn.UrlFrom(data);
            var field = (JValue)data.Descendants().OfType<JValue>().First(v => (string)v == url);
            field.Value = url.Replace(":" + new Uri(url).Port + "/", ":" + StandIn.FreePort() + "/");
            // UrlFrom is read again so the server listens on the moved URL that the service will
            // load.
            standIn.Start(standIn.UrlFrom(data));
            started.Add(standIn);
            return standIn;
        }

        /// <summary>
        /// Sends to a fixed number, passing the same text as both text arguments.
        /// </summary>
        static bool SendSms(string text, long? bankId = null) =>
            PBLOperationBase<RequestBase, ResponseBase>.SendSms("01001234567", text, text, 0, bankId);

        /// <summary>Starts the bank's notification host (Host 300), naming it again the bank's.</summary>
        BankNotificationHost StartBankHost()
        {
            // Sets back the value Quiet cleared, naming host 300 again, before the host is started
            // on a free port.
            data["BankConfiguration"].First(b => (int)b["BankId"] == 1)["HostRefIdForNotification"] = 300;
            return Start(new BankNotificationHost());
        }

        /// <summary>Loads the data with the card host started, for the Book Shop's POS.</summary>
        void StartWithCardHost()
        {
            string url = Start(new CardHostStandIn()).Url;
            // Api.Start reads data at this point, so edits a test makes later need another
            // Api.Start.
            Api.Start(data);
        }

        /// <summary>An approved purchase of EGP 100.00 by a card holder who gives a mobile number, and the jobs it leaves.</summary>
        static JObject Purchase(string stan, string language = null)
        {
            // Amount 10000 is in hundredths, the EGP 100.00 in the expected texts; the language
            // goes with the request and selects the message language.
            var (_, res) = Api.Post("ExecuteTransaction", CardTransactionTests.Request("0200", "000000", stan, 10000, extra: new { MobileNo = "01001234567" }), language);
            // Runs the queued jobs so the notifications are sent before the test reads them.
            CardTransactionTests.RunJobs();
            Assert.Equal("00", (string)res["ActionCode"]);
            return res;
        }

        [Theory]
        [InlineData("IVas", typeof(IvasSmsGateway), "sms@bank.example")]
        [InlineData("NPG", typeof(NpgSmsGateway), "npg-sms")]
        [InlineData("Smart", typeof(SmartSmsGateway), "ExampleBank")]
        [InlineData("Vodafone", typeof(VodafoneSmsGateway), "ExampleBank")]
        [InlineData("UPG", typeof(UpgSmsService), "ExampleBank")]
        [InlineData("Twilio", typeof(TwilioApiStandIn), "+15005550006")]
        public void APurchaseSendsItsSmsThroughTheActiveGatewayInTheRequestsLanguage(string activeSmsApi, Type gatewayType, string sender)
        {
            // Creates the gateway server of this case's type and starts it through Start, which
            // moves its URL to a free port.
            var gateway = Start((SmsGatewayStandIn)Activator.CreateInstance(gatewayType));
            ((JArray)data["ConfigurationParameter"]).Add(new JObject { ["Id"] = 799, ["ParamName"] = ConfParameterConstants.ActiveSMSApi, ["BankId"] = 1, ["ParamValue"] = activeSmsApi });   // the bank's own choice
            StartWithCardHost();
            Backend.Web.TwilioApi.UseConfiguredUrl();

            // Two purchases with different STANs, the first with no language and the second in
            // Arabic; the expected texts follow that order.
            string english = (string)Purchase("101")["RetrievalRefNr"], arabic = (string)Purchase("102", "AR")["RetrievalRefNr"];

            Assert.Equal(new[] { $"Example Bank: your card ending 1111 paid EGP 100.00 at Book Shop, ref. {english}.", $"Example Bank: تم دفع 100.00 جنيه ببطاقتك المنتهية بـ 1111 لدى Book Shop، المرجع {arabic}." },
                gateway.Messages.Select(m => m.Text));
            // EndsWith accepts the number with its leading 0 or with a country prefix.
            Assert.All(gateway.Messages, m => Assert.EndsWith("1001234567", m.Number));
            Assert.All(gateway.Messages, m => Assert.Equal(sender, m.Sender));
            // No SMS log row may end in Error.
            Assert.All(Stubs.Store.Table<SMSLog>(), log => Assert.NotEqual(SMSAPIStatus.Error.ToString(), log.Status));
        }

        [Fact]
        public void APurchaseIsPushedToTheShopsAndThePosDevicesInTheirUsersLanguages()
        {
            var push = new PushServiceStandIn();
            // Quiet left this parameter null, so the URL is written here before the server is
            // started on it.
            Parameter(ConfParameterConstants.PushNotificationServiceUrl)["ParamValue"] = "http://127.0.0.1:" + StandIn.FreePort() + "/fcm/send";
            push.Start(push.UrlFrom(data));
            started.Add(push);
            StartWithCardHost();

            Purchase("201");

            // Sorting by token fixes the order: the owner's device sorts before the POS device, so
            // pushes[0] carries the English text and pushes[1] the Arabic one.
            var pushes = push.Pushes.OrderBy(p => p.Token).ToList();
            Assert.Equal(new[] { "book-shop-owner-device", "book-shop-pos-device" }, pushes.Select(p => p.Token));
            Assert.All(pushes, p => Assert.Equal((int)TransactionChannel.POS, p.Channel));
            Assert.Equal("You received a payment of EGP 100.00 from 01001234567.", pushes[0].Text);
            Assert.Contains("100.00 جنيه", pushes[1].Text);
        }

        [Fact]
        public void APurchaseIsNotifiedToTheBanksHost()
        {
            var host = StartBankHost();
            StartWithCardHost();

            var res = Purchase("301");

            var notification = host.Notifications.Single();
            // The bank host gets the amount in hundredths and a PAN showing only its first six and
            // last four digits, tied back to the purchase by its retrieval and system references.
            Assert.Equal("28", (string)notification["TranCode"]);
            Assert.Equal("10000", (string)notification["TransactionAmount"]);
            Assert.Equal("411111XXXXXX1111", (string)notification["MaskCard"]);
            Assert.Equal((string)res["RetrievalRefNr"], (string)notification["ExternalReceiptNo"]);
            Assert.Equal((string)res["SystemReference"], (string)notification["TransactionId"]);
        }

        [Fact]
        public void AWrongPasswordIsRefusedAndLogged()
        {
            var gateway = Start(new IvasSmsGateway());
            var service = (JObject)data.DeepClone();   // the stand-in keeps the right password
            service["ConfigurationParameter"].First(p => (string)p["ParamName"] == ConfParameterConstants.IvasSMSpassword)["ParamValue"] = "wrong";
            Api.Start(service);

            // SendSms reports the refusal as false rather than throwing.
            Assert.False(SendSms("Your code is 1234"));

            Assert.Empty(gateway.Messages);
            Assert.Equal(SMSAPIStatus.Error.ToString(), Stubs.Store.Table<SMSLog>().Single().Status);
            Assert.Contains(Stubs.Store.Table<ExceptionLog>(), e => e.Message == MwServerConstants.SendMessageError);
        }

        [Fact]
        public void TheBankSendsTheSmsThroughItsNotificationHost()
        {
            var host = StartBankHost();
            // Host 300 answers in the Nfs format and the SMS API is switched to the bank's
            // notification host, so the SMS arrives there with AccessKey SMS.
            data["Host"].First(h => (int)h["HostID"] == 300)["MessageFormat"] = MessageFormat.Nfs.ToString();
            Parameter(ConfParameterConstants.ActiveSMSApi)["ParamValue"] = SMSAPIType.BankNotification.ToString();
            Api.Start(data);

            PBLOperationBase<RequestBase, ResponseBase>.SendSmsAsync("01001234567", "Payment received", "Payment received", 0, 1, new BankNotificationModel { MerchantId = "1000003", Action = "Purchase" });
            // SendSmsAsync only queues the SMS; the host sees it after the jobs run.
            Api.RunJobs();

            var sms = host.Notifications.Single();
            Assert.Equal(AccessKey.SMS, (string)sms["AccessKey"]);
            Assert.Equal("01001234567", (string)sms["SrcAccount"]);
            Assert.Equal("Payment received", (string)sms["Message"]);
        }

        [Fact]
        public void TheBanksHostCarriesTransactionNotificationsAndEmails()
        {
            var host = StartBankHost();
            data["Host"].First(h => (int)h["HostID"] == 300)["MessageFormat"] = MessageFormat.FABECommerce.ToString();
            // SMTP is turned off for the first bank configuration, so the email goes through the
            // bank's host instead.
            data["BankConfiguration"][0]["AllowSendEmailUsingSMTP"] = false;
            Api.Start(data);

            var shop = PBL.DBHelper.MerchantDBHelper.GetMerchant(3, false);
            PBLOperationBase<RequestBase, ResponseBase>.SendTransactionBankNotification(shop, PBL.DBHelper.TerminalDBHelper.GetTerminalByTerminalId(50000012), "10000", "654321", "Purchase");
            Assert.True(PBLOperationBase<RequestBase, ResponseBase>.SendEmail("shop@bank.example", "Your receipt", "<p>Thank you</p>", bankId: 1, bankNotificationModel: new BankNotificationModel { MerchantId = "1000003" }));

            // Order matters: the transaction notification (28) is sent before the email (27).
            Assert.Equal(new[] { "28", "27" }, host.Notifications.Select(n => (string)n["TranCode"]));
            Assert.Equal("654321", (string)host.Notifications[0]["ExternalReceiptNo"]);
            Assert.Equal(AccessKey.Email, (string)host.Notifications[1]["AccessKey"]);
            Assert.Equal("shop@bank.example", (string)host.Notifications[1]["SrcAccount"]);
        }

        [Fact]
        public void AnEmailWithAnAttachmentReachesTheSmtpServer()
        {
            var smtp = new SmtpStandIn();
            // The SMTP port parameter gets a free port; UrlFrom then reads the server's address
            // from the data.
            Parameter(ConfParameterConstants.SendEmailSMTPPort)["ParamValue"] = StandIn.FreePort().ToString();
            smtp.Start(smtp.UrlFrom(data));
            started.Add(smtp);
            Api.Start(data);
            var file = new MemoryStream(System.Text.Encoding.UTF8.GetBytes("Receipt 654321: EGP 100.00"));

            PBLOperationBase<RequestBase, ResponseBase>.SendEmailAsync("shop@bank.example", "Your receipt", "<p>Thank you</p>", true, new List<MailDocument> { new MailDocument { File = file, FileName = "receipt.txt" } }, bankId: 1);
            // The email is queued, and running the jobs delivers it.
            Api.RunJobs();

            var mail = smtp.Messages.Single();
            Assert.Equal("noreply@bank.example", mail.From);
            Assert.Equal(new[] { "shop@bank.example" }, mail.To);
            Assert.Contains("content-disposition: attachment", mail.Raw);
            // ToArray returns the whole stream whatever its position, so this is the Base64 of the
            // full attachment text.
            Assert.Contains(Convert.ToBase64String(file.ToArray()), mail.Raw);
        }
    }
}
