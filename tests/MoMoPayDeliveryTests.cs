/*
 * Tests the MoMo Pay order flow. AddMomoPayMasterTransactions records order 110's shares;
 * recurring jobs send transfers to the MoMo API listener; MoMoPayCallBackManager's listener checks
 * each transfer's status when its pending request falls due. Each test follows the same order:
 * post or trigger a job, run a one-worker Hangfire server until the expected number of pending
 * requests of given kinds appear, make them due at once, then wait for their callback rows and
 * transfer statuses to change. PendingRequests is static and the listener keeps running, so
 * Dispose empties it and waits before stopping the listeners.
 */
using System;
using System.Linq;
using System.Threading;
using Common.Constants;
using Common.DbPropertyLayer;
using Framework.Core;
using Framework.Core.BackgroundJobs;
using Hangfire;
using Newtonsoft.Json.Linq;
using Stubs;
using Xunit;
using CallBackType = Common.Framework.MomoPayCallBackType;

namespace Backend.Tests
{
    /// <summary>Nile Market's order 110: the Bakery's and the Florist's shares, the delivery amounts, the commissions
    /// and the logistic fees, transferred after delivery from the market's wallet.</summary>
    public class MoMoPayDeliveryTests : IDisposable
    {
        /// <summary>
        /// CompleteAfter is zero; CheckWhenDue still waits for each transfer to leave PENDING
        /// before making its check due.
        /// </summary>
        readonly MoMoApiStandIn momo = new MoMoApiStandIn { CompleteAfter = TimeSpan.Zero };
        readonly MerchantNotifyReceiver notify = new MerchantNotifyReceiver();
        readonly PayInterfaceStandIn payInterface = new PayInterfaceStandIn();

        public MoMoPayDeliveryTests()
        {
            MoMoPayTests.Start(momo, notify, payInterface);
            // Started for each test, after MoMoPayTests.Start has started the API and the
            // listeners.
            MoMoPayCallBackManager.StartListner();
        }

        /// <summary>
        /// Wallet MSISDNs: the market pays from the first, and the others receive the shares,
        /// delivery amounts, commissions and logistic fees.
        /// </summary>
        const string Market = "201000000110", Bakery = "201000000111", Florist = "201000000112", Delivery = "201000000113", Commission = "201000000114", Logistics = "201000000115";

        public void Dispose()
        {
            // The listener goes on after the test: let the checks it has started end before the next test's start.
            MoMoPayCallBackManager.PendingRequests.Clear();
            Thread.Sleep(1500);
            momo.Stop();
            notify.Stop();
            payInterface.Stop();
        }

        /// <summary>
        /// In whole units: the bakery's 300 carries 30 delivery, 15 commission and 5 logistic fees,
        /// and the florist's 250 carries 20, 10 and 0. Stored, these become hundredths, so 300
        /// becomes 30000.
        /// </summary>
        static object Order() => new
        {
            HostRefId = 104, BankId = 1, CurrencyCodeId = 818, MasterMerchantMomoPayAccountId = 110, MasterTransactionId = 110, MerchantReference = "order-110",
            MomoPaySubMerchantsData = new
            {
                SubMerchantsData = new[]
                {
                    new { MerchantId = "1000111", TerminalId = "50000111", Amount = 300m, DeliveryAmount = 30m, CommissionAmount = 15m, LogisticFees = 5m },
                    new { MerchantId = "1000112", TerminalId = "50000112", Amount = 250m, DeliveryAmount = 20m, CommissionAmount = 10m, LogisticFees = 0m },
                }
            }
        };

        /// <summary>
        /// Holds share rows together with their delivery and commission rows; a share row is one
        /// whose DeliveryOriginalId is set.
        /// </summary>
        static MomoPaySettelmentAfterDelivery[] Shares() => Stubs.Store.Table<MomoPaySettelmentAfterDelivery>().Where(s => s.MasterTransactionId == 110).ToArray();

        /// <summary>The order is delivered: the transfer job, triggered as its schedule would, pays the sub merchants.</summary>
        void Deliver()
        {
            Api.Post("AddMomoPayMasterTransactions", Order());
            // The job runs at once instead of on its schedule.
            Trigger(nameof(MomoPayTransferAfterDeliveryBgJob));
            // Two transfers wait afterwards, one for each sub merchant.
            RunJobsUntil(2, CallBackType.TransferStatusAfterDeliveryStatus);
        }

