/*
 * Checks and updates a merchant's shadow balance for one request, turns the result into a
 * response, and writes an audit row in the background. ExecuteOperation calls
 * ValidateShadowBalance. That method first stores the currency's decimal places on the request,
 * then runs the database update, then starts StoreShadowBalanceAudit on a thread-pool task that is
 * not awaited. The audit text is built by ComposeAuditMessage from the update result and the same
 * request object, so DecimalPlace must already be set when that task runs.
 */
using System;
using Framework.Definitions.BaseService;
using Framework.Manager;
using Common.Message;
using Common.Message.BalanceManagement;
using Common.Message.Framework.core;
using Common.Message.UserManagement;
using Common.DbPropertyLayer;
using PBL.DBHelper;
using Common.Constants;
using Utilities = PBL.Utilities;

namespace Framework.Core
{
    public class BalanceManagement<T, R> : PBLOperationBase<T, R> where T : ShadowBalanceReq, new() where R : ShadowBalanceRes, new()
    {
        public override R ExecuteOperation(T requestParameter)
        {
            R responseParameter = new R();
            var shadowBalance = ValidateShadowBalance(requestParameter);
            // A null update result skips both branches, so IsValid and the running totals keep
            // their defaults while Success is still set below.
            if (shadowBalance != null && !shadowBalance.TrxnStatus)
            {
                //Insufficient Balance
                responseParameter.IsValid = false;
                responseParameter.MWActionCode = Convert.ToString(2);
                responseParameter.TransactionLimitStatus = shadowBalance.TransactionLimitStatus;
                // Only the merchant maximum-balance status gets its own message; every other
                // failing status is reported as insufficient balance.
                if (shadowBalance.TransactionLimitStatus == (int)RemainingBalanceValidation.MerchantMaximumBalanceLimitWouldExceed)
                    responseParameter.MWMessage = MwServerConstants.MerchantMaxBalanceLimitExceeded;
                else
                    responseParameter.MWMessage = GetErrorMessage(ErrorMessagesEnum.InsufficientBalance);
            }
            else if (shadowBalance != null)
            {
                // On acceptance the response carries the totals after the update (the New*
                // values), not the old ones that the audit also records.
                responseParameter.IsValid = true;
                responseParameter.CurrentRunningDR = shadowBalance.NewRunningDR;
                responseParameter.CurrentRunningCR = shadowBalance.NewRunningCR;
                responseParameter.CurrentRunningCRCount = shadowBalance.NewRunningCRCount;
            }
            // Success reports that the operation ran, not that the balance was accepted; a
            // rejection still returns Successful with IsValid false.
            responseParameter.Success = Definitions.SuccessEnum.Successful;
            return responseParameter;
        }

        private Common.DbPropertyLayer.UpdateShadowBalance ValidateShadowBalance(T requestParameter)
        {
            // DecimalPlace is written onto the request here because ComposeAuditMessage, running
            // later on another task, converts every amount with it.
            requestParameter.DecimalPlace = CurrencyManagement.GetDecimalFraction(requestParameter.CurrencyId);
            Common.DbPropertyLayer.UpdateShadowBalance result = ShadowBalanceDBHelper.UpdateShadowBalance(requestParameter);
            if (result != null)
                System.Threading.Tasks.Task.Run(() =>
                {
                    StoreShadowBalanceAudit(result, requestParameter);
                });
            return result;
        }

        public void StoreShadowBalanceAudit(Common.DbPropertyLayer.UpdateShadowBalance shadowBalance, T requestParameter)
        {
            try
            {
                ShadowBalanceAudit shadowBalanceAudit = new ShadowBalanceAudit();
                shadowBalanceAudit.MerchantRefId = requestParameter.MerchantRefId;
                // CreateDate uses the server's local time.
                shadowBalanceAudit.CreateDate = DateTime.Now;
                shadowBalanceAudit.MethodId = requestParameter.MethodId;
                shadowBalanceAudit.TransactionTypeId = requestParameter.TransactionType;
                shadowBalanceAudit.AuditMessage = ComposeAuditMessage(shadowBalance, requestParameter);
                // OriginalTrxnId is left unset when the request carries no transaction id.
                if (requestParameter.TrxnId != null)
                    shadowBalanceAudit.OriginalTrxnId = requestParameter.TrxnId;
                ShadowBalanceAuditDBHelper.ShadowBalanceAuditInsert(shadowBalanceAudit);
            }
            catch (Exception ex)
            {
                LogManager.LogException(ex);
                throw ex;
            }
        }

        private string ComposeAuditMessage(Common.DbPropertyLayer.UpdateShadowBalance shadowBalance, T requestParameter)
        {
            System.Text.StringBuilder shadowBalanceAuditMessage = new System.Text.StringBuilder();
            shadowBalanceAuditMessage.Append("TerminalId: " + requestParameter.TerminalId);
            // Each amount is held in minor units and converted with the request's DecimalPlace,
            // while the two CR counts are written unconverted. Old values come from the Current*
            // fields and new ones from the New* fields of the same result.
            shadowBalanceAuditMessage.Append(", Merchant Old Balance: " + Utilities.AmountConverter.ConvertFromPiaster(shadowBalance.OldBalance, requestParameter.DecimalPlace));
            shadowBalanceAuditMessage.Append(", Old Running CR: " + Utilities.AmountConverter.ConvertFromPiaster(shadowBalance.CurrentRunningCR, requestParameter.DecimalPlace));
            shadowBalanceAuditMessage.Append(", Old Running CR Count: " + shadowBalance.CurrentRunningCRCount);
            shadowBalanceAuditMessage.Append(", Old Running DR: " + Utilities.AmountConverter.ConvertFromPiaster(shadowBalance.CurrentRunningDR, requestParameter.DecimalPlace));
            shadowBalanceAuditMessage.Append(", Merchant New Balance: " + Utilities.AmountConverter.ConvertFromPiaster(shadowBalance.CurrentBalance, requestParameter.DecimalPlace));
            shadowBalanceAuditMessage.Append(", New Running CR: " + Utilities.AmountConverter.ConvertFromPiaster(shadowBalance.NewRunningCR, requestParameter.DecimalPlace));
            shadowBalanceAuditMessage.Append(", New Running CR Count: " + shadowBalance.NewRunningCRCount);
            shadowBalanceAuditMessage.Append(", New Running DR: " + Utilities.AmountConverter.ConvertFromPiaster(shadowBalance.NewRunningDR, requestParameter.DecimalPlace));
            // The transaction amount is left out when it is zero or negative, and the net amount
            // only when it is null, so the text ends with none, one or both of them.
            if (requestParameter.TrxnAmount > 0)
                shadowBalanceAuditMessage.Append(", TransactionAmount: " + Utilities.AmountConverter.ConvertFromPiaster(requestParameter.TrxnAmount, requestParameter.DecimalPlace));
            if (requestParameter.TrxnNetAmount != null)
                shadowBalanceAuditMessage.Append(", TransactionNetAmount: " + Utilities.AmountConverter.ConvertFromPiaster(requestParameter.TrxnNetAmount, requestParameter.DecimalPlace));
            return shadowBalanceAuditMessage.ToString();
        }
    }
}
