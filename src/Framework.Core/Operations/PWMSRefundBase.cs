/*
 * Sends a refund of a Tahweel transaction to PWMS and keeps shadow balances in step with the
 * outcome. ExecuteOperation first runs a refund shadow-balance check as a request message. When a
 * merchant is present, it also runs a merchant shadow-balance limit check. It then builds and
 * signs a ConfirmRefundTransferReq and sends it through PWMSCommunicator. On no response or a
 * failed response, it calls the shadow-balance fail routines before reporting. IsShadowUpdated on
 * the request carries state between those calls. CheckActivityMerchantAndTerminal separately
 * decides whether a merchant and terminal may use a service, based on bank, terminal and DigiQR
 * node status.
 */
using Common.Constants;
using Common.Exceptions;
using Common.Message;
using Common.Message.BalanceManagement;
using Common.Message.Framework.core;
using Common.Message.IntegrationMessages.PWMS;
using Framework.Definitions;
using Framework.Manager;
using Framework.Operations;
using Newtonsoft.Json;
using PBL.HostsCommunicatorEngine;
using PBL.Security;
using PBL.Utilities;
using System;
using System.Collections.Generic;
using PBL.DBHelper;
namespace Framework.Core
{
    public class PWMSRefundBase : PWMSRefundBase<PWMSRefundReq, PWMSRefundRes>
    {
    }
    public class PWMSRefundBase<T, R> : PBLOperationBase<T, R>
    where T : PWMSRefundReq, new()
    where R : PWMSRefundRes, new()
    {
        /// <summary>
        /// Fills responseParameter in place instead of returning a new response. Failures before
        /// the send throw PBLBusinessException, while a negative PWMS reply is reported as
        /// SuccessEnum.Fail.
        /// </summary>
        public void ExecuteOperation(T requestParameter, R responseParameter)
        {
            //Validate that amount less than balance or not based on NEG CR
            CheckRefundShadowBalanceLimit(requestParameter);

            ConfirmRefundTransferReq confirmRefundTransfer = new ConfirmRefundTransferReq
            {
                ChannelId = CubePwmsChannelId,
                MID = requestParameter.MerchantChannel.MerchantIdForSupportServices.ToString(),
                TID = requestParameter.Txn.TerminalId.GetValueOrDefault().ToString("0"),
                Amount = requestParameter.Amount,
                TahweelTxnId = requestParameter.Txn.ExternalReceiptNo,
                RefundReason = requestParameter.RefundReason,
                EnableMultiRefundPerBank = requestParameter.IsEnableMultiRefund
            };
            // Refund source and creator are only sent when refund details were supplied, so they
            // are otherwise left at their defaults.
            if (requestParameter.RefundTransactionDetails != null)
            {
                confirmRefundTransfer.RefundSource = requestParameter.RefundTransactionDetails.RefundSource;
                confirmRefundTransfer.RefundUserCreatorId = requestParameter.RefundTransactionDetails.RefundUserCreatorId;
            }

            Dictionary<string, string> dataParameters = new Dictionary<string, string>();
            // Only Amount, MID and ChannelId are covered by the secure hash. N2 uses the current
            // culture, so 1234.5 becomes "1,234.50" under en-US.
            dataParameters.Add(SecureHashKeys.Amount.ToString(), confirmRefundTransfer.Amount.ToString("N2"));
            dataParameters.Add(SecureHashKeys.MID.ToString(), confirmRefundTransfer.MID);
            dataParameters.Add(SecureHashKeys.ChannelId.ToString(), confirmRefundTransfer.ChannelId.ToString());

            string data = SecureHashGenerator.ComposeData(dataParameters);
            confirmRefundTransfer.SecureHash = SecureHash.GenerateSecureHash(data, CubePwmsSecretKey);
            
            // The merchant-level shadow check runs only with a current merchant. If it throws, the
            // refund shadow entry made by CheckRefundShadowBalanceLimit is answered with a
            // response-type check before the original exception is rethrown.
            if (requestParameter.CurrentMerchant != null)
            {
                try
                {
                    CheckShadowBalanceLimit(requestParameter);
                }
                catch
                {
                    RefundShadowBalanceFailTahweel(requestParameter);
                    throw;
                }
            }
            ConfirmRefundTransferRes confirmRefundTransferRes = PBL.HostsCommunicatorEngine.PWMSCommunicator.Instance.SendRequest<ConfirmRefundTransferRes>(confirmRefundTransfer, PWMSCommunicatorActions.RefundRequest);

            // A null reply is treated as a connection error after both shadow fail routines run.
            // ShadowBalanceFailTahweel is called here whether or not a merchant was present.
            if (confirmRefundTransferRes == null)
            {
                ShadowBalanceFailTahweel(requestParameter);

                RefundShadowBalanceFailTahweel(requestParameter);

                throw new PBLBusinessException(MwServerConstants.ServerConnectionError);
            }
            responseParameter.ExternalResponse = JsonConvert.SerializeObject(confirmRefundTransferRes);
            // Local time on a 12-hour clock with an AM/PM marker.
            responseParameter.ExternalResponseLogDateTime = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt");
            // On a negative reply, the PWMS message is passed back to the caller rather than
            // thrown.
            if (!confirmRefundTransferRes.Success)
            {
                ShadowBalanceFailTahweel(requestParameter);

                RefundShadowBalanceFailTahweel(requestParameter);

                responseParameter.Success = SuccessEnum.Fail;
                responseParameter.Message = confirmRefundTransferRes.Message;
            }
            else
            {
                responseParameter.ExternalTxnId = confirmRefundTransferRes.ExternalTxnId;
                responseParameter.Success = SuccessEnum.Success;
                responseParameter.ReceiverAccountName = confirmRefundTransferRes.ReceiverName;
                responseParameter.ReceiverAccountNumber = confirmRefundTransferRes.ReceiverAccountNumber;
                responseParameter.ReceiverScheme = confirmRefundTransferRes.ReceiverScheme;
                responseParameter.RefNumber = confirmRefundTransferRes.ExternalTxnId;
                
                responseParameter.ReceiverAccountNumber = confirmRefundTransferRes.ReceiverAccountNumber;
                responseParameter.ReceiverName = confirmRefundTransferRes.ReceiverName;
                responseParameter.ReceiverScheme = confirmRefundTransferRes.ReceiverScheme;
                responseParameter.Message = CacheManager.Instance.GetTransactionResponseDescription((int)ResponseCodes.Approved);
                responseParameter.NetworkReference = confirmRefundTransferRes.ExternalTxnId;
                responseParameter.TxnDate = confirmRefundTransferRes.TxnDate;
            }



        }


        /// <summary>
        /// Maps Payment to Refund and PreAuth to RefundPreAuth. Any other type id is returned
        /// unchanged.
        /// </summary>
        private int GetRefundTypeForTahweel(int txnTypeId)
        {
            int refundType = txnTypeId;
            if (refundType == ((int)TransactionTypes.Payment))
            {
                refundType = ((int)TransactionTypes.Refund);
            }
            else if (refundType == ((int)TransactionTypes.PreAuth))
            {
                refundType = ((int)TransactionTypes.RefundPreAuth);
            }

            return refundType;
        }


        /// <summary>
        /// Passes along the IsShadowUpdated flag set by CheckShadowBalanceLimit, and stores back
        /// whatever flag ShadowBalanceFail returns.
        /// </summary>
        private void ShadowBalanceFailTahweel(T requestParameter)
        {
            int currencyDecimalFraction = CurrencyManagement.GetDecimalFraction(Convert.ToInt32(PBLConstants.EGPCurrencyCode));

            ValidateShadowBalance validateShadowBalance = new ValidateShadowBalance();
            ValidateShadowBalanceRes shadowBalanceRes = validateShadowBalance.ShadowBalanceFail(new ValidateShadowBalanceReq
            {
                CurrentMerchant = requestParameter.CurrentMerchant,
                TxnAmount = AmountConverter.ConvertToPiaster(requestParameter.Amount, currencyDecimalFraction).ToString(),
                TerminalId = requestParameter.Txn.TerminalId.ToString(),
                TxnTypeId = GetRefundTypeForTahweel(requestParameter.Txn.TxnTypeId),
                IsShadowUpdated = requestParameter.IsShadowUpdated,
                CurrencyId = Convert.ToInt32(PBLConstants.EGPCurrencyCode)
            });

            requestParameter.IsShadowUpdated = shadowBalanceRes.IsShadowUpdated;
        }

        /// <summary>
        /// Stores IsShadowUpdated before checking Success, so the flag survives the throw and
        /// ShadowBalanceFailTahweel can use it.
        /// </summary>
        private void CheckShadowBalanceLimit(T requestParameter)
        {
            int currencyDecimalFraction = CurrencyManagement.GetDecimalFraction(Convert.ToInt32(PBLConstants.EGPCurrencyCode));
            ValidateShadowBalance validateShadowBalance = new ValidateShadowBalance();
            ValidateShadowBalanceRes shadowBalanceRes = validateShadowBalance.ShadowBalanceCheckLimit(new ValidateShadowBalanceReq
            {
                CurrentMerchant = requestParameter.CurrentMerchant,
                TxnAmount = AmountConverter.ConvertToPiaster(requestParameter.Amount, currencyDecimalFraction).ToString(),
                TerminalId = requestParameter.Txn.TerminalId.ToString(),
                TxnTypeId = GetRefundTypeForTahweel(requestParameter.Txn.TxnTypeId),
                CurrencyId = Convert.ToInt32(PBLConstants.EGPCurrencyCode)
            });
            requestParameter.IsShadowUpdated = shadowBalanceRes.IsShadowUpdated;
            if (!shadowBalanceRes.Success)
            {
                throw new PBLBusinessException(shadowBalanceRes.ErrorMessage);
            }
        }

        /// <summary>
        /// Runs before anything is sent. A failure here throws before the signed request is even
        /// built.
        /// </summary>
        private void CheckRefundShadowBalanceLimit(T requestParameter)
        {
            int currencyDecimalFraction = CurrencyManagement.GetDecimalFraction(Convert.ToInt32(PBLConstants.EGPCurrencyCode));
            ValidateRefundShadowBalance validateShadowBalance = new ValidateRefundShadowBalance();
            ValidateRefundShadowBalanceRes shadowBalanceRes = validateShadowBalance.RefundShadowBalanceCheck(new ValidateRefundShadowBalanceReq
            {
                TxnAmount = AmountConverter.ConvertToPiaster(requestParameter.Amount, currencyDecimalFraction).ToString(),
                MessageTypeID = (int)MessageTypeLookup.RequestTransaction,
                Transaction = requestParameter.Txn
            });

            if (!shadowBalanceRes.Success)
            {
                throw new PBLBusinessException(shadowBalanceRes.ErrorMessage);
            }
        }

        /// <summary>
        /// Can itself throw, in which case its exception replaces the one being handled by the
        /// caller.
        /// </summary>
        private void RefundShadowBalanceFailTahweel(T requestParameter)
        {
            int currencyDecimalFraction = CurrencyManagement.GetDecimalFraction(Convert.ToInt32(PBLConstants.EGPCurrencyCode));
            ValidateRefundShadowBalance validateShadowBalance = new ValidateRefundShadowBalance();
            ValidateRefundShadowBalanceRes shadowBalanceRes = validateShadowBalance.RefundShadowBalanceCheck(new ValidateRefundShadowBalanceReq
            {
                TxnAmount = AmountConverter.ConvertToPiaster(requestParameter.Amount, currencyDecimalFraction).ToString(),
                MessageTypeID = (int)MessageTypeLookup.ResponseTransaction,
                Transaction = requestParameter.Txn
            });

            if (!shadowBalanceRes.Success)
            {
                throw new PBLBusinessException(shadowBalanceRes.ErrorMessage);
            }

        }

    }