        /// <summary>Registers the recurring jobs as the start does and triggers one; the schedule then runs none during the test.</summary>
        static void Trigger(string job)
        {
            // The recurring jobs are registered first so there is a job of that name to trigger;
            // once the run is enqueued, both schedules are removed.
            BackgroundJobHelper.RegisterRecurringJobs();
            RecurringJob.TriggerJob(job);
            RecurringJob.RemoveIfExists(nameof(MomoPayTransferAfterDeliveryBgJob));
            RecurringJob.RemoveIfExists(nameof(MomoPayAutoSettelmentTxnBgJob));
        }

        /// <summary>Runs the background jobs until as many MoMo requests of the kinds wait.</summary>
        static void RunJobsUntil(int count, params CallBackType[] kinds)
        {
            // The server exists only inside this block, and the assertion fails the test if the
            // count is not reached within 20 seconds.
            using (new BackgroundJobServer(new BackgroundJobServerOptions { WorkerCount = 1 }))
            {
                Assert.True(SpinWait.SpinUntil(() => MoMoPayCallBackManager.PendingRequests.Values.Count(p => kinds.Contains((CallBackType)p.CallBackType)) == count, 20000));
            }
        }

        /// <summary>The MoMo API completes each transfer of the kinds; its callback names the transaction, not the request, so
        /// the listener runs the transfer's check when it comes due (here at once).</summary>
        void CheckWhenDue(params CallBackType[] kinds)
        {
            // ToList takes the entries as they are now, so the later waits look at a fixed set.
            var due = MoMoPayCallBackManager.PendingRequests.Where(p => kinds.Contains((CallBackType)p.Value.CallBackType)).ToList();
            Assert.NotEmpty(due);
            foreach (var request in due)
            {
                SpinWait.SpinUntil(() => momo.Status(request.Key.ToString()) != "PENDING", 5000);
                // Setting RunTime to now makes the listener run this check on its next pass
                // instead of at its scheduled time.
                request.Value.RunTime = DateTime.Now;
            }
            // Waits up to 10 seconds for each request's row to leave status 1; the tests then
            // expect 2 after success and 3 after failure.
            Assert.True(SpinWait.SpinUntil(() => due.All(p => Stubs.Store.Table<MomoPayCallBackRequest>().Single(r => r.IdGuid == p.Key).CallBackStatus != 1), 10000));
            // a transfer is Stuck from its sending until its check writes how it ended
            SpinWait.SpinUntil(() => Stubs.Store.Table<MomoPayTransferAfterDeliveryStatus>().All(t => t.Status != MomoPayTransferAfterDeliveryStatusEum.Stuck), 5000);
        }

        MomoPayCallBackRequest[] CallBacks(CallBackType kind) => Stubs.Store.Table<MomoPayCallBackRequest>().Where(r => r.CallBackType == (int)kind).ToArray();

        [Fact]
        public void TransferJobPaysTheSubMerchantsTheirShares()
        {
            Deliver();
            CheckWhenDue(CallBackType.TransferStatusAfterDeliveryStatus);

            Assert.Equal(300m, momo.Balance(Bakery));
            Assert.Equal(250m, momo.Balance(Florist));
            Assert.All(Stubs.Store.Table<MomoPayTransferAfterDeliveryStatus>(), t => Assert.Equal(MomoPayTransferAfterDeliveryStatusEum.Successed, t.Status));
            Assert.All(CallBacks(CallBackType.TransferStatusAfterDeliveryStatus), r => Assert.Equal(2, r.CallBackStatus));
            // Only share rows are checked here; delivery and commission rows wait for their own
            // transfers.
            Assert.All(Shares().Where(s => s.DeliveryOriginalId != null), s => Assert.True(s.IsSettled));
        }

        [Fact]
        public void TransferTheMarketCannotCoverFails()
        {
            var data = Api.Data();
            // Lowered to 100 before UrlFrom reads the data, which is below both the bakery's 300
            // and the florist's 250.
            data["MoMoApiWallet"].Single(w => (string)w["MSISDN"] == Market)["Balance"] = 100;
            momo.UrlFrom(data);   // the market's wallet holds 100 only
            Deliver();
            CheckWhenDue(CallBackType.TransferStatusAfterDeliveryStatus);

            // Nothing moves: the bakery gets 0, the market keeps 100, each callback ends in 3, and
            // each transfer status returns to Pending.
            Assert.Equal(0m, momo.Balance(Bakery));
            Assert.Equal(100m, momo.Balance(Market));
            Assert.All(CallBacks(CallBackType.TransferStatusAfterDeliveryStatus), r => Assert.Equal(3, r.CallBackStatus));
            Assert.All(Stubs.Store.Table<MomoPayTransferAfterDeliveryStatus>(), t => Assert.Equal(MomoPayTransferAfterDeliveryStatusEum.Pending, t.Status));
            Assert.All(Shares(), s => Assert.False(s.IsSettled));
        }

