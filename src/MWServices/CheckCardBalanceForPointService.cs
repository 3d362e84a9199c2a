/*
 * Queries a card's loyalty-point balance on the bank's points host and works out how a payment
 * could be split between points and the card. ExecuteInternal resolves the host configured for
 * points on the merchant's bank and requires it to use the ADCBTouchPoint format. It also requires
 * the merchant to have a touch-point sub-merchant id and name. It then sends a BALANCE request
 * built by the message adapter from the PAN, expiry and holder name, and parses the JSON reply
 * into BalanceRes. From the point value, the transaction amount and the tip, it fills the split
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Constants;
using Common.Exceptions;
using Common.Message;
using Common.Message.CubeMessages;
using Common.Message.CubeMessages.PayLink;
using Common.Message.IntegrationMessages;
using Common.Message.IntegrationMessages.RENMETECCustomerAccounts;
using Common.Message.IntegrationMessages.ADCBTouchPoints;
using Framework.Definitions.BaseService;
using Framework.Definitions.Communicators;
using Framework.Interfaces.Adapters;
using Framework.Manager;
using PBL.HostsCommunicatorEngine;
using Newtonsoft.Json;
using PBL.DBHelper;
using Common.DbPropertyLayer;
using PBL.Utilities;
using static PBL.Adapters.MessagesAdapter;

namespace Framework.Core
{
    /// <summary>
    /// Closes the generic service over its own request and response types.
    /// </summary>
    public class CheckCardBalanceForPointService : CheckCardBalanceForPointService<CheckCardBalanceForPointReq, CheckCardBalanceForPointRes>
    { }

    public class CheckCardBalanceForPointService<T, R> : PayLinkOperationBase<T, R> where T : CheckCardBalanceForPointReq, new() where R : CheckCardBalanceForPointRes, new()
    {
        /// <summary>
        /// Every missing field is added to errors, so one call reports all four rather than
        /// stopping at the first.
        /// </summary>
        protected override void CheckRequiredFields(T requestParameter)
        {
            if (string.IsNullOrWhiteSpace(requestParameter.PAN))
            {
                errors.Add(MwServerConstants.PAN);
            }
            if (string.IsNullOrWhiteSpace(requestParameter.CardHolderName))
            {
                errors.Add(MwServerConstants.CardHolderName);
            }
            if (string.IsNullOrWhiteSpace(requestParameter.DateExpiration))
            {
                errors.Add(MwServerConstants.DateExpiration);
            }
            if (string.IsNullOrWhiteSpace(requestParameter.AmountTrxn))
            {
                errors.Add(MwServerConstants.AmountTrxn);
            }
        }
        
        protected override string GetRequestForLog(T requestParameter)
        {
            string result = string.Empty;
            // The PAN is masked only for the serialized copy and then restored, because
            // ExecuteInternal later sends the real PAN from the same request object to the host.
            string originalPAN = requestParameter.PAN;
            if (!string.IsNullOrWhiteSpace(requestParameter.PAN))
            {
                result = requestParameter.PAN.MaskCard();
                requestParameter.PAN = result;
            }
            string requestLog = JsonConvert.SerializeObject(requestParameter);
            requestParameter.PAN = originalPAN;
            return requestLog;
        }

        protected override void ExecuteInternal(T requestParameter, R responseParameter)
        {
            // A merchant without a BankId is looked up with bank id 0.
            var bankConfiguration = CacheManager.Instance.GetBankConfiguration(requestMerchant.BankId.GetValueOrDefault());
            if (!bankConfiguration.HostRefIdForPoints.HasValue)
            {
                throw new SystemException(MwServerConstants.PointNotConfigureInBank);
            }
            // The first host in the list whose HostRefId matches is used.
            var hostConfiguration = MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(s => s.HostRefId == bankConfiguration.HostRefIdForPoints.Value);
            if (hostConfiguration == null)
            {
                throw new SystemException(MwServerConstants.HostNotExist);
            }

            if (hostConfiguration.MessageFormat != Common.Constants.MessageFormat.ADCBTouchPoint)
            {
                throw new PBLSystemException(MwServerConstants.InValidHostForPoint);
            }
            string subMerchantId = null;
            string subMerchantName = null;
            if (requestMerchant.TouchPointAccountId.HasValue)
            {
                var accnt = TouchPointAccountDBHelper.GetTouchPointAccount(requestMerchant.TouchPointAccountId.Value);
                subMerchantId = accnt?.SubMerchantId;
                subMerchantName = accnt?.SubMerchantName;
            }
            // A missing touch-point account and an account with a blank id or name all end in the
            // same error.
            if (string.IsNullOrWhiteSpace(subMerchantId) || string.IsNullOrWhiteSpace(subMerchantName))
            {
                throw new PBLSystemException(MwServerConstants.InValidHostForPoint);
            }
            responseParameter.HostID = hostConfiguration.HostID;
            var msgAdapter = PBL.Adapters.MessagesAdapter.CreateAdapter(hostConfiguration.MessageType, hostConfiguration.MessageFormat);
            msgAdapter.IsWebRequest = true;
            msgAdapter.TransactionMerchant = requestMerchant;
            msgAdapter.TransactionTerminal = requestTerminal;
            msgAdapter.MerchantChannel = merchantChannel;
            SharedReq adaptData = new SharedReq() { merchantId = hostConfiguration.TPMerchantId, merchantName = hostConfiguration.TPMerchantName, subMerchantId = subMerchantId, subMerchantName = subMerchantName };
            msgAdapter.AdditionalData = adaptData;
            msgAdapter.TransactionTypeId = (int)ADCBTouchPointConstants.TrasnactionType.BALANCE;
            msgAdapter.StoreId = hostConfiguration.TPEncryptionKey;
            // Only card identity goes into the balance request; the amounts are used afterwards
            // for the local split.
            var externalReq = msgAdapter.ConvertToExternalRequest(new ExecuteTransactionReq() { PAN = requestParameter.PAN, DateExpiration = requestParameter.DateExpiration, CardHolderName = requestParameter.CardHolderName }, hostConfiguration.MessageFormat);
            ExternalRequest = externalReq.ToString();
            PBL.HostsCommunicatorEngine.ADCBTouchPointsConfigurations configurations = new PBL.HostsCommunicatorEngine.ADCBTouchPointsConfigurations() { ADCBTouchPointsTransactionType = ADCBTouchPointConstants.TrasnactionType.BALANCE };
            configurations.IsWebRequest = true;
            configurations.SubMerchantId = subMerchantId;
            configurations.SubMerchantName = subMerchantName;
            var externalResponse = hostConfiguration.SendMessage(externalReq, configurations);
            BalanceRes balanceRes = null;
            if (externalResponse != null)
            {
                // The reply is cast to SharedRes<object>, and its ResponseStr holds the JSON that
                // becomes BalanceRes.
                var result = (SharedRes<object>)externalResponse;
                ExternalResponse = externalResponse.ToString();
                balanceRes = JsonConvert.DeserializeObject<BalanceRes>(result.ResponseStr);
            }
            // An empty or incomplete reply raises an error only when AllowAnonymous is true;
            // otherwise the call succeeds with no point data filled in.
            if (balanceRes == null || balanceRes.success == null || balanceRes.response == null)
            {
                if (AllowAnonymous)
                {
                    throw new PBLSystemException(MwServerConstants.ErrorInReadingMessageFromServer);
                }
                responseParameter.Success = true;
            }
            else if (balanceRes.success.ToLower() != bool.FalseString.ToLower())
            {
                responseParameter.TotalTouchPoints = balanceRes.response.totalTouchPoints;
                responseParameter.EquivalentAmount = balanceRes.response.equivalentAmount;
                // All conversions use the decimal places of the bank's default currency, not a
                // currency taken from the request.
                var currencyDecimalPlace = CurrencyManagement.GetDecimalFraction(Convert.ToInt32(SysConfigurationManager.GetDefaultCurrency(requestMerchant.BankId.Value).ParamValue));
                decimal txnAmount = 0.0m;
                // txnAmount is the transaction amount plus any tip, each converted from minor
                // units; a blank field adds nothing.
                if (!string.IsNullOrWhiteSpace(requestParameter.AmountTrxn))
                {
                    txnAmount += AmountConverter.ConvertFromPiaster(Convert.ToDecimal(requestParameter.AmountTrxn), currencyDecimalPlace);
                }
                if (!string.IsNullOrWhiteSpace(requestParameter.TipAmount))
                {
                    txnAmount += AmountConverter.ConvertFromPiaster(Convert.ToDecimal(requestParameter.TipAmount), currencyDecimalPlace);
                }
                long totalTouchPoints = 0L;
                decimal totalEquivalentAmount = 0.0m;
                if (!string.IsNullOrWhiteSpace(responseParameter.TotalTouchPoints))
                {
                    totalTouchPoints = Convert.ToInt64(responseParameter.TotalTouchPoints);
                    responseParameter.TotalTouchPointsFormatted = AmountConverter.FormatAmount(totalTouchPoints, currencyDecimalPlace);
                }
                if (!string.IsNullOrWhiteSpace(responseParameter.EquivalentAmount))
                {
                    totalEquivalentAmount = Convert.ToDecimal(responseParameter.EquivalentAmount);
                    responseParameter.EquivalentAmountFormatted = AmountConverter.FormatAmount(totalEquivalentAmount, currencyDecimalPlace);
                }
                // Points are offered only when both the point value and the total to pay are at
                // least 50 after conversion. For example, a point value of 45 or a total of 40
                // disables paying by points and leaves every split field unset.
                responseParameter.IsAllowPayByPoint = totalEquivalentAmount >= 50 && txnAmount >= 50;
                if (responseParameter.IsAllowPayByPoint)
                {
                    // The whole payment can come from points only when the point value covers the
                    // amount plus the tip.
                    responseParameter.CanPayTotalAmountByPoint = (totalEquivalentAmount >= txnAmount);
                    var txnAmountWithoutTip = AmountConverter.ConvertFromPiaster(Convert.ToDecimal(requestParameter.AmountTrxn), currencyDecimalPlace);
                    var tipAmount = (decimal)0;
                    if (!string.IsNullOrWhiteSpace(requestParameter.TipAmount))
                    {
                        tipAmount = AmountConverter.ConvertFromPiaster(Convert.ToDecimal(requestParameter.TipAmount), currencyDecimalPlace);
                    }
                    if (!responseParameter.CanPayTotalAmountByPoint)
                    {
                        // When points fall short, they go to the base amount first, truncated to
                        // whole units with a floor of 1, and any remaining points go to the tip;
                        // the card pays the rest. For example, point value 80, tip 10 and amount
                        // 100 give 70 from points, tip 10 from points, 30 from card and 0 tip from
                        // card. Point value 55, tip 60 and amount 50 give 1 from points, 54 tip
                        // from points, 49 from card and 6 tip from card.
                        responseParameter.TotalAmountFromPoint = (totalEquivalentAmount - tipAmount - 1) > 1 ? (long)(totalEquivalentAmount - tipAmount) : 1;
                        responseParameter.TotalTipsFormPoint = totalEquivalentAmount - responseParameter.TotalAmountFromPoint <= 0 ? 0 : (totalEquivalentAmount - responseParameter.TotalAmountFromPoint - tipAmount) >= 0 ? tipAmount : (long)(totalEquivalentAmount - responseParameter.TotalAmountFromPoint);
                        responseParameter.TotalAmountFromCard = txnAmountWithoutTip - responseParameter.TotalAmountFromPoint;
                        responseParameter.TotalTipsFromCard = tipAmount - responseParameter.TotalTipsFormPoint;
                    }
                    else
                    {
                        // With enough points, the whole amount and the whole tip are taken from
                        // points, and the card fields stay unset.
                        responseParameter.TotalAmountFromPoint = txnAmountWithoutTip;
                        responseParameter.TotalTipsFormPoint = tipAmount;
                    }
                }
                responseParameter.TotalAmountWithTips = txnAmount;
                // This total is formatted with a fixed two decimal places, while the point values
                // above use the currency's decimal places.
                responseParameter.TotalAmountWithTipsFormatted = AmountConverter.FormatAmount(txnAmount, 2);
                responseParameter.Success = true;
            }
            else
            {
                // An explicit failure throws the host's errorDesc only when AllowAnonymous is
                // true; otherwise the call reports success without point data.
                if (AllowAnonymous)
                {
                    throw new PBLSystemException(balanceRes.response.errorDesc);
                }
                responseParameter.Success = true;
            }
        }
    }
}
