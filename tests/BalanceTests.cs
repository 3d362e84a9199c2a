/*
 * Tests of shadow-balance and AMS bookkeeping. Each test calls Api.Start for a freshly seeded
 * store, drives operations through Api.Post or calls the balance classes directly, and reads
 * results back from Stubs.Store tables. Balance moves that the inline comments list as jobs are
 * checked only after Api.RunJobs has run them. Merchant 3 is the shop on terminal 50000012;
 * merchant 2 is the cafe on terminal 50000011, settled by aggregator 1.
 */
using System.Linq;
using Common.DbPropertyLayer;
using Common.Message.BalanceManagement;
using Common.Message.Framework.core;
using Framework.Core;
using Xunit;

namespace Backend.Tests
{
    public class BalanceTests
    {
        /// <summary>
        /// Builds the BalanceManagement body for merchant 3. Action 0 sends TransactionType 1 and
        /// any other action sends type 2, so Credit(20000, 20) goes out as type 2 with action 20.
        /// </summary>
        static object Credit(decimal amount, int action = 0) =>
            new { MethodId = 1, TrxnAction = action, TrxnAmount = amount, MerchantRefId = 3, TerminalId = "50000012", TransactionType = action == 0 ? 1 : 2, CurrencyId = 818, BankId = 1 };

        [Fact]
        public void PurchasesCreditTheShadowBalanceAndKeepRunningTotals()
        {
            Api.Start();
            Api.Post("BalanceManagement", Credit(10000));
            // The second credit's answer carries the running totals: 10000 + 5000 = 15000 over 2
            // credits. The shadow row holds the same 15000.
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
            // 600000 in one transaction is refused by the per-transaction limit, which the answer
            // reports through MWActionCode and TransactionLimitStatus.
            var (_, overLimit) = Api.Post("BalanceManagement", Credit(600000));
            Assert.False((bool)overLimit["IsValid"]);
            Assert.Equal("2", (string)overLimit["MWActionCode"]);
            Assert.Equal((int)Common.Constants.OperationResults.MaxTransactionLimit, (int)overLimit["TransactionLimitStatus"]);

            Api.Post("BalanceManagement", Credit(10000));
            // A refund of 20000 against a 10000 balance is refused, and the balance is left at
            // 10000.
            var (_, refund) = Api.Post("BalanceManagement", Credit(20000, 20));
            Assert.False((bool)refund["IsValid"]);
            Assert.Equal(10000m, Stubs.Store.Table<ShadowBalance>().Single(b => b.MerchantRefId == 3).Balance);
        }

        [Fact]
        public void AMSServiceStoresTheNetAmountAndMovesTheBalance()
        {
            Api.Start();
            var sale = new { Merchant = new { MerchantRefId = 3, MerchantId = 1000003, BankId = 1 }, OriginalTrxnId = 1, TransactionTypeId = 1, TerminalID = "50000012", AmountTrxn = 10000, CurrencyID = 818 };
            Api.Post("AMSService", sale);
            Api.Post("AMSService", sale);   // the same sale again moves nothing
            var (failed, _) = Api.Post("AMSService", new { sale.Merchant, OriginalTrxnId = 2, TransactionTypeId = 999, sale.TerminalID, sale.AmountTrxn, sale.CurrencyID });   // a type that isn't there: nothing stored
            // A type the store doesn't know makes the post fail with status 500.
            Assert.Equal(500, failed);

            // Fees are stored negative: 10000 × 1% = 100 and 10000 × 0.5% = 50, so NetAmount =
            // 10000 − 100 − 50 = 9850.
            var row = Stubs.Store.Table<AMSTransactions>().Single(a => a.TxnId == 1);
            Assert.Equal(-100m, row.MDRCalcValue);   // 1% MDR
            Assert.Equal(-50m, row.AcqFees);         // 0.5% acquirer fee
            Assert.Equal(9850m, row.NetAmount);
            // One row for TxnId 1 and a balance of 9850 rather than 19700 show the repeated sale
            // was booked once.
            Assert.Equal(9850m, Stubs.Store.Table<AMSBalance>().Single(b => b.MerchantRefID == 3).Balance);
            Assert.NotEmpty(Stubs.Store.Table<AMSTransactionsAudit>());
        }

        [Fact]
        public void RefundsMayNotPassTheOriginalAmount()
        {
            Api.Start();
            var original = Stubs.Store.Table<Transaction>().Single(t => t.ID == 1);
            // Each call builds a new refund check against stored transaction 1; TxnAmount is a
            // string.
            ValidateRefundShadowBalanceRes Refund(string amount) =>
                new ValidateRefundShadowBalance().RefundShadowBalanceCheck(new ValidateRefundShadowBalanceReq { Transaction = original, TxnAmount = amount, MessageTypeID = 1 });

            // The three calls run in order against the same original. 20000 is over the sale; 6000
            // passes; 5000 then fails with the multi-refund message, because 6000 + 5000 = 11000
            // is judged against what the first refund left.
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
        public void CheckLimitMovesMerchantAndAggregatorAndFailTakesBothBack()
        {
            Api.Start();
            var cafe = PBL.DBHelper.MerchantDBHelper.GetMerchant(2, false);   // settled by aggregator 1
            var req = new ValidateShadowBalanceReq { CurrentMerchant = cafe, TxnAmount = "2500", TerminalId = "50000011", TxnTypeId = 1, CurrencyId = 818 };

            // The check credits 2500 to the cafe (2) and also to its aggregator (1), and says so
            // through IsShadowUpdated.
            var res = new ValidateShadowBalance().ShadowBalanceCheckLimit(req);

            Assert.True(res.Success);
            Assert.True(res.IsShadowUpdated);
            decimal Balance(int merchantRefId) => Stubs.Store.Table<ShadowBalance>().Single(b => b.MerchantRefId == merchantRefId).Balance;
            Assert.Equal(2500m, Balance(2));
            Assert.Equal(2500m, Balance(1));

            // ShadowBalanceFail is told the shadow was moved, so both reversals run; the balances
            // return to 0 only after Api.RunJobs.
            req.IsShadowUpdated = true;
            new ValidateShadowBalance().ShadowBalanceFail(req);
            Api.RunJobs();   // FailBalance for the cafe and for the aggregator
            Assert.Equal(0m, Balance(2));
            Assert.Equal(0m, Balance(1));
        }
    }
}

namespace Backend.Tests
{
    public class ShadowBalanceSuccessTests
    {
        // An operation of the service's own kind, storing a sale as the operations do.
        class Sale : Framework.Core.PBLOperationBase<ShadowBalanceReq, ShadowBalanceRes>
        {
            /// <summary>
            /// Returns null; the test uses this class only through Store.
            /// </summary>
            public override ShadowBalanceRes ExecuteOperation(ShadowBalanceReq requestParameter) => null;