        [Fact]
        public void ASubMerchantsOwnApiUserIsNotLentToTheNextTransfer()
        {
            // The bakery's account row is given its own API user in the store before the order is
            // posted.
            var bakery = Stubs.Store.Table<MomoPayAccount>().Single(a => a.Id == 111);
            bakery.APIUserId = "bakery-api-user";
            bakery.APIUserPassword = "bakery-api-key";
            Deliver();

            // The bakery's transfer uses its own user, while the florist's, which has none, uses
            // the market's, so the bakery's user is not carried over to the next transfer.
            Assert.Equal("bakery-api-user", CallBacks(CallBackType.TransferStatusAfterDeliveryStatus).Single(r => r.MerchantRefId == 111).MomoPayApiUser);
            Assert.Equal("market-api-user", CallBacks(CallBackType.TransferStatusAfterDeliveryStatus).Single(r => r.MerchantRefId == 112).MomoPayApiUser);
        }

        /// <summary>
        /// Expected totals, one row per kind: delivery 30 + 20 = 50, commission 15 + 10 = 25,
        /// logistic 5 + 0 = 5.
        /// </summary>
        [Theory]
        [InlineData(CallBackType.TransferDeliveryAmount, Delivery, 50)]
        [InlineData(CallBackType.TransferCommissionAmount, Commission, 25)]
        [InlineData(CallBackType.TransferLogisticAmount, Logistics, 5)]
        public void AfterTheSharesTheDeliveryCommissionAndLogisticFeesAreTransferred(CallBackType kind, string wallet, int amount)
        {
            Deliver();
            CheckWhenDue(CallBackType.TransferStatusAfterDeliveryStatus);
            RunJobsUntil(5, CallBackType.TransferDeliveryAmount, CallBackType.TransferCommissionAmount, CallBackType.TransferLogisticAmount);   // two delivery amounts, two commissions, one logistic fee
            CheckWhenDue(kind);

            Assert.Equal(amount, momo.Balance(wallet));
            Assert.All(CallBacks(kind), r => Assert.Equal(2, r.CallBackStatus));
            // Only share rows whose transaction has a callback of this kind are checked as
            // settled.
            Assert.All(Shares().Where(s => Stubs.Store.Table<MomoPayCallBackRequest>().Any(r => r.CallBackType == (int)kind && r.TransactionId == s.TransactionId)), s => Assert.True(s.IsSettled));
        }

        [Fact]
        public void DueSaleIsSettledToTheMerchantAndItsCommissionToTheBank()
        {
            // Read before the job runs, because the switch wallet's starting balance comes from
            // the data.
            decimal switchWallet = momo.Balance("201000000009");
            // Settling due sale 120 takes two steps: the transfer to the merchant, then, as a
            // separate job, the commission.
            Trigger(nameof(MomoPayAutoSettelmentTxnBgJob));
            RunJobsUntil(1, CallBackType.TransferSettelment);
            CheckWhenDue(CallBackType.TransferSettelment);
            RunJobsUntil(1, CallBackType.AutoSettelCommisson);
            CheckWhenDue(CallBackType.AutoSettelCommisson);

            // The 100 sale splits into 95 for the bakery and 5 in commission, while the switch
            // wallet pays out the whole 100; the AMS row records it as a withdrawal of -10000 in
            // hundredths.
            Assert.Equal(95m, momo.Balance(Bakery));
            Assert.Equal(5m, momo.Balance(Commission));
            Assert.Equal(switchWallet - 100m, momo.Balance("201000000009"));
            Assert.True(Stubs.Store.Table<MomoPayAutoSettelmentTransactions>().Single(t => t.TransactionId == 120).IsSettled);
            Assert.Contains(Stubs.Store.Table<AMSTransactions>(), a => a.TxnId == 120 && a.IsWithdrawal && a.Amount == -10000m);
            Assert.All(CallBacks(CallBackType.AutoSettelCommisson), r => Assert.Equal(2, r.CallBackStatus));
        }

