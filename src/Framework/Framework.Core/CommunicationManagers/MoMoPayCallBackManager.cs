/*
 * Keeps an in-memory schedule of pending MoMoPay callback requests, keyed by Guid, and hands each
 * due entry to a service chosen by its callback type. StartListner must run first. It builds
 * PendingRequests from the stored requests whose status is pending, then starts the endless loop
 * in ListnerThread. An entry becomes due when its RunTime has passed, or when SetIsReturnCallBack
 * flags it after an incoming callback, and ToReRunAgain puts an entry the loop has marked as
 * processing back on the schedule. Each handled entry, incoming callback and caught error is
 * written through SaveCommunicationLogsAndExceptionLogs, which reads its payloads from static
 * properties and drains a static exception buffer shared by all threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.CubeMessages.PayLink;
using Common.Message.EventLog;
using Framework.Manager;
using Newtonsoft.Json;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using PBL.Security;
using System.Web;
using Common.Message;
using Common.Constants;
using Common.Message.Error;
using Common.Message.MoMo;
using Common.Message.Notifications;
using Common.Message.Telegram;
using Common.Message.WceAdapter;
using PBL.Utilities;
using PBL.Utilities.Common.Utils;
using Common.Message.PushNotification;
using KellermanSoftware.CompareNetObjects;
using Common.Message.Routers;
using Framework.Definitions;
using Common.Message.Events;
using Framework.Core.CommunicationManagers.ExternalCommunication;
using PBL.Security.MeezaBankSecurity;
using PBL.Utilities.Model;
using PBL.Utilities.Model.Enums;
using MeezaDigitalIntegrationAdapter.QRParser.EMV;
using PBL.Utilities.Model.DbPropertyLayer;
using Common.Message.ConsolidatedTransaction;
using Common.Message.Post60AndTransferFunds;
using Common.Message.MoMoPayManagement;
using Common.Message.Framework.core;
using Common.Message.WalletServiceProvider;
using Common.Message.Loyalty;
using Common.Message.BoomInjector;

namespace Framework.Core
{
    /// <summary>
    /// Class MoMoPayCallBackManager
    /// </summary>
    public class MoMoPayCallBackManager
    {
        /// <summary>
        /// Exceptions waiting to be written. Any thread adds to this list under a lock on the list
        /// itself, and SaveCommunicationLogsAndExceptionLogs copies and clears it under the same
        /// lock. Each buffered exception is therefore written once, against whichever communication
        /// log record is written next.
        /// </summary>
        private static List<ExceptionDetails> ListExceptionDetails { get; set; } = new List<ExceptionDetails>();

        /// <summary>
        /// Holds the task started by StartListner; once it is set, later StartListner calls do
        /// nothing, so the stored requests are not reloaded over the live dictionary.
        /// </summary>
        private static Task _task;
        #region Logging varaibles With Get Set and Dates Get Set        
        /// <summary>
        /// Backing fields for the four logged payloads; being static, every caller in the process
        /// reads and overwrites the same values, whichever thread set them last.
        /// </summary>
        private static string _InternalRequest;
        private static string _InternalResponse;
        private static string _ExternalRequest;
        private static string _ExternalResponse;
        /// <summary>
        /// Serialized input currently being handled; SaveCommunicationLogsAndExceptionLogs writes
        /// nothing while this is blank, so it must be assigned before any log call.
        /// </summary>
        protected static string InternalRequest
        {
            get
            {
                return _InternalRequest;
            }
            set
            {
                // Each payload setter stamps its own log time using local time in a 12-hour
                // pattern with milliseconds and AM/PM, so a time part looks like 02:05:07.123 PM;
                // the same pattern is used by all four setters.
                InternalRequestLogDateTime = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt");
                _InternalRequest = value;
            }
        }
        protected static string InternalResponse
        {
            get
            {
                return _InternalResponse;
            }
            set
            {
                InternalResponseLogDateTime = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt");
                _InternalResponse = value;
            }
        }
        /// <summary>
        /// Read only at log time; when blank, both its encrypted slot and its timestamp are sent to
        /// the log as null.
        /// </summary>
        protected static string ExternalRequest
        {
            get
            {
                return _ExternalRequest;
            }
            set
            {
                ExternalRequestLogDateTime = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt");
                _ExternalRequest = value;
            }
        }
        protected static string ExternalResponse
        {
            get
            {
                return _ExternalResponse;
            }
            set
            {
                ExternalResponseLogDateTime = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt");
                _ExternalResponse = value;
            }
        }
        /// <summary>
        /// Time of the most recent assignment of each payload property; it is sent with a log
        /// record only when the matching payload is not blank.
        /// </summary>
        private static string InternalRequestLogDateTime { get; set; }
        private static string InternalResponseLogDateTime { get; set; }
        private static string ExternalRequestLogDateTime { get; set; }
        private static string ExternalResponseLogDateTime { get; set; }
        /// <summary>
        /// Address of the caller of the current web request, used when buffered exceptions are
        /// written.
        /// </summary>
        private static string clientIpAddress
        {
            get
            {
                try
                {
                    // The null-conditional chain yields null instead of throwing when there is no
                    // current HTTP context or request.
                    return HttpContext.Current?.Request?.UserHostAddress;
                }
                catch (Exception)
                {
                    // Any exception while reading the address becomes an empty string, so this
                    // value never makes exception logging fail.
                    return string.Empty;
                }
            }
        }
        /// <summary>
        /// Passed unchanged into every communication log record written by this class, next to the
        /// per-request ids.
        /// </summary>
        private static long MasterTransactionId { get; set; }
        private static int MessageTypeId { get; set; }
        private static int MessageFormatId { get; set; }
        #endregion Logging varaibles With Get Set and Dates Get Set
        /// <summary>
        /// Receives the id returned by the most recent log write; each call overwrites it, from
        /// whichever thread logs last.
        /// </summary>
        private static long currCommunicationLog = 0;
        /// <summary>
        /// Dictionary of pending Cube request which is waiting for response from host
        /// </summary>
        public static ConcurrentDictionary<Guid, PendingRequest> PendingRequests = null;

        /// <summary>
        /// Start the listner thread
        /// </summary>
        public static void StartListner()
        {
            // Only the first call loads and starts anything. PendingRequests stays null until
            // then, so SetIsReturnCallBack throws if it runs earlier, and ToReRunAgain silently
            // does nothing.
            if (_task == null)
            {
                PendingRequests = new ConcurrentDictionary<Guid, PendingRequest>();
                // Reads every stored request whose status is pending, so requests persisted before
                // this process started are scheduled again.
                var lstPendingRequest = MomoPayCallBackRequestDBHelper.GetAllMomoPayCallBackRequest((int)Common.Framework.MomoPayCallBackStatus.Pending);
                if (lstPendingRequest != null && lstPendingRequest != null && lstPendingRequest.Any())
                {
                    // MerchantInfo requests are not reloaded from storage; only the other callback
                    // types are restored into memory.
                    foreach (var item in lstPendingRequest.Where(s => s.CallBackType != (int)Common.Framework.MomoPayCallBackType.MerchantInfo))
                    {
                        // Each restored entry becomes due five minutes after startup, unless a
                        // callback flags it first. HostId is the id of the host whose HostRefId
                        // matches the stored one, or 0 when none matches. TryAdd keeps the first
                        // of two records with the same IdGuid and skips the second.
                        PendingRequests.TryAdd(item.IdGuid, new PendingRequest()
                        {
                            RunTime = DateTime.Now.AddMinutes(5),
                            CallBackType = item.CallBackType,
                            HostId = (MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(x => x.HostRefId == item.HostRefId)?.HostID).GetValueOrDefault(),
                            TransactionId = item.TransactionId,
                            MerchantRefId = item.MerchantRefId,
                            CallBackURL = item.CallBackURL,
                            MomoPaySubMerchantsDataStr = item.MomoPaySubMerchantsData,
                            TerminalNodeId = item.TerminalNodeId,
                            AuthReqId = item.AuthReqId,
                            MobileNumber = item.MobileNumber,
                            IsProcessing = item.IsProcessing,
                            TransactionAmount = item.TransactionAmount,
                            CallBackStatus = item.CallBackStatus,
                            MasterTransactionId = item.MasterTransactionId,
                            TransactionDeliveryAmount = item.TransactionDeliveryAmount,
                            BaseURL = item.BaseURL,
                            IsMaster = item.IsMaster,
                            IsMomo = item.IsMomo,
                            MerchantReference = item.MerchantReference,
                            MomoPayApiUser = item.MomoPayApiUser,
                            MomoPayApiPassword = item.MomoPayApiPassword,
                            TransactionLogisticFees = item.TransactionLogisticFees
                        });
                    }
                }
                // The loop is started on a thread-pool thread; ListnerThread contains no await, so
                // it runs synchronously there and never returns.
                _task = Task.Run(() =>
                  {
                      ListnerThread();
                  });
            }
        }

        /// <summary>
        /// Thread which processes all pending requests and dispatches them by callback type
        /// </summary>
        /// <returns>Task</returns>
        private static async Task ListnerThread()
        {
            // Polls with no delay between passes. Each pass re-reads PendingRequests, so entries
            // added, flagged, rescheduled or removed by other threads are seen on the next pass.
            while (true)
            {
                // Due means not already processing, and either flagged by SetIsReturnCallBack or
                // with a RunTime that has passed. For example, an entry restored at startup has
                // RunTime five minutes ahead, so it is skipped until then unless a callback
                // arrives. The query is lazy and is evaluated again by the foreach; enumerating a
                // ConcurrentDictionary while other threads change it does not throw.
                var lstPendingRequest = PendingRequests.Where(s => (s.Value.IsGetReturnCallURL || s.Value.RunTime <= DateTime.Now) && (!s.Value.IsProcessing));
                if (lstPendingRequest != null && lstPendingRequest.Any())
                {
                    // Entries in one pass are handled one after another, but each service runs on
                    // its own task, so a slow service does not hold up the rest of the pass.
                    foreach (KeyValuePair<Guid, PendingRequest> item in lstPendingRequest)
                    {
                        try
                        {
                            // Stamps the serialized key and entry as the internal request, which
                            // the log write at the end of this iteration needs to be non-blank.
                            InternalRequest = JsonConvert.SerializeObject(item);
                            // Each branch starts its service on a separate task and does not wait
                            // for it, so any result or failure of the service is not seen by this
                            // loop. MerchantInfo, R2PTransaction and ResetPassword are dispatched
                            // without needing a TransactionId; every later branch dispatches only
                            // when TransactionId has a value.
                            if (item.Value.CallBackType == (int)Common.Framework.MomoPayCallBackType.MerchantInfo)
                            {
                                Task.Run(() =>
                                {
                                    GetMoMoPayMerchantInfo getMoMoPayMerchantInfo = new GetMoMoPayMerchantInfo();
                                    getMoMoPayMerchantInfo.ExecuteOperation(
                                        new Common.Message.MoMoPayManagement.GetMoMoPayMerchantInfoReq
                                        {
                                            Id = item.Key,
                                            auth_req_id = item.Value.AuthReqId,
                                            CallBackURL = item.Value.CallBackURL,
                                            FBToken = item.Value.FBToken,
                                            MobileNumber = item.Value.MobileNumber,
                                            HostId = item.Value.HostId,
                                        });
                                });
                            }
                            else if (item.Value.CallBackType == (int)Common.Framework.MomoPayCallBackType.R2PTransaction)
                            {
                                Task.Run(() =>
                                {
                                    MoMoPayCheckRequestToPay moMoPayCheckRequestToPay = new MoMoPayCheckRequestToPay();
                                    moMoPayCheckRequestToPay.ExecuteOperation(
                                        new MoMoPayCheckRequestToPayReq
                                        {
                                            Id = item.Key,
                                            HostId = item.Value.HostId,
                                            MomoPaySubMerchantsDataStr = item.Value.MomoPaySubMerchantsDataStr,
                                            MerchantReference = item.Value.MerchantReference,
                                            MobileNumber = item.Value.MobileNumber,
                                            MomoPayApiUser = item.Value.MomoPayApiUser,
                                            MomoPayApiPassword = item.Value.MomoPayApiPassword,
                                        });
                                });
                            }
                            else if (item.Value.CallBackType == (int)Common.Framework.MomoPayCallBackType.ResetPassword)
                            {
                                Task.Run(() =>
                                {
                                    MoMoPayAuthorizeForResetPassword moMoPayAuthorizeForResetPassword = new MoMoPayAuthorizeForResetPassword();
                                    moMoPayAuthorizeForResetPassword.ExecuteOperation(
                                        new Common.Message.MoMoPayManagement.GetMoMoPayResetPasswordReq
                                        {
                                            Id = item.Key,
                                            auth_req_id = item.Value.AuthReqId,
                                            FBToken = item.Value.FBToken,
                                            MobileNumber = item.Value.MobileNumber,
                                            HostId = item.Value.HostId,
                                        });
                                });
                            }
                            else if (item.Value.CallBackType == (int)Common.Framework.MomoPayCallBackType.TransferSettelment)
                            {
                                // Without a TransactionId nothing is dispatched for this type, yet
                                // the entry is still marked as processing further down, because
                                // the marking depends only on the callback type.
                                if (item.Value.TransactionId.HasValue)
                                {
                                    Task.Run(() =>
                                    {
                                        MoMoPayTransferSettelment moMoPayTransferSettelment = new MoMoPayTransferSettelment();
                                        moMoPayTransferSettelment.ExecuteOperation(
                                            new MoMoPayTransferSettelmentReq
                                            {
                                                ReferenceId = item.Key,
                                                TransactionId = item.Value.TransactionId.Value,
                                                HostId = item.Value.HostId,
                                            });
                                    });
                                }
                            }
                            else if (item.Value.CallBackType == (int)Common.Framework.MomoPayCallBackType.TransferStatusAfterDeliveryStatus)
                            {
                                if (item.Value.TransactionId.HasValue)
                                {
                                    Task.Run(() =>
                                    {
                                        ChkTransferStatusAfterDelivery chkTransferStatusAfterDelivery = new ChkTransferStatusAfterDelivery();
                                        // A missing MerchantRefId is sent as 0 here; the later
                                        // branches that use GetValueOrDefault send missing ids as
                                        // 0 in the same way.
                                        chkTransferStatusAfterDelivery.ExecuteOperation(
                                            new MoMoPayCheckTransferStatusAndSettleTransactionAfterDeliveryReq
                                            {
                                                ReferenceId = item.Key,
                                                TransactionId = item.Value.TransactionId.Value,
                                                HostId = item.Value.HostId,
                                                MerchantRefId = item.Value.MerchantRefId.GetValueOrDefault(),
                                                TransactionAmount = item.Value.TransactionAmount,
                                                TransactionDeliveryAmount = item.Value.TransactionDeliveryAmount
                                            });
                                    });
                                }
                            }
                            else if (item.Value.CallBackType == (int)Common.Framework.MomoPayCallBackType.TransferToMerchantService)
                            {
                                // Without a TransactionId nothing runs for this type, and the
                                // entry is still removed further down like every type outside the
                                // retained set.
                                if (item.Value.TransactionId.HasValue)
                                {
                                    Task.Run(() =>
                                    {
                                        ChkTransferFromMerchantService chkTransferFromMerchantService = new ChkTransferFromMerchantService();
                                        chkTransferFromMerchantService.ExecuteOperation(
                                            new ChkTransferFromMerchantReq
                                            {
                                                HostId = item.Value.HostId,
                                                MasterTransactionId = item.Value.MasterTransactionId.GetValueOrDefault(),
                                                MerchantRefId = item.Value.MerchantRefId.GetValueOrDefault(),
                                                MobileNumber = item.Value.MobileNumber,
                                                ReferenceId = item.Key,
                                                TerminalNodeId = item.Value.TerminalNodeId.GetValueOrDefault(),
                                                TransactionAmount = item.Value.TransactionAmount,
                                                TransactionId = item.Value.TransactionId.GetValueOrDefault(),
                                                TransactionDeliveryAmount = item.Value.TransactionDeliveryAmount,
                                                TransactionLogisticFees = item.Value.TransactionLogisticFees
                                            });
                                    });
                                }
                            }
                            else if (item.Value.CallBackType == (int)Common.Framework.MomoPayCallBackType.TransferDeliveryAmount)
                            {
                                if (item.Value.TransactionId.HasValue)
                                {
                                    Task.Run(() =>
                                    {
                                        ChkTransferDeliveryAmountStatus chkTransferDeliveryAmountStatus = new ChkTransferDeliveryAmountStatus();
                                        chkTransferDeliveryAmountStatus.ExecuteOperation(
                                            new MomoPayCheckTransferDeliveryAmountStatusReq
                                            {
                                                ReferenceId = item.Key,
                                                TransactionId = item.Value.TransactionId.Value,
                                                HostId = item.Value.HostId,
                                                MerchantRefId = item.Value.MerchantRefId.GetValueOrDefault(),
                                                TransactionDeliveryAmount = item.Value.TransactionDeliveryAmount,
                                                TransactionAmount = item.Value.TransactionAmount,
                                                MasterTransactionId = item.Value.MasterTransactionId.GetValueOrDefault()
                                            });
                                    });
                                }
                            }
                            else if (item.Value.CallBackType == (int)Common.Framework.MomoPayCallBackType.TransferCommissionAmount)
                            {
                                if (item.Value.TransactionId.HasValue)
                                {
                                    Task.Run(() =>
                                    {
                                        ChkTransferCommissionAmtStatus chkTransferCommissionAmtStatus = new ChkTransferCommissionAmtStatus();
                                        chkTransferCommissionAmtStatus.ExecuteOperation(
                                            new MomoPayCheckTransferCommissionAmountStatusReq
                                            {
                                                ReferenceId = item.Key,
                                                TransactionId = item.Value.TransactionId.Value,
                                                HostId = item.Value.HostId,
                                                MerchantRefId = item.Value.MerchantRefId.GetValueOrDefault(),
                                                MasterTransactionId = item.Value.MasterTransactionId.GetValueOrDefault(),
                                                TransactionCommissionAmount = item.Value.TransactionAmount
                                            });
                                    });
                                }
                            }
                            else if (item.Value.CallBackType == (int)Common.Framework.MomoPayCallBackType.TransferLogisticAmount)
                            {
                                if (item.Value.TransactionId.HasValue)
                                {
                                    Task.Run(() =>
                                    {
                                        CheckTransferLogisticStatus checkTransferLogisticStatus = new CheckTransferLogisticStatus();
                                        checkTransferLogisticStatus.ExecuteOperation(
                                            new CheckTransferLogisticReq
                                            {
                                                ReferenceId = item.Key,
                                                TransactionId = item.Value.TransactionId.Value,
                                                HostId = item.Value.HostId,
                                                MerchantRefId = item.Value.MerchantRefId.GetValueOrDefault(),
                                                MasterTransactionId = item.Value.MasterTransactionId.GetValueOrDefault(),
                                                TransactionLogisticAmount = item.Value.TransactionAmount
                                            });
                                    });
                                }
                            }
                            else if (item.Value.CallBackType == (int)Common.Framework.MomoPayCallBackType.AutoSettelCommisson)
                            {
                                if (item.Value.TransactionId.HasValue)
                                {
                                    Task.Run(() =>
                                    {
                                        Framework.core.CheckTransferAutoSettleCommission checkTransferAutoSettleCommission = new Framework.core.CheckTransferAutoSettleCommission();
                                        checkTransferAutoSettleCommission.ExecuteOperation(
                                            new CheckTransferAutoSettlementCommissionStatusReq
                                            {
                                                ReferenceId = item.Key,
                                                TransactionId = item.Value.TransactionId.Value,
                                                HostId = item.Value.HostId,
                                                MerchantRefId = item.Value.MerchantRefId.GetValueOrDefault(),
                                                TerminalNodeId = item.Value.TerminalNodeId.GetValueOrDefault(),
                                                transactionAmount = item.Value.TransactionAmount
                                            });
                                    });
                                }
                            }
                            else if (item.Value.CallBackType == (int)Common.Framework.MomoPayCallBackType.RefundRequest)
                            {
                                if (item.Value.TransactionId.HasValue)
                                {
                                    Task.Run(() =>
                                    {
                                        MomoPayGetTokenAndRefundService momoPayGetTokenAndRefundService = new MomoPayGetTokenAndRefundService();
                                        // Refund requests pass MerchantRefId and
                                        // MasterTransactionId as nullable values, not defaulted to
                                        // 0, together with the IsMomo, IsMaster, BaseURL and fee
                                        // values taken from the entry.
                                        momoPayGetTokenAndRefundService.ExecuteOperation(
                                            new MomoPayGetTokenAndRefundReq
                                            {
                                                Id = item.Key,
                                                AuthReqId = item.Value.AuthReqId,
                                                HostId = item.Value.HostId,
                                                MerchantRefId = item.Value.MerchantRefId,
                                                MobileNumber = item.Value.MobileNumber,
                                                TransactionAmount = item.Value.TransactionAmount,
                                                TransactionId = item.Value.TransactionId.GetValueOrDefault(),
                                                TerminalNodeId = item.Value.TerminalNodeId.GetValueOrDefault(),
                                                IsMomo = item.Value.IsMomo,
                                                MasterTransactionId = item.Value.MasterTransactionId,
                                                IsMaster = item.Value.IsMaster,
                                                TransactionDeliveryAmount = item.Value.TransactionDeliveryAmount,
                                                BaseURL = item.Value.BaseURL,
                                                TransactionLogisticFees = item.Value.TransactionLogisticFees
                                            }
                                            );
                                    });
                                }
                            }
                            else if (item.Value.CallBackType == (int)Common.Framework.MomoPayCallBackType.CheckRefund)//Check RefundStatus
                            {
                                if (item.Value.TransactionId.HasValue)
                                {
                                    Task.Run(() =>
                                    {
                                        MomoPayCheckRefundStatusService momoPayCheckRefundStatusService = new MomoPayCheckRefundStatusService();
                                        // CheckRefund entries are retained after dispatch, so this
                                        // status check can run again once ToReRunAgain clears
                                        // their processing flag.
                                        momoPayCheckRefundStatusService.ExecuteOperation(
                                            new Common.Message.MoMoPayManagement.MomoPayCheckRefundStatusReq
                                            {
                                                HostId = item.Value.HostId,
                                                MerchantRefId = item.Value.MerchantRefId.GetValueOrDefault(),
                                                ReferenceId = item.Key,
                                                TransactionId = item.Value.TransactionId.GetValueOrDefault(),
                                                TransactionAmount = item.Value.TransactionAmount,
                                                IsMomo = item.Value.IsMomo,
                                                MasterTransactionId = item.Value.MasterTransactionId,
                                                IsMaster = item.Value.IsMaster,
                                                TerminalNodeId = item.Value.TerminalNodeId.GetValueOrDefault(),
                                                TransactionDeliveryAmount = item.Value.TransactionDeliveryAmount,
                                                BaseURL = item.Value.BaseURL,
                                                TransactionLogisticFees = item.Value.TransactionLogisticFees
                                            });
                                    });
                                }
                            }
                            else if (item.Value.CallBackType == 14)
                            {
                                // The callback type value 14 is matched by number rather than by a
                                // named member; a CheckRefundUsingR2pService call is started only
                                // when the entry has a TransactionId.
                                if (item.Value.TransactionId.HasValue)
                                {
                                    //CheckRefundUsingR2pService
                                    Task.Run(() =>
                                    {
                                        CheckRefundUsingR2pService checkR2p = new CheckRefundUsingR2pService();
                                        checkR2p.ExecuteOperation(
                                            new Common.Message.MoMoPayManagement.CheckRefundUsingR2pReq
                                            {
                                                HostId = item.Value.HostId,
                                                MasterTransactionId = item.Value.MasterTransactionId.GetValueOrDefault(),
                                                MerchantRefId = item.Value.MerchantRefId.GetValueOrDefault(),
                                                MobileNumber = item.Value.MobileNumber,
                                                ReferenceId = item.Key,
                                                TerminalNodeId = item.Value.TerminalNodeId.GetValueOrDefault(),
                                                TransactionAmount = item.Value.TransactionAmount,
                                                TransactionId = item.Value.TransactionId.GetValueOrDefault()
                                            });
                                    });
                                }
                            }

                            // Entries of these four types stay in the dictionary flagged as
                            // processing, and the flag is also written to storage. The loop skips
                            // them until ToReRunAgain clears the flag and sets a new RunTime.
                            // Entries of every other type are dropped from memory after this
                            // single pass.
                            if (item.Value.CallBackType == (int)Common.Framework.MomoPayCallBackType.TransferStatusAfterDeliveryStatus || item.Value.CallBackType == (int)Common.Framework.MomoPayCallBackType.TransferSettelment || item.Value.CallBackType == (int)Common.Framework.MomoPayCallBackType.CheckRefund || item.Value.CallBackType == (int)Common.Framework.MomoPayCallBackType.R2PTransaction)
                            {
                                // Looks the key up again; if another thread removed it,
                                // FirstOrDefault returns a default pair whose Value is null, and
                                // nothing is flagged or stored.
                                var obj = PendingRequests.FirstOrDefault(s => s.Key == item.Key);
                                if (obj.Value != null)
                                {
                                    obj.Value.IsProcessing = true;
                                    // item.Value is the same object that was just flagged, so the
                                    // value stored here is true.
                                    MomoPayCallBackRequestDBHelper.UpdateIsProcessing(item.Key, item.Value.IsProcessing);
                                }
                            }
                            else
                            {
                                // If the key is already gone, TryRemove returns false and that
                                // result is ignored.
                                PendingRequests.TryRemove(item.Key, out PendingRequest newitem);
                            }

                            // Logs this pass with the entry's merchant, terminal and transaction
                            // ids; any exceptions buffered by other threads are written with this
                            // record.
                            SaveCommunicationLogsAndExceptionLogs(FillPendingRequestCommunicationLogObj(item.Value), out currCommunicationLog);
                        }
                        catch (Exception ex)
                        {
                            // The exception is buffered rather than written directly; the next log
                            // write that succeeds attaches it to its own record.
                            lock (ListExceptionDetails)
                            {
                                ListExceptionDetails.Add(new ExceptionDetails(ex, null));
                            }
                            try
                            {
                                // A failure while logging is swallowed so that a single entry
                                // cannot end the loop. An entry that threw before it was flagged
                                // or removed stays due, and it is tried again on the next pass.
                                SaveCommunicationLogsAndExceptionLogs(FillPendingRequestCommunicationLogObj(item.Value), out currCommunicationLog);
                            }
                            catch (Exception)
                            {
                            }
                            continue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reset the timer of the request and re-schedule it back again
        /// </summary>
        public static void ToReRunAgain(Guid id, int interval = 10)
        {
            // Only the in-memory entry changes. An unknown id is ignored, and any exception,
            // including a null PendingRequests before StartListner, is swallowed.
            try
            {
                PendingRequest item;
                if (PendingRequests.TryGetValue(id, out item))
                {
                    // Clearing IsProcessing is what lets the loop select the entry again; the
                    // stored IsProcessing flag that the loop wrote is not changed here.
                    item.IsProcessing = false;
                    item.CallBackStatus = (int)Common.Framework.MomoPayCallBackStatus.Pending;
                    // With the default interval of 10, the entry becomes due ten minutes after
                    // this call. It is due at once instead if SetIsReturnCallBack flagged it
                    // earlier, because nothing in this class clears that flag.
                    item.RunTime = DateTime.Now.AddMinutes(interval);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Handles an incoming callback whose externalId names a pending entry, flagging it so the
        /// loop dispatches it on its next pass regardless of RunTime, unless it is already
        /// processing. An externalId that is not a Guid, or that names no in-memory entry, flags
        /// nothing but is still logged. Errors are buffered, logged and rethrown to the caller.
        /// </summary>
        public static void SetIsReturnCallBack(MoMoPayCallBackReq request)
        {
            string ReqTemp = null;
            string Response = null;
            // Begin time for the text line written in finally. ReqTemp and ResTime stay null if an
            // exception occurs before they are set, and Response carries the exception message
            // only on failure.
            DateTime? ReqTempTime = DateTime.Now;
            DateTime? ResTime = null;
            // Assigned before the try, so the log write on either path finds a non-blank internal
            // request.
            InternalRequest = JsonConvert.SerializeObject(request);
            try
            {
                Guid guid;
                if (Guid.TryParse(request.externalId, out guid))
                {
                    PendingRequest item;
                    // Throws NullReferenceException if StartListner has not yet created
                    // PendingRequests; the catch below buffers, logs and rethrows it.
                    if (PendingRequests.TryGetValue(guid, out item))
                    {
                        item.IsGetReturnCallURL = true;
                    }
                }

                ReqTemp = JsonConvert.SerializeObject(request);
                ResTime = DateTime.Now;
                // The ids for this log record come from the stored request, which is looked up
                // again by the same Guid.
                SaveCommunicationLogsAndExceptionLogs(FillMomoPayCallBackReqCommunicationLogObj(request), out currCommunicationLog);
            }
            catch (Exception ex)
            {
                lock (ListExceptionDetails)
                {
                    ListExceptionDetails.Add(new ExceptionDetails(ex, null));
                }
                SaveCommunicationLogsAndExceptionLogs(FillMomoPayCallBackReqCommunicationLogObj(request), out currCommunicationLog);
                Response = ex.Message;
                // Rethrows with the original stack trace; the finally block still records the
                // message first.
                throw;
            }
            finally
            {
                // Runs on both paths: on success Res is empty, and on failure it holds the
                // exception message.
                LogManager.LogMessage($"CallBack Begin:{ReqTempTime.ToString()} Req:{ReqTemp} - End:{ResTime.ToString()} Res:{Response?.ToString()} ", LOG_MESSAGE_TYPE.COMMUNICATION, LogMessagePriority.LOW);
            }
        }

        /// <summary>
        /// Log all communication logs and exceptions
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="communicationLogId"></param>
        private static void SaveCommunicationLogsAndExceptionLogs(CommunicationLog obj, out long communicationLogId)
        {
            // communicationLogId stays 0 when nothing is written, which happens when
            // InternalRequest is blank or obj is null; buffered exceptions are then left for a
            // later call.
            communicationLogId = 0;
            long curCommunicationLogId = 0;

            if (!string.IsNullOrWhiteSpace(InternalRequest) && obj != null)
            {
                // Zero ids are stored as null. For example, a callback with no stored request
                // arrives here with TerminalNodeId 0 and is logged with a null terminal.
                if (obj.MerchantRefId == 0)
                {
                    obj.MerchantRefId = null;
                }

                if (obj.TerminalNodeId == 0)
                {
                    obj.TerminalNodeId = null;
                }

                // Each non-blank payload is encrypted with RC5DataEncryption and each blank one is
                // sent as null. The values are read from the shared static properties at this
                // moment, so they reflect the latest assignment from any thread.
                string internalReq = string.IsNullOrWhiteSpace(InternalRequest) ? null : RC5DataEncryption.EncryptData(InternalRequest);
                string externalReq = string.IsNullOrWhiteSpace(ExternalRequest) ? null : RC5DataEncryption.EncryptData(ExternalRequest);
                string internalResp = string.IsNullOrWhiteSpace(InternalResponse) ? null : RC5DataEncryption.EncryptData(InternalResponse);
                // The third payload argument of the log call receives the encrypted external
                // request, and the fourth receives the encrypted external response.
                string externalResp = externalReq;
                string externalResponse = string.IsNullOrWhiteSpace(ExternalResponse) ? null : RC5DataEncryption.EncryptData(ExternalResponse);

                // A missing BatchId is sent as 0.
                int BatchId = obj.BatchId.HasValue ? obj.BatchId.Value : 0;
                string RequestDateTime = obj.RequestDateTime, ResponseDateTime = obj.ResponseDateTime;
                int? TerminalNodeId = obj.TerminalNodeId;
                int? MerchantRefId = obj.MerchantRefId;
                int? MessageType = MessageTypeId;
                int? MessageFormat = MessageFormatId;

                // The record's TransactionLogId, which carries the entry's transaction id, links
                // the log to its transaction, and 0 is sent when it is absent.
                long curCommunicationLog = obj.TransactionLogId.GetValueOrDefault();
                var ServiceName = RC5DataEncryption.EncryptData(nameof(MoMoPayCallBackManager));

                // A payload's timestamp is sent only when that payload is non-blank, so an old
                // time left by an earlier assignment is never paired with an empty payload.
                string InternalRequestLogDateTime = !string.IsNullOrWhiteSpace(InternalRequest) ? MoMoPayCallBackManager.InternalRequestLogDateTime : null;
                string InternalResponseLogDateTime = !string.IsNullOrWhiteSpace(InternalResponse) ? MoMoPayCallBackManager.InternalResponseLogDateTime : null;
                string ExternalRequestLogDateTime = !string.IsNullOrWhiteSpace(ExternalRequest) ? MoMoPayCallBackManager.ExternalRequestLogDateTime : null;
                string ExternalResponseLogDateTime = !string.IsNullOrWhiteSpace(ExternalResponse) ? MoMoPayCallBackManager.ExternalResponseLogDateTime : null;

                long communicationLogId1;
                // The returned id is both given back through the out parameter and used to link
                // the buffered exceptions written below.
                curCommunicationLogId = communicationLogId1 =
                LogManager.LogCommunicationMessage(internalReq, internalResp, externalResp, externalResponse,
                 curCommunicationLog, TerminalNodeId, MerchantRefId,
                  MessageType, MessageFormat, BatchId, RequestDateTime,
                   MasterTransactionId, ServiceName, InternalRequestLogDateTime, InternalResponseLogDateTime, ExternalRequestLogDateTime,
                    ExternalResponseLogDateTime, null);

                communicationLogId = communicationLogId1;

                List<ExceptionDetails> exceptionsToLog = null;
                // The buffer is copied and cleared under its lock, so exceptions added meanwhile
                // by other threads are neither lost nor written twice; the copy is then written
                // outside the lock.
                lock (ListExceptionDetails)
                {
                    if (ListExceptionDetails?.Any() == true)
                    {
                        exceptionsToLog = ListExceptionDetails.ToList();
                        ListExceptionDetails.Clear();
                    }
                }
                if (exceptionsToLog != null)
                {
                    // Exception writing runs on a separate task that is not awaited, so this
                    // method returns without waiting; clientIpAddress is read when that task runs,
                    // not when it is queued.
                    Task.Run(() =>
                    {
                        LogException(nameof(MoMoPayCallBackManager), exceptionsToLog, obj, curCommunicationLogId, clientIpAddress, MessageTypeId, MessageFormatId);
                    });
                }
            }
        }

        /// <summary>
        /// Writes each buffered exception against the given communication log id, using the
        /// overload that takes a message when the entry has one. It then writes one more
        /// communication log record with no payloads but with the same merchant, terminal and
        /// transaction ids. Any failure is logged with log id 0 and not rethrown, since nothing
        /// observes this background task.
        /// </summary>
        private static void LogException(string serviceName, List<ExceptionDetails> listExceptionDetails, CommunicationLog obj, long curCommunicationLogId, string clientIpAddress, int MessageTypeId, int MessageFormatId)
        {
            try
            {
                if (listExceptionDetails?.Any() == true)
                {
                    foreach (var item in listExceptionDetails)
                    {
                        if (!string.IsNullOrWhiteSpace(item.Message))
                        {
                            LogManager.LogException(item.Message, item.Exception
                            , curCommunicationLogId, clientIpAddress);
                        }
                        else
                        {
                            LogManager.LogException(item.Exception
                            , curCommunicationLogId, clientIpAddress);
                        }
                    }
                }

                int BatchId = obj.BatchId.HasValue ? obj.BatchId.Value : 0;
                // These times are taken when the exceptions are written, not when the original
                // request arrived.
                string RequestDateTime = DateTime.Now.ToString(), ResponseDateTime = DateTime.Now.ToString();
                int? TerminalNodeId = obj.TerminalNodeId;
                int? MerchantRefId = obj.MerchantRefId;

                int? MessageType = MessageTypeId;
                int? MessageFormat = MessageFormatId;

                long curCommunicationLog = obj.TransactionLogId.GetValueOrDefault();

                var ServiceName = RC5DataEncryption.EncryptData(serviceName);

                LogManager.LogCommunicationMessage(null, null, null, null,
                 curCommunicationLog, TerminalNodeId, MerchantRefId,
                  MessageType, MessageFormat, BatchId, RequestDateTime,
                   MasterTransactionId, ServiceName);
            }
            catch (Exception ex)
            {
                LogManager.LogException(ex, 0, null);
            }
        }

        /// <summary>
        /// fill communication log object
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private static CommunicationLog FillPendingRequestCommunicationLogObj(PendingRequest request)
        {
            // Builds the log ids from the in-memory entry, with TransactionId becoming
            // TransactionLogId; turning zero merchant and terminal ids into null is left to
            // SaveCommunicationLogsAndExceptionLogs.
            return new CommunicationLog()
                  {
                      BatchId = null,
                      RequestDateTime = DateTime.Now.ToString(),
                      ResponseDateTime = null,
                      MerchantRefId = request.MerchantRefId,
                      TerminalNodeId = (int?)request.TerminalNodeId,
                      TransactionLogId = request.TransactionId
                  };
        }

        /// <summary>
        /// fill communication log object
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private static CommunicationLog FillMomoPayCallBackReqCommunicationLogObj(MoMoPayCallBackReq request)
        {
            Guid guid;
            if (Guid.TryParse(request.externalId, out guid))
            {
                // The id is looked up in storage rather than in PendingRequests, so callbacks for
                // entries already dropped from memory still get their merchant, terminal and
                // transaction ids.
                var pendingReq = MomoPayCallBackRequestDBHelper.GetMomoPayCallBackRequest(guid);

                // When no stored request exists, MerchantRefId and TransactionLogId are null and
                // TerminalNodeId becomes 0, which the save step then turns into null.
                return new CommunicationLog()
                      {
                          BatchId = null,
                          RequestDateTime = DateTime.Now.ToString(),
                          ResponseDateTime = null,
                          MerchantRefId = pendingReq?.MerchantRefId,
                          TerminalNodeId = (int?)(pendingReq?.TerminalNodeId).GetValueOrDefault(),
                          TransactionLogId = pendingReq?.TransactionId
                      };
            }
            else
            {
                // An externalId that is not a Guid yields a record with no ids; it is still
                // logged, because the caller has already set InternalRequest.
                return new CommunicationLog();
            }
        }
    }
}
