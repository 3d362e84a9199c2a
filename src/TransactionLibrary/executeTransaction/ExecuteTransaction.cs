/*
 * Runs the pre-execution checks for a transaction request before the main operation executes. Each
 * check is gated on the shared isRequestValid flag, so the first failing check stops all later
 * ones. The checks also fill shared state: decimalFraction, currCommunicationLog, bankId, IsRefund
 * and the merchant channel's 3-D Secure flag, which later steps read. Any exception is recorded
 * and marks the request invalid instead of propagating.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.DbPropertyLayer.LocalPropertyLayerManager;
using Common.Exceptions;
using Common.Message.CubeMessages;
using Common.Message.Framework.core;
using Common.Message.Framework.manager;
using Utilities = PBL.Utilities;
using Framework.Interfaces;
using Framework.Manager;
using Newtonsoft.Json;
using PBL.Utilities;
using System;
using System.Linq;
using System.Transactions;
using Common.Message.Framework.manager.Merchant;
using Common.Message.Framework.manager.TransactionType;
using Framework.Definitions;
using Common.Message.CubeMessages.Host;
using MeezaDigitalIntegrationAdapter.QRParser;
using System.Web.Script.Serialization;
using Common.Message.Framework.CVV;
using Hangfire;
using MeezaDigitalIntegrationAdapter.QRParser.Abstractions;
using Common.Message.Framework.manager.User;
using Common.Message.Framework.manager.InvoiceHeader;
using Common.Message.Framework.manager.Mobile;
using Common.Message.Framework.manager.Transactions;
using Common.Message.Framework.manager.PostPay;
using Common.Message.Framework.manager.VoucherDiscount;
using Common.Message.Framework.manager.VoucherSetting;
using Common.Message.Framework.manager.MerchantCharge;

namespace Framework.Core
{
    public partial class ExecuteTransaction<T, R> : CubeOperationBase<T, R>
        where T : ExecuteTransactionReq, new()
        where R : ExecuteTransactionRes, new()
    {
        protected override void BeforeExecute(T requestParameter, R responseParameter)
        {
            try
            {
                // The decimal fraction for the transaction currency is resolved first because the
                // 3-D Secure amount conversion below depends on it.
                decimalFraction = CurrencyManagement.GetDecimalFraction(Convert.ToInt32((requestParameter).CurrencyCodeTrxn));

                    #region Validate Request Replay
                    // Replay checking is skipped for anonymous operations and when the request was
                    // already invalid on entry.
                    if (isRequestValid && !AllowAnonymous)
                    {
                        isRequestValid = ValidateRequestReplay(requestParameter.CardAcceptorTerminalID, requestParameter.DateTimeLocalTrxn, currCommunicationLog);
                    }
                    #endregion

                    #region Write CommunicationLog

                    if (isRequestValid)
                    {
                        // Sets currCommunicationLog, which the hash and terminal checks below take
                        // as an argument.
                        isRequestValid = LogInternalRequest(requestParameter, out currCommunicationLog);
                    }
                    #endregion

                    #region Validate Secure Hash
                    // Web requests bypass the hash check, and the check also runs only when the
                    // SecureHashEnabled configuration parameter is on.
                    if (isRequestValid && !requestParameter.IsWebRequest)
                    {
                        if (SysConfigurationManager.GetConfParamBool(ConfParameterConstants.SecureHashEnabled))
                        {
                            isRequestValid = ValidateRequestSecureHash(requestParameter, currCommunicationLog);
                        }
                    }
                    #endregion

                    #region Validate TerminalWithMerchant
                    if (isRequestValid)
                {
                    // On success this also yields bankId through the out parameter.
                    isRequestValid = ValidateTerminalWithMerchant(requestParameter, currCommunicationLog, out bankId);
                }
                if (isRequestValid)
                {
                    if (CheckSystemMode)
                    {
                        // Codes are compared as integers converted back to strings, so differently
                        // padded values match, for example "003000" and "3000" both become "3000";
                        // a non-numeric code throws and ends in the catch below.
                        var transactionType = CacheManager.Instance.TransactionTypesList.FirstOrDefault(x =>
                                Convert.ToInt32(x.ProcessingCode).ToString() == Convert.ToInt32((requestParameter).ProcessingCode).ToString() &&
                                Convert.ToInt32(x.MessageTypeID).ToString() == Convert.ToInt32((requestParameter).MessageTypeID).ToString());

                        // If no transaction type matches, IsRefund keeps its previous value.
                        if (transactionType != null)
                            IsRefund = transactionType.IsRefund;

                        ValidateSystemMode(RequestLanguage, transactionMerchant);
                    }
                }
                #endregion

                #region Validate Merchant 3dSecure
                if (isRequestValid && merchantChannel != null)
                {
                    // The amount-based 3-D Secure rule applies only in the Staging environment and
                    // only when the request allows it.
                    if (Common.Constants.Resources.PBL_App_GlobalResources.EnvironmentName == EnvironmentName.Staging.ToString() && requestParameter.IsAllowEnforce3DSAmount)
                    {
                        var amountEnforce3DS = merchantChannel.AmountEnforce3DS;
                        if (amountEnforce3DS != null && amountEnforce3DS > 0)
                        {
                            // 3-D Secure is enforced when the converted threshold is at or below
                            // the transaction amount; for example, a converted threshold of 10000
                            // against an AmountTrxn of 15000 enforces it.
                            merchantChannel.Enforce3DSecure = AmountConverter.ConvertToPiaster(merchantChannel.AmountEnforce3DS, decimalFraction) <= Convert.ToDecimal(requestParameter.AmountTrxn);
                        }
                        else
                        {
                            merchantChannel.Enforce3DSecure = false;
                        }
                    }

                    #region Fetch Merchant Properties  
                    // The Benefit host always has 3-D Secure turned off, overriding the staging
                    // rule above.
                    if (requestParameter.HostID == BenefitConstants.BenefitHostId) merchantChannel.Enforce3DSecure = false;

                    // Copies the final flag to the request so later processing sees the same
                    // decision.
                    requestParameter.IsMerchant3DSecure = merchantChannel.Enforce3DSecure;
                    #endregion
                }
                #endregion

                #region Check Status Merchant and Terminal
               
                if (isRequestValid)
                {
                    CheckActivityForMerchantAndTerminal();
                }

                #endregion                              
            }
            catch (Exception exp)
            {
                // The exception is not rethrown; callers see failure only through isRequestValid
                // and the recorded details.
                ListExceptionDetails.Add(new ExceptionDetails(exp, null));
                isRequestValid = false;
            }
        }
    }
}