        [Fact]
        public void RefundTransferToThePayerAfterDeliveryIsCheckedAsAManualRefund()
        {
            Deliver();
            CheckWhenDue(CallBackType.TransferStatusAfterDeliveryStatus);
            long sale = Shares().Single(s => s.MerchantRefId == 111).TransactionId.Value;
            // A payment of 300 out of the bakery's wallet, made with the market's API user; its
            // callback row is then saved by hand as a waiting R2PCallBack of 30000.
            var refund = MoMoPayTests.PayBack(momo, "market-api-user:market-api-key", Bakery, "300");
            Stubs.Store.Save(new MomoPayCallBackRequest { IdGuid = refund, CallBackType = (int)CallBackType.R2PCallBack, CallBackStatus = 1, MerchantRefId = 111, TerminalNodeId = 111, TransactionAmount = 30000, HostRefId = 104, MasterTransactionId = 110 });
            SpinWait.SpinUntil(() => momo.Status(refund.ToString()) != "PENDING", 5000);
            // The check leaves a pending request of kind Transfer, which CheckWhenDue then
            // completes.
            Api.Post("CheckRefundUsingR2pService", new { ReferenceId = refund, HostId = 104, MasterTransactionId = 110, TransactionId = sale, MerchantRefId = 111, TerminalNodeId = 111, TransactionAmount = 30000 });
            CheckWhenDue(CallBackType.Transfer);

            Assert.Equal(0m, momo.Balance(Bakery));
            // The bakery's 300 goes to the payer's wallet, which ends at 800.
            Assert.Equal(800m, momo.Balance("201011111111"));
            Assert.All(CallBacks(CallBackType.Transfer), r => Assert.Equal(2, r.CallBackStatus));
            Assert.Contains(Stubs.Store.Table<MomoPayRefundTxnDetails>(), d => d.TransactionId == sale && d.Stage == (int)Common.Constants.Constants.MOMOPayConstants.OperationStage.ManualRefund && d.Status == 1);
        }

        [Fact]
        public void MasterTransactionIsRecordedWithTheSharesTheDeliveryAndTheCommission()
        {
            // No jobs have run yet, so every transfer status is still Ready.
            var (status, _) = Api.Post("AddMomoPayMasterTransactions", Order());

            Assert.Equal(200, status);
            var shares = Shares().Where(s => s.DeliveryOriginalId != null).ToArray();
            Assert.Equal(new[] { 111, 112 }, shares.Select(s => s.MerchantRefId));
            Assert.Equal(new[] { 30000L, 25000L }, shares.Select(s => s.Amount));
            // Delivery and commission rows are found through the share's DeliveryOriginalId and
            // CommissionOriginalId; a delivery amount of 30 is stored as 3000.
            Assert.Equal(new[] { 3000L, 2000L }, shares.Select(s => Shares().Single(d => d.Id == s.DeliveryOriginalId).Amount));
            Assert.Equal(new[] { 1500L, 1000L }, shares.Select(s => Shares().Single(c => c.Id == s.CommissionOriginalId).Amount));
            Assert.Equal(new[] { 1500m, 1000m }, shares.Select(s => Stubs.Store.Table<MomoPayTransactionCommission>().Single(c => c.TransactionId == s.TransactionId).CommissionAmount));
            Assert.All(Stubs.Store.Table<MomoPayTransferAfterDeliveryStatus>(), t => Assert.Equal(MomoPayTransferAfterDeliveryStatusEum.Ready, t.Status));
            // Runs the notification jobs queued by the post.
            Api.RunJobs();
            Assert.Equal(2, notify.Received.Count(c => (string)JObject.Parse(c.Body)["Amount"] == "30000"));   // the bakery and its aggregator, the market
        }

        [Fact]
        public void AutoSettlementTransactionIsDueAfterItsCategoryGroupsDaysWithItsCommission()
        {
            var (status, _) = Api.Post("AddAutoSettlementTxnService", new { MerchantRefId = 112, TransactionId = 111, MomoPayCommissionAmount = 250m });

            Assert.Equal(200, status);
            var due = Stubs.Store.Table<MomoPayAutoSettelmentTransactions>().Single(t => t.TransactionId == 111);
            Assert.Equal(DateTime.Today.AddDays(3), due.SettelmentDate.Date);   // the florists' category group settles after 3 days
            // The commission given as 250 is stored as 250, while the master transaction's
            // commission of 15 was stored as 1500.
            Assert.Equal(250m, Stubs.Store.Table<MomoPayTransactionCommission>().Single(c => c.TransactionId == 111).CommissionAmount);
        }
    }
}
