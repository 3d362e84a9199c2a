/*
 * Tests of follow-ups on sale 1 of the seeded data: an NPS refund, the receipt image and the
 * MVisaBinMerchant account assignment. Each test posts through Api.Post after Api.Start and checks
 * the answer or the store. Refund builds the refund body from stored transaction 1 with a fixed
 * card and expiry; the second refund test shows a different card number is refused.
 */
using System;
using System.Linq;
using Common.DbPropertyLayer;
using Xunit;

namespace Backend.Tests
{
    public class CardFollowUpTests
    {
        const string Card = "4111111111111111";

        internal static object Refund(decimal amount) => new
        {
            CurrentUserId = 200, SessionId = "session-200", Amount = amount, PAN = Card, DateExpiration = "2812",
            Transaction = Stubs.Store.Table<Transaction>().Single(t => t.ID == 1)
        };

        [Fact]
        public void NPSRefundOfAnUnsettledSaleIsStoredWithoutTheSwitch()
        {
            var data = Api.Data();
            NotificationTests.Quiet(data);   // the Book Shop's user has a device to push to
            data["NPSSettlement"] = new Newtonsoft.Json.Linq.JArray();   // NPS has settled none of the bank's sales
            Api.Start(data);
            // Credits 10000 to merchant 3 before the refund, so the shop has a shadow balance.
            Api.Post("BalanceManagement", new { MethodId = 1, TrxnAmount = 10000m, MerchantRefId = 3, TerminalId = "50000012", TransactionType = 1, CurrencyId = 818, BankId = 1 });
            var (_, res) = Api.Post("RefundSaleNPS", Refund(40m));

            Assert.Equal(1, (int)res["Success"]);
            var refund = Stubs.Store.Table<Transaction>().Single(t => t.ID == (long)res["Transaction"]["ID"]);
            Assert.Equal((int)Common.Constants.TransactionTypeEnum.Online_Refund, refund.TxnTypeId);   // a 0200 refund
            // Amount is posted in pounds and stored in piasters: 40 becomes 4000.
            Assert.Equal(4000m, refund.Amount);
            Assert.Equal(1, refund.OriginalTxnId);
            // The original sale is flagged refunded. The push notification is counted only after
            // Api.RunJobs.
            Assert.True(Stubs.Store.Table<Transaction>().Single(t => t.ID == 1).IsRefunded);
            Api.RunJobs();
            Assert.Single(Stubs.Store.Table<UserNotification>());
        }

        [Fact]
        public void NPSRefundOverTheSaleOrWithABadCardIsRefused()
        {
            Api.Start();
            // 100.01 is refused for amount. The second body differs from Refund's card only in the
            // PAN's last digit and is refused as an invalid card.
            var (_, over) = Api.Post("RefundSaleNPS", Refund(100.01m));
            var (_, card) = Api.Post("RefundSaleNPS", new { CurrentUserId = 200, SessionId = "session-200", Amount = 1m, PAN = "4111111111111112", DateExpiration = "2812", Transaction = Stubs.Store.Table<Transaction>().Single(t => t.ID == 1) });

            Assert.Equal(Common.Constants.MwServerConstants.InvalidTransactionRefundAmount, (string)over["Errors"][0]);
            Assert.Equal(Common.Constants.MwServerConstants.InvalidCardNumber, (string)card["Errors"][0]);
            Assert.Equal(Api.Data()["Transaction"].Count(), Stubs.Store.Table<Transaction>().Count);   // none stored
        }

        [Fact]
        public void ReceiptOfASaleComesBackAsAnImage()
        {
            Api.Start();
            // Without a MerchantId, or with another merchant's id, the receipt is refused as
            // unrelated; only the sale's own merchant gets it.
            var (_, res) = Api.Post("FetchCustomerReceipt", new { TransactionId = "1", MerchantId = "1000003" });
            var (_, bare) = Api.Post("FetchCustomerReceipt", new { TransactionId = "1" });
            var (_, other) = Api.Post("FetchCustomerReceipt", new { TransactionId = "1", MerchantId = "1000002" });

            Assert.Equal(Common.Constants.MwServerConstants.TransactionNotRelatedToThisMerchant, (string)bare["Errors"][0]);
            Assert.Equal(Common.Constants.MwServerConstants.TransactionNotRelatedToThisMerchant, (string)other["Errors"][0]);

            Assert.Equal(1, (int)res["Success"]);
            byte[] png = Convert.FromBase64String((string)res["Receipt"]);
            // The first four bytes are the start of the PNG signature, so Receipt is a base64
            // image.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
            Assert.Equal("R1", (string)res["ReceiptNo"]);
            Assert.Equal("1000003", (string)res["MerchantId"]);
        }

        [Fact]
        public void MVisaBinRangeIsSetOnceAndReadBack()
        {
            Api.Start();
            var request = new { CurrentUserId = 200, SessionId = "session-200", BankId = 1, MerchantRefId = 3, TerminalNodeId = 12, IsMerchant = true };
            // Posting the same request twice yields the same NewId and account ids, so the range
            // is assigned once. A body without BankId is rejected as InvalidRequest.
            var (_, first) = Api.Post("MVisaBinMerchant", request);
            var (_, again) = Api.Post("MVisaBinMerchant", request);
            var (_, noBank) = Api.Post("MVisaBinMerchant", new { CurrentUserId = 200, SessionId = "session-200", MerchantRefId = 3 });

            Assert.Equal("4123456700000019", (string)first["NewmVisaAccountId"]);
            Assert.Equal("4123456719", (string)first["NewMerchantAccountId"]);
            Assert.Equal((long)first["NewId"], (long)again["NewId"]);
            Assert.Equal((string)first["NewmVisaAccountId"], (string)again["NewmVisaAccountId"]);
            Assert.Equal(Common.Constants.MwServerConstants.InvalidRequest, (string)noBank["Errors"][0]);
        }
    }
}
