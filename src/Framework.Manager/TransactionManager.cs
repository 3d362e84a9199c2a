using System;
using System.Linq;
using Common.DbPropertyLayer;
using Framework.Core;
using PBL.Utilities;

namespace Framework.Manager
{
    public static class TransactionManager
    {
        /// <summary>The bank's acquirer fee for the transaction type: a percent of the amount plus a flat fee in the
        /// currency's major unit, in piasters.</summary>
        public static decimal? GetAcquirerFees(decimal trxnAmount, long bankId, int transactionType, int decimalFraction)
        {
            var fee = Stubs.Store.Table<AcquirerFee>().FirstOrDefault(f => f.BankId == bankId && f.TransactionTypeId == transactionType)
                ?? Stubs.Store.Table<AcquirerFee>().FirstOrDefault(f => f.BankId == bankId && f.TransactionTypeId == null);
            if (fee == null)
            {
                return 0;
            }
            return decimal.Round(trxnAmount * fee.Percent / 100m + AmountConverter.ConvertToPiaster(fee.Flat, decimalFraction), 0);
        }

        /// <summary>What the merchant is owed for the transaction: the amount with tip and fee, less the acquirer fee
        /// and the MDR; a refund owes the amount back.</summary>
        public static decimal? CalcNetSettlement(int txnTypeId, decimal amount, decimal? tipAmount, decimal? feeAmount, decimal? acqFees, decimal? mdrValue, long bankId)
        {
            bool isRefund = CacheManager.Instance.TransactionTypesList?.FirstOrDefault(t => t.TransactionTypeId == txnTypeId)?.IsRefund ?? false;
            decimal gross = amount + tipAmount.GetValueOrDefault() + feeAmount.GetValueOrDefault();
            decimal charges = Math.Abs(acqFees.GetValueOrDefault()) + Math.Abs(mdrValue.GetValueOrDefault());
            return isRefund ? -gross - charges : gross - charges;
        }
    }
}
