using System.Linq;
using Common.DbPropertyLayer;
using Common.Message.BalanceManagement;
using Framework.Core;
using Xunit;

namespace Backend.Tests
{
    public class BalanceTests
    {
        static object Credit(decimal amount, int action = 0) =>
            new { MethodId = 1, TrxnAction = action, TrxnAmount = amount, MerchantRefId = 3, TerminalId = "50000012", TransactionType = action == 0 ? 1 : 2, CurrencyId = 818, BankId = 1 };

        [Fact]
        public void PurchasesCreditTheShadowBalanceAndKeepRunningTotals()
        {
            Api.Start();
            Api.Post("BalanceManagement", Credit(10000));
            var (_, res) = Api.Post("BalanceManagement", Credit(5000));

            Assert.True((bool)res["IsValid"]);
            Assert.Equal(15000m, (decimal)res["CurrentRunningCR"]);
            Assert.Equal(2, (int)res["CurrentRunningCRCount"]);
            Assert.Equal(15000m, Stubs.Store.Table<ShadowBalance>().Single(b => b.MerchantRefId == 3).Balance);
        }

        [Fact]
        public void OverTheLimitOrTheBalanceIsRefused()
        {
            Api.Start();
            var (_, overLimit) = Api.Post("BalanceManagement", Credit(600000));
            Assert.False((bool)overLimit["IsValid"]);
            Assert.Equal("2", (string)overLimit["MWActionCode"]);
            Assert.Equal((int)Common.Constants.OperationResults.MaxTransactionLimit, (int)overLimit["TransactionLimitStatus"]);

            Api.Post("BalanceManagement", Credit(10000));
            var (_, refund) = Api.Post("BalanceManagement", Credit(20000, 20));
            Assert.False((bool)refund["IsValid"]);
            Assert.Equal(10000m, Stubs.Store.Table<ShadowBalance>().Single(b => b.MerchantRefId == 3).Balance);
        }

        [Fact]
        public void AMSServiceStoresTheNetAmountAndMovesTheBalance()
        {
            Api.Start();
            Api.Post("AMSService", new { Merchant = new { MerchantRefId = 3, MerchantId = 1000003, BankId = 1 }, OriginalTrxnId = 1, TransactionTypeId = 1, TerminalID = "50000012", AmountTrxn = 10000, CurrencyID = 818 });

            var row = Stubs.Store.Table<AMSTransactions>().Single(a => a.TxnId == 1);
            Assert.Equal(-100m, row.MDRCalcValue);   // 1% MDR
            Assert.Equal(-50m, row.AcqFees);         // 0.5% acquirer fee
            Assert.Equal(9850m, row.NetAmount);
            Assert.Equal(9850m, Stubs.Store.Table<AMSBalance>().Single(b => b.MerchantRefID == 3).Balance);
            Assert.NotEmpty(Stubs.Store.Table<AMSTransactionsAudit>());
        }

        [Fact]
        public void RefundsMayNotPassTheOriginalAmount()
        {
            Api.Start();
            var original = Stubs.Store.Table<Transaction>().Single(t => t.ID == 1);
            ValidateRefundShadowBalanceRes Refund(string amount) =>
                new ValidateRefundShadowBalance().RefundShadowBalanceCheck(new ValidateRefundShadowBalanceReq { Transaction = original, TxnAmount = amount, MessageTypeID = 1 });

            Assert.Equal(Common.Constants.MwServerConstants.InvalidTransactionRefundAmount, Refund("20000").ErrorMessage);
            Assert.True(Refund("6000").Success);
            Assert.Equal(Common.Constants.MwServerConstants.InvalidTransactionMultiRefundAmount, Refund("5000").ErrorMessage);
        }
    }
}

namespace Backend.Tests
{
    public class ValidateShadowBalanceTests
    {
        [Fact]
        public void CheckLimitMovesMerchantAndAggregatorAndFailTakesItBack()
        {
            Api.Start();
            var cafe = PBL.DBHelper.MerchantDBHelper.GetMerchant(2, false);   // settled by aggregator 1
            var req = new ValidateShadowBalanceReq { CurrentMerchant = cafe, TxnAmount = "2500", TerminalId = "50000011", TxnTypeId = 1, CurrencyId = 818 };

            var res = new ValidateShadowBalance().ShadowBalanceCheckLimit(req);

            Assert.True(res.Success);
            Assert.True(res.IsShadowUpdated);
            decimal Balance(int merchantRefId) => Stubs.Store.Table<ShadowBalance>().Single(b => b.MerchantRefId == merchantRefId).Balance;
            Assert.Equal(2500m, Balance(2));
            Assert.Equal(2500m, Balance(1));

            new ValidateShadowBalance().FailBalance(req, cafe.MerchantRefId);   // the job ShadowBalanceFail enqueues
            Assert.Equal(0m, Balance(2));
        }
    }
}