            /// <summary>
            /// Calls the base's StoreCashTransaction as a purchase and returns the new
            /// transaction's id, which the AMS lookups below key on.
            /// </summary>
            public long Store(long amount, Merchant merchant, Terminal terminal) =>
                StoreCashTransaction(amount, merchant, terminal, transactionType: PBL.Utilities.TransactionTypeLookup.Purchase);
        }

        [Fact]
        public void SaleUnderAnAggregatorStoresBothAMSRowsAndMovesBothBalances()
        {
            var data = Api.Data();
            data["Merchant"].First(m => (int)m["MerchantRefId"] == 2)["IsMoMoPay"] = false;   // a card sale's AMS, not a MoMoPay sale's
            Api.Start(data);
            var cafe = PBL.DBHelper.MerchantDBHelper.GetMerchant(2, false);   // 1% MDR, settled by aggregator 1 (1.5%)
            var txnId = new Sale().Store(10000, cafe, PBL.DBHelper.TerminalDBHelper.GetTerminalByTerminalId(50000011));

            System.Threading.SpinWait.SpinUntil(() => PBL.DBHelper.AMSTransactionsDBHelper.GetAMSTransactionByTxnId(txnId) != null, 10000);   // StoreAMS runs as a task
            Api.RunJobs();   // SuccessBalance, SuccessAggBalance, StoreAggAms

            decimal Shadow(int merchantRefId) => Stubs.Store.Table<ShadowBalance>().Single(b => b.MerchantRefId == merchantRefId).Balance;
            decimal Ams(int merchantRefId) => Stubs.Store.Table<AMSBalance>().Single(b => b.MerchantRefID == merchantRefId).Balance;
            Assert.Equal(10000m, Shadow(2));
            Assert.Equal(10000m, Shadow(1));

            // Traced with 10000: the cafe's row takes the aggregator's 1.5% (150) plus the 50
            // acquirer fee, 10000 − 150 − 50 = 9800, and 9800 is the aggregator's balance. The
            // aggregator's row holds 9850, which matches the cafe's balance.
            var cafeRow = PBL.DBHelper.AMSTransactionsDBHelper.GetAMSTransactionByTxnId(txnId);
            Assert.Equal(-150m, cafeRow.MDRCalcValue);   // the aggregator's MDR on the cafe
            Assert.Equal(9800m, cafeRow.NetAmount);
            Assert.Equal(9850m, Ams(2));                 // less the cafe's own MDR and the acquirer fee
            var aggRow = Stubs.Store.Table<AggAMSTransaction>().Single(a => a.TxnId == txnId);
            Assert.Equal(1, aggRow.MerchantRefID);
            Assert.Equal(9850m, aggRow.NetAmount);
            Assert.Equal(9800m, Ams(1));
            // AggregatorAMSService also refuses an unknown type with 500.
            var (failed, _) = Api.Post("AggregatorAMSService", new { Merchant = new { MerchantRefId = 1, BankId = 1 }, OriginalTrxnId = 2, TransactionTypeId = 999, AmountTrxn = 100 });
            Assert.Equal(500, failed);   // nothing stored
        }

        [Fact]
        public void MaxBalanceLimitRefusesWhatWouldPassIt()
        {
            Api.Start();
            var shop = PBL.DBHelper.MerchantDBHelper.GetMerchant(3, false);
            // 1000 pounds is kept as 100000 piasters. 60000 fits; a further 50000 would make
            // 110000 and is refused.
            new AMSService().UpdateMaxBalanceLimit(3, 1, 1000m);   // pounds, kept in piasters
            ValidateShadowBalanceRes Sell(string amount) => new ValidateShadowBalance().ShadowBalanceCheckLimit(new ValidateShadowBalanceReq { CurrentMerchant = shop, TxnAmount = amount, TerminalId = "50000012", TxnTypeId = 1, CurrencyId = 818 });

            Assert.True(Sell("60000").Success);
            Assert.Equal(Common.Constants.MwServerConstants.MerchantMaxBalanceLimitExceeded, Sell("50000").ErrorMessage);

            // The aggregator service's limit of 2000 (200000 kept the same way) lets the same
            // 50000 through, since 110000 is under it.
            new AggregatorAMSService().UpdateMaxBalanceLimit(3, 2000m);
            Assert.True(Sell("50000").Success);
        }
    }
}
