/*
 * Reports whether a Benefit payment identified by an ExtraInfo string went through, and releases
 * the shadow balance when it did not. A stored transaction matching ExtraInfo yields its date,
 * total amount, references and paid flag. It also yields the payer name from the invoice service
 * when its OrderId is numeric. With no transaction, ExtraInfo is read as a GUID to find a recorded
 * Benefit error. If none exists, the payment is reported as canceled and ShadowBalanceFail is
 * queued as a Hangfire job with the merchant loaded at the start.
 */
using System;
using Framework.Definitions.BaseService;
using Framework.Definitions.Communicators;
using Framework.Manager;
using Common.Exceptions;
using Common.Message.BalanceManagement;
using Common.Message.CubeMessages.PayLink;
using Common.Message.IntegrationMessages.Invoice;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using Common.DbPropertyLayer;
using Common.Constants;
using PBL.Utilities;

namespace Framework.Core
{
    public class CheckBenefitTxnStatusService : CheckBenefitTxnStatusService<CheckBenefitTxnStatusReq, CheckBenefitTxnStatusRes>
    { }

    public class CheckBenefitTxnStatusService<T, R> : PayLinkOperationBase<T, R> where T : CheckBenefitTxnStatusReq, new() where R : CheckBenefitTxnStatusRes, new()
    {
        /// <summary>
        /// Set only when the request has a MerchantId; otherwise it stays null and is passed as
        /// null into the queued job.
        /// </summary>
        Merchant transactionMerchant = null;
        protected override void ExecuteInternal(T requestParameter, R responseParameter)
        {
            // ExtraInfo is required because it is both the transaction lookup key and, when no
            // transaction exists, the GUID for the error lookup.
            if (string.IsNullOrWhiteSpace(requestParameter.ExtraInfo))
            {
                throw new PBLSystemException(MwServerConstants.InvalidRequest);
            }
            if (!string.IsNullOrWhiteSpace(requestParameter.MerchantId))
                transactionMerchant = MerchantDBHelper.GetMerchantByMerchantId(Convert.ToDecimal(requestParameter.MerchantId));
            Transaction paymentTransaction = TransactionDBHelper.GetTransactionByExtraInformation(requestParameter.ExtraInfo);
            if (paymentTransaction != null)
            {
                if (!string.IsNullOrWhiteSpace(paymentTransaction.OrderId))
                {
                    int orderId = 0;
                    // A non-numeric OrderId skips the invoice call and leaves PayerName unset.
                    if (int.TryParse(paymentTransaction.OrderId, out orderId))
                    {
                        OrderDetailsInqExternalReq orderDetailsInqExternalReq = new OrderDetailsInqExternalReq() { OrderId = orderId };
                        var orderResult = InvoiceCloudCommunicator.Instance.SendRequest<OrderDetailsInqExternalRes>(orderDetailsInqExternalReq, InvoiceCloudCommunicatorServices.OrderDetailsInqExternal, RequestLanguage);
                        if (orderResult != null)
                        {
                            responseParameter.PayerName = orderResult.PayerName;
                        }
                    }
                }
                responseParameter.Date = paymentTransaction.Date;
                // A null Date formats the default DateTime value rather than failing.
                responseParameter.TxnDate = Convert.ToString(paymentTransaction.Date.GetValueOrDefault().ToString("yyMMddHHmmss"));
                // Fee and tip count as 0 when null; for example, Amount 1000, FeeAmount 25 and
                // TipAmount null give AmountTrxn 1025.
                responseParameter.AmountTrxn = Convert.ToInt32((object)paymentTransaction.Amount) + Convert.ToInt32(paymentTransaction.FeeAmount.GetValueOrDefault()) + Convert.ToInt32(paymentTransaction.TipAmount.GetValueOrDefault());
                responseParameter.SystemTxnId = Convert.ToString(paymentTransaction.ID);
                responseParameter.SystemReference = paymentTransaction.ID;
                responseParameter.PaidThrough = SupportChannel.MobilePOS.ToString();
                responseParameter.MerchantReference = paymentTransaction.URN;
                // The RRN takes precedence over ExternalReceiptNo, and the chosen value is written
                // to both NetworkReference and ExternalTxnId.
                responseParameter.NetworkReference = responseParameter.ExternalTxnId = paymentTransaction.RRN != null ? paymentTransaction.RRN.ToString() : paymentTransaction.ExternalReceiptNo;
                // IsPaid is true only when a response code is present and equals Approved.
                responseParameter.IsPaid = paymentTransaction.ResponseCode.HasValue && paymentTransaction.ResponseCode.Value == (int)TransactionResult.Approved;
                responseParameter.Success = true;
            }
            else
            {
                // new Guid throws FormatException if ExtraInfo is not in GUID format.
                var benefitError = BenefitErrorDBHelper.GetBenefitError(new Guid(requestParameter.ExtraInfo));
                if (benefitError != null)
                {
                    responseParameter.Message = benefitError.Error;
                    responseParameter.Success = false;
                }
                else
                {
                    responseParameter.Message = "Transaction was canceled by user.";
                    responseParameter.Success = false;
                    // Hangfire stores the call's arguments and runs it later, outside this
                    // request, so the merchant and amounts travel as arguments rather than through
                    // this instance's state.
                    Hangfire.BackgroundJob.Enqueue(() => ShadowBalanceFail(transactionMerchant, requestParameter.TerminalId, requestParameter.Amount, requestParameter.Currency));
                }
            }
        }

        public void ShadowBalanceFail(Merchant merchant, string terminalId, string amount, string currency)
        {
            try
            {
                // The currency string is parsed as an integer id to look up its decimal places,
                // which then convert the decimal amount string into minor units for the request.
                var decimalPlace = CurrencyManagement.GetDecimalFraction(Convert.ToInt32(currency));
                ValidateShadowBalance validateShadow = new ValidateShadowBalance();
                var validateShadowBalanceReq = new ValidateShadowBalanceReq()
                {
                    CurrentMerchant = merchant,
                    TxnAmount = AmountConverter.ConvertToPiaster(Convert.ToDecimal(amount), decimalPlace).ToString(),
                    TerminalId = terminalId,
                    TxnTypeId = 40,
                    IsShadowUpdated = true,
                    CurrencyId = Convert.ToInt32(currency)
                };
                var validateResult = validateShadow.ShadowBalanceFail(validateShadowBalanceReq);
            }
            catch (Exception ex)
            {
                LogManager.LogException(ex);
                // The exception is logged before it is rethrown, so the job's failure is recorded
                // both in the log and by Hangfire.
                throw ex;
            }
        }
    }
}
