/*
 * Records a MomoPay auto-settlement schedule, and optionally a commission, for one transaction,
 * then writes a communication log. ExecuteOperation loads the merchant and its MomoPay account. A
 * settlement row is written only when the account is not a master account, the merchant has both a
 * bank and a category code, and that pair maps to a group; every other case falls through to an
 * empty response. The success path and the exception path both serialize the response and save the
 * log built by FillCommunicationLogObj, and the exception path then rethrows.
 */
using System;
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.Framework.core;
using PBL.HostsCommunicatorEngine;
using Framework.Interfaces;
using PBL.DBHelper;
using Newtonsoft.Json;
using Framework.Definitions;
using Framework.Manager;
using Common.Message.CubeMessages;
using System.Transactions;
using System.Web;
using Common.Message.IntegrationMessages.MOMOPay;
using Twilio.TwiML.Voice;
using Common.Message.IntegrationMessages.HyperPay;
using PBL.Utilities;
using RestSharp;

namespace Framework.Core
{
    public class AddAutoSettlementTxnService<T, R> : PBLOperationBase<T, R>
        where T : AddAutoSettlementTransactionServiceReq, new()
        where R : AddAutoSettlementTransactionServiceRes, new()
    {
        public new HostsCommunicator host { get; set; }

        /// <summary>
        /// Set through the out parameter of SaveCommunicationLogsAndExceptionLogs, so each
        /// execution of this instance overwrites the stored id.
        /// </summary>
        private long currCommunicationLog = 0;
        
        public override R ExecuteOperation(T requestParameter)
        {
            var response = new R();

            try
            {
                this.InternalRequest = JsonConvert.SerializeObject(requestParameter);

                //Create Transaction Settlement
                var merchant = MerchantDBHelper.GetMerchant(requestParameter.MerchantRefId);
                // A missing merchant, or a merchant without an account id, leaves momoPayAccount
                // null, which skips the whole settlement block below.
                var momoPayAccount = merchant?.MomoPayAccountId != null ? MomoPayAccountDbHelper.GetMomoPayAccount(merchant.MomoPayAccountId.Value) : null;
                if (momoPayAccount != null && !momoPayAccount.IsMaster && merchant.BankId.HasValue && merchant.CategoryCodeId.HasValue)
                {
                    // The group is found by the bank and category code pair; if there is no group,
                    // nothing is saved.
                    var group = GroupCategoryCodeDbHelper.GetGroupByBankIdAndCategoryCodeId(merchant.BankId.Value, merchant.CategoryCodeId.Value);
                    if (group != null)
                    {
                        // The settlement date uses the group's AutoSettlementDays when it is
                        // positive and one day otherwise: 3 gives now plus 3 days, while 0 or -2
                        // gives now plus 1 day.
                        var autoSettlementTxn = new MomoPayAutoSettelmentTransactions()
                        {
                            CreationDate = DateTime.Now,
                            TransactionId = requestParameter.TransactionId,
                            SettelmentDate = group.AutoSettlementDays > 0 ? DateTime.Now.AddDays(group.AutoSettlementDays) : DateTime.Now.AddDays(1),
                        };
                        MomoPayAutoSettelmentTransactionsDbHelper.SaveAutoSettelmentTransactions(autoSettlementTxn);

                        //Save MomoPay Commission Amount
                        if (requestParameter.MomoPayCommissionAmount > decimal.Zero)
                        {
                            // A commission row is written only after a settlement row and only for
                            // an amount above zero, so an amount of 0 or below stores nothing.
                            MomoPayTransactionCommissionDbHelper.SaveMomoPayTransactionCommission(new MomoPayTransactionCommission()
                            {
                                CommissionAmount = requestParameter.MomoPayCommissionAmount,
                                TransactionId = requestParameter.TransactionId,
                            });
                        }
                    }
                }

                // No data is set on the response here, so the logged response is the default R.
                this.InternalResponse = JsonConvert.SerializeObject(response);

                var commObjAdd = this.FillCommunicationLogObj(requestParameter);
                this.SaveCommunicationLogsAndExceptionLogs(commObjAdd, out currCommunicationLog);

                return response;
            }

            catch (Exception ex)
            {
                this.InternalResponse = JsonConvert.SerializeObject(response);

                this.ListExceptionDetails.Add(new ExceptionDetails(ex));
                var commObjAdd = this.FillCommunicationLogObj(requestParameter);
                this.SaveCommunicationLogsAndExceptionLogs(commObjAdd, out currCommunicationLog);

                throw ex;
            }

        }

        /// <summary>
        /// Looks the merchant up again by MerchantRefId. An unknown merchant yields a null
        /// MerchantRefId and a terminal lookup with 0, and the terminal node id is whatever that
        /// lookup returns.
        /// </summary>
        public override CommunicationLog FillCommunicationLogObj(T request)
        {
            var merchant = MerchantDBHelper.GetMerchant(request.MerchantRefId);
            var terminal = TerminalDBHelper.GetOneDefaultTerminalByMerchantRefId(merchant?.MerchantRefId ?? 0);
            CommunicationLog commLogObj = new CommunicationLog()
            {
                RequestDateTime = System.DateTime.Now.ToString(),
                MerchantRefId = merchant?.MerchantRefId,
                TerminalNodeId = terminal?.NodeId,
                TransactionLogId = request.TransactionId
            };

            return commLogObj;
        }
    }
}