    public class CheckActivityMerchantAndTerminal : CheckActivityMerchantAndTerminal<CheckActivityMerchantAndTerminalReq, CheckActivityMerchantAndTerminalRes>
    {
    }

    public class CheckActivityMerchantAndTerminal<T, R>
        : PBLOperationBase<T, R>
        where T : CheckActivityMerchantAndTerminalReq, new()
        where R : CheckActivityMerchantAndTerminalRes, new()
    {
        /// <summary>
        /// IsValid starts false and is only set true by the branches below. A missing merchant or
        /// terminal, inactive bank or inactive terminals therefore yield false.
        /// </summary>
        public override R ExecuteOperation(T requestParameter)
        {
            R checkActivityMerchantAndTerminalRes = new R();
            if (requestParameter.CurrentMerchant != null && requestParameter.CurrentTerminal != null) //check that merchant and terminal still allowed to use the services
            {
                FetchMerchantChannel fetchMerchantChannel = new FetchMerchantChannel();
                FetchMerchantChannelRes fetchMerchantChannelRes = fetchMerchantChannel.ExecuteOperation(new FetchMerchantChannelReq() { Merchant = requestParameter.CurrentMerchant });
                if (fetchMerchantChannelRes.IsBankActive)
                {
                    if (fetchMerchantChannelRes.IsTerminalsActive &&
                        requestParameter.CurrentTerminal.Status == PBLConstants.TerminalActiveStatus)
                    {
                        // Passes when the terminal is not DigiQR, when the channel is ATM_API or
                        // CSM_API, or when the channel is Undefined. Otherwise it falls to the
                        // node and UPG checks.
                        if (requestParameter.CurrentTerminal.TerminalTypeId != (int)TerminalTypesEnum.DigiQR ||

                            !(requestParameter.CheckForChannel != TransactionChannel.ATM_API && requestParameter.CheckForChannel != TransactionChannel.CSM_API) ||
                            requestParameter.CheckForChannel == TransactionChannel.Undefined)
                        {
                            checkActivityMerchantAndTerminalRes.IsValid = true;
                        }
                        else
                        {
                            // A DigiQR terminal is valid if its node terminal exists and is
                            // active, or if the merchant is UPG. Either condition alone suffices.
                            if (requestParameter.CurrentTerminal.DigQRNodeId != null) //check that node is allowed to use the service
                            {
                                Common.DbPropertyLayer.Terminal terminal = TerminalDBHelper.GetTerminal((int)requestParameter.CurrentTerminal.DigQRNodeId);
                                if (terminal != null && terminal.Status == PBLConstants.TerminalActiveStatus)
                                {
                                    checkActivityMerchantAndTerminalRes.IsValid = true;
                                }
                            }
                            if (requestParameter.CurrentMerchant.IsUPG)
                            {
                                checkActivityMerchantAndTerminalRes.IsValid = true;
                            }
                        }
                    }
                }
            }

            return checkActivityMerchantAndTerminalRes;
        }
    }
}
