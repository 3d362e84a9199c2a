/*
 * Keeps a per-merchant shadow balance with daily and monthly running totals, checked against the
 * merchant's transaction limits and maximum balance. UpdateShadowBalance loads or creates the row
 * and rolls the totals over on a new day. Then, by MethodId, it reverses a move, only checks, or
 * checks and moves, using Move, CheckBalance and CheckLimits. The row is saved on every path.
 */
using System;
using System.Linq;
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Message.Framework.core;

namespace PBL.DBHelper
{
    public static class ShadowBalanceDBHelper
    {
        /// <summary>
        /// Checks the merchant's limits and moves its shadow balance: a purchase credits it (running CR and CR count),
        /// a refund debits it (running DR) and needs the balance to cover it. ValidateShadowBalanceAndCheckLimit checks
        /// without moving. UpdateBalance for a failed transaction (no TrxnId) takes back the earlier move; for a
        /// successful one (with its TrxnId) the move stands. Running totals restart each day.
        /// </summary>
        public static UpdateShadowBalance UpdateShadowBalance(ShadowBalanceReq request)
        {
            // The lock serializes calls in this process, so two requests cannot read the same
            // balance and overwrite each other's save.
            lock (typeof(ShadowBalanceDBHelper))
            {
                var today = DateTime.Now.Date;
                var balance = Stubs.Store.Table<ShadowBalance>().FirstOrDefault(b => b.MerchantRefId == request.MerchantRefId)
                    ?? new ShadowBalance { MerchantRefId = request.MerchantRefId, RunningDate = today };
                // A row last moved on the final day of one month and used on the first of the next
                // resets both daily and monthly totals; a later day in the same month resets only
                // the daily ones.
                if (balance.RunningDate != today)
                {
                    balance.RunningCR = balance.RunningDR = 0;
                    balance.RunningCRCount = 0;
                    if (balance.RunningDate.Month != today.Month || balance.RunningDate.Year != today.Year)
                    {
                        balance.MonthlyRunningCR = 0;
                    }
                    balance.RunningDate = today;
                }

                // Old and Current values are taken before any move, and the New values and
                // CurrentBalance after it. TrxnStatus stays true for UpdateBalance calls.
                var result = new UpdateShadowBalance
                {
                    OldBalance = balance.Balance,
                    CurrentRunningCR = balance.RunningCR,
                    CurrentRunningDR = balance.RunningDR,
                    CurrentRunningCRCount = balance.RunningCRCount,
                    TrxnStatus = true
                };
                bool isRefund = request.TrxnAction == (int)ProcessingCode.Transaction.Refund;
                decimal amount = request.TrxnAmount;

                // An UpdateBalance that carries a TrxnId makes no move, but the row is still
                // saved, which keeps any day rollover.
                if (request.MethodId == (int)OperationIds.UpdateBalance && request.TrxnId == null)
                {
                    Move(balance, isRefund, amount, -1);
                }
                else if (request.MethodId != (int)OperationIds.UpdateBalance)
                {
                    // A refund only needs enough balance, while a purchase must pass the merchant
                    // limits; a null code means it passed.
                    result.TransactionLimitStatus = isRefund ? CheckBalance(balance, amount) : CheckLimits(request, balance, amount);
                    result.TrxnStatus = result.TransactionLimitStatus == null;
                    if (result.TrxnStatus && request.MethodId == (int)OperationIds.ValidateShadowBalanceAndUpdateBalance)
                    {
                        Move(balance, isRefund, amount, 1);
                    }
                }

                Stubs.Store.Save(balance);
                result.CurrentBalance = balance.Balance;
                result.NewRunningCR = balance.RunningCR;
                result.NewRunningDR = balance.RunningDR;
                result.NewRunningCRCount = balance.RunningCRCount;
                return result;
            }
        }

        /// <summary>Credits a purchase or debits a refund; a sign of -1 takes the move back.</summary>
        private static void Move(ShadowBalance balance, bool isRefund, decimal amount, int sign)
        {
            amount *= sign;
            if (isRefund)
            {
                // With sign -1 the amount is negated, so reversing a refund of 20 adds 20 back to
                // Balance and takes 20 off RunningDR.
                balance.Balance -= amount;
                balance.RunningDR += amount;
            }
            else
            {
                balance.Balance += amount;
                balance.RunningCR += amount;
                balance.MonthlyRunningCR += amount;
                // The count steps by the sign and is held at 0, so reversing a purchase on a fresh
                // day leaves it at 0 rather than -1.
                balance.RunningCRCount = Math.Max(0, balance.RunningCRCount + sign);
            }
        }

        private static int? CheckBalance(ShadowBalance balance, decimal amount)
        {
            // A balance equal to the amount passes; for example, a balance of 50 and a refund of
            // 60 give -1.
            return balance.Balance < amount ? (int?)(-1) : null;
        }

        private static int? CheckLimits(ShadowBalanceReq request, ShadowBalance balance, decimal amount)
        {
            var limit = Stubs.Store.Table<MerchantTransactionLimit>().FirstOrDefault(l => l.MerchantRefId == request.MerchantRefId);
            if (limit != null)
            {
                // A limit of 0 or below is switched off. The first failing check wins, in this
                // order: minimum, maximum, daily count, daily amount, monthly amount.
                if (limit.MinTxnAmount > 0 && amount < limit.MinTxnAmount)
                    return (int)OperationResults.MinTransactionLimit;
                if (limit.MaxTxnLimit > 0 && amount > limit.MaxTxnLimit)
                    return (int)OperationResults.MaxTransactionLimit;
                // With DailyCountLimit 5 and five purchases already counted today, a sixth fails.
                if (limit.DailyCountLimit > 0 && balance.RunningCRCount + 1 > limit.DailyCountLimit)
                    return (int)OperationResults.ReachedMaxCountTransactionDaily;
                if (limit.DailyLimitAmount > 0 && balance.RunningCR + amount > limit.DailyLimitAmount)
                    return (int)OperationResults.ReachedMaxAmountTransactionDaily;
                if (limit.MonthlyLimitAmount > 0 && balance.MonthlyRunningCR + amount > limit.MonthlyLimitAmount)
                    return (int)OperationResults.ReachedMaxAmountTransactionMonthly;
            }
            // A missing AMS balance row counts as a limit of 0, meaning no maximum, and
            // ExcludeBalanceLimit skips the check. For example, a limit of 1000, a balance of 900
            // and an amount of 150 exceed it.
            var maxBalanceLimit = AMSBalanceDBHelper.GetMerchantAMSBalance(request.MerchantRefId)?.MaxBalanceLimit ?? 0;
            if (!request.ExcludeBalanceLimit && maxBalanceLimit > 0 && balance.Balance + amount > maxBalanceLimit)
                return (int)RemainingBalanceValidation.MerchantMaximumBalanceLimitWouldExceed;
            return null;
        }
    }
}
