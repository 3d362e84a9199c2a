/*
 * Runs one request through a fixed sequence and turns it into a response. ExecuteOperation checks
 * the header key, maintenance mode, user, session and idle timeout. It then validates the request
 * and runs the hooks, and either executes the operation directly with export-file bookkeeping, or
 * serialises the request as an approval pipeline record for users who need sign-off. Every
 * exception caught there is mapped by type to a Success code and an error ticket, so callers
 * receive a response rather than an exception. Fields such as profile, DataAuditChangeList,
 * PipelineMagicField and ExportFileFullPath are filled early in ExecuteOperation and read by the
 * audit, pipeline and export helpers later. Audit writes and user-activity updates are queued as
 * Hangfire background jobs, while the remaining helpers send user and support-ticket
 * notifications, write CSV, PDF or ZIP exports and record encrypted communication logs.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.EnumeratorTypes;
using Common.Exceptions;
using Common.Message;
using Common.Message.ApprovalPipelineMessages;
using Common.Message.AuditLogMessagess;
using Common.Message.BankNotificationManagement;
using Common.Message.Framework.core;
using Common.Message.MerchantMessages;
using Framework.Definitions;
using Framework.Definitions.Transform;
using Framework.Implementations;
using Framework.Implementations.Audits;
using Framework.Implementations.Merchants;
using Framework.Implementations.PipeLine;
using Framework.Implementations.SubSystems;
using Framework.Manager;
using Framework.Utility.Management.Implementations.SubSystems;
using Hangfire;
using Newtonsoft.Json;
using PBL.Adapters;
using PBL.DBHelper;
using PBL.EntityDBHelper;
using PBL.Security;
using PBL.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.UI;
using Resources = Common.Constants.Resources;

namespace Framework.Core
{
    /// <summary>
    /// Generic base for operations whose request derives from TransformRequestBase and whose
    /// response derives from TransformResponseBase. Its fields are rewritten during each
    /// ExecuteOperation call, so they always describe the latest request run on this instance.
    /// </summary>
    public abstract class TransformOperationBase<T, R> : PBLOperationBase<T, R>
        where T : TransformRequestBase, new()
        where R : TransformResponseBase, new ()
    {
        #region Properties

        /// <summary>
        /// Merchant for the current transaction; FillAdapterData copies it into the adapter as
        /// TransactionMerchant and also passes it to FetchMerchantChannel.
        /// </summary>
        protected Merchant requestMerchant = null;
        /// <summary>
        /// Terminal for the current transaction; FillAdapterData copies it into the adapter as
        /// TransactionTerminal.
        /// </summary>
        protected Terminal requestTerminal = null;
        /// <summary>
        /// Communication log id handed to the adapter by FillAdapterData; it stays 0 unless a
        /// subclass assigns it.
        /// </summary>
        protected long CurrCommunicationLog = 0L;
        /// <summary>
        /// Loaded in ExecuteOperation from request.CurrentUserId. It stays null only for anonymous
        /// requests that carry no user id. FillExportFile reads its UserId and GetExportFileName
        /// its UserName.
        /// </summary>
        public UserProfile profile = null;
        /// <summary>
        /// When true, ExecuteOperation skips the header key, session, timeout and activity-update
        /// steps and runs CheckHMAC instead. Such a request is also never routed to the approval
        /// pipeline.
        /// </summary>
        public virtual bool AllowAnonymous { get; set; }
        /// <summary>
        /// Passed to SaveExportFile, which forwards it to AddUnicodeDisclaimer; overriding classes
        /// can return false to change that output.
        /// </summary>
        public virtual bool IsApplyUnicode
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// Merchant passed to ValidateSystemMode by GetSystemMode.
        /// </summary>
        public virtual Merchant RequestMerchant { get; set; }
        /// <summary>
        /// When true, ExecuteOperation still requires a user profile but skips the session id
        /// match, the idle timeout and the queued activity update.
        /// </summary>
        public virtual bool IsBackgroundTask { get; set; }
        public bool IsContinueExecution { get; set; }
        /// <summary>
        /// Set to English for every non-anonymous request. It selects the thread culture through
        /// GetCulture and, on the password-reset path, the Arabic or default SMS template.
        /// </summary>
        public CUBELang RequestLanguage { get; set; }
        /// <summary>
        /// Also turns on audit change collection in ExecuteOperation. The pipeline itself is used
        /// only for bank users who lack approval permission.
        /// </summary>
        public virtual bool IsAllowPipeline { get; set; }//set true for the operation that need to pass from pipeline
        /// <summary>
        /// When true, ExecuteOperation collects the changed fields and afterwards saves an audit
        /// log for non-approvers.
        /// </summary>
        public virtual bool IsAllowAudit { get; set; }
        /// <summary>
        /// ExecuteOperation sets this to true when the request must go to approval, and never sets
        /// it back to false.
        /// </summary>
        public virtual bool IsPipeline { get; set; }//set true for the operation that need to pass from pipeline
        /// <summary>
        /// Filled by GetChangingForAudit, then serialised into both the approval pipeline record
        /// and the audit action log. ComposeAuditData rewrites its document file-path entries in
        /// place.
        /// </summary>
        public virtual List<DataAudit> DataAuditChangeList { get; set; }//the changing fileds wil save when need to save
        /// <summary>
        /// Written as BankId on the audit action log; SaveAuditLogData replaces it when a bankId
        /// argument is supplied.
        /// </summary>
        public virtual long? BankIdForAudit { get; set; }
        public virtual bool AllowCallUPG { get; set; }//set true for the operation that allow to call outside UPG
        /// <summary>
        /// Together with PipelineAction, chooses the audit message in SaveAuditLogData. It is
        /// stored as OperationType on pipeline and audit records.
        /// </summary>
        public PipelineOperations PipelineOperation { get; set; }
        /// <summary>
        /// Compared with each approval-module access row in CheckUserPermisionToApproval to decide
        /// whether the user is an approver.
        /// </summary>
        public PipelineOperations PermisionForApproved { get; set; }//the operation that user nneed to have it to do approval for this transaction
        /// <summary>
        /// Stored as MagicField on the approval pipeline and as Destination on the audit action
        /// log.
        /// </summary>
        public string PipelineMagicField { get; set; }
        /// <summary>
        /// Folder part of the export file name, and the entry name of the PDF inside a ZIP export.
        /// When it is blank, FillExportFile creates no export.
        /// </summary>
        public virtual string ReportFileName { get; set; }
        /// <summary>
        /// Relative export name, for example "Sales\&lt;guid&gt;.csv"; it is returned to the caller
        /// as ExportFileUrl.
        /// </summary>
        public string ExportFileName { get; set; }
        /// <summary>
        /// Absolute path the export is written to; it is null when GetExportFileName finds no
        /// profile or no configured export folder.
        /// </summary>
        public string ExportFileFullPath { get; set; }
        #endregion

        /// <summary>
        /// Unit of work created anew for each ExecuteOperation call, after the header, maintenance
        /// and authorisation-type checks have passed.
        /// </summary>
        protected Uow CurrentUow { get; set; }

        /// <summary>
        /// This used to get the cutlure of the language to set the datetime r<br />
        /// egional settings
        /// </summary>
        /// <param name="lang"></param>
        /// <returns></returns>
        protected CultureInfo GetCulture(CUBELang lang)
        {
            // Only Arabic maps to the Arabic culture; every other language value falls back to the
            // English culture.
            if (lang == CUBELang.Arabic)
            {
                return new CultureInfo(MwServerConstants.ArCulture);
            }
            else
            {
                return new CultureInfo(MwServerConstants.EnCulture);
            }
        }


        /// <summary>
        /// Throws only when the parameter exists, IgnoreCheckMaintenanceMode is false and the value
        /// parses as boolean true. A value such as "yes" fails TryParse and does not block. The
        /// PBLSystemException is reported by ExecuteOperation as SystemError.
        /// </summary>
        protected override void CheckMaintenanceMode()
        {
            var param = SysConfigurationManager.GetMaintenanceMode();
            bool flag;
            if (param != null && !IgnoreCheckMaintenanceMode && bool.TryParse(param.ParamValue, out flag) && flag)
            {
                throw new PBLSystemException("System currently in Maintenance mode.");
            }
        }

        /// <summary>
        /// The steps run in a fixed order, and every exception raised inside the try is turned into
        /// a response. A failure at any step therefore skips all later steps, including the audit
        /// save.
        /// </summary>
        public override R ExecuteOperation(T request)
        {
            // R has a parameterless constructor because of the new() constraint, so this always
            // yields an empty response to fill or to carry errors.
            var response = (R)Activator.CreateInstance(typeof(R));

            try
            {
                //validate the header
                if (!AllowAnonymous)
                {
                    // For non-anonymous calls the header key check runs first, so a caller with a
                    // wrong key gets NotAuthorized even when the system is in maintenance.
                    CheckedHeader();
                    // Anonymous requests skip this assignment and keep whatever RequestLanguage
                    // value is already set.
                    RequestLanguage = CUBELang.English;
                }
                // Runs for anonymous and authenticated requests alike.
                CheckMaintenanceMode();

                //check the request for the authorizaion type
                CheckAuthorizationType(request);

                //create the uow for this request.
                CurrentUow = new Uow(new RepositoryProvider(new RepositoryFactories()));

                // The culture is set on the current thread, so later date and number formatting on
                // this thread follows the request language.
                Thread.CurrentThread.CurrentCulture = GetCulture(RequestLanguage);

                // Becomes true only for bank users with approval access to PermisionForApproved.
                // Such users are executed directly and no audit is saved for them here.
                var isApproval = false;
                if (!AllowAnonymous)
                {
                    //set profile
                    profile = UserProfileDBHelper.GetUserProfile(request.CurrentUserId.GetValueOrDefault(), false);

                    //validate user
                    if (profile == null)
                    {
                        // A user id that matches no profile is rejected as not authorised before
                        // any session checks.
                        throw new PBLNotAuthorizedException(UserModuleConstants.UserNotAuthorizes);
                    }

                    // Background tasks have no browser session, so the session and timeout checks
                    // below apply only to interactive requests.
                    if (!IsBackgroundTask)
                    {
                        //check the session
                        if (profile.CurrentSessionId == null)
                        {
                            // A profile with no current session has been logged out.
                            throw new PBLNotAuthorizedException(UserModuleConstants.SessionTerminated);
                        }

                        //if logged in from another session, then reject the request.
                        //the last session will alaways the valid session
                        if (!profile.CurrentSessionId.Equals(request.SessionId))
                        {
                            // Only the session stored on the profile is valid, so an older session
                            // is rejected once the same user logs in elsewhere.
                            throw new PBLNotAuthorizedException(UserModuleConstants.AnotherSessionLogin);
                        }

                        //read the logout timeout from the configuration
                        int timeoutValue = 0;
                        // If the timeout parameter is missing or not an integer, timeoutValue
                        // stays 0 and any recorded past activity counts as expired. Example:
                        // timeout 15 and last activity at 10:00 gives 10:15; at 10:16 that is
                        // earlier than now, so the session is terminated.
                        int.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.LogOutTimeOut), out timeoutValue);
                        // A profile with no LastActivityDate is never timed out by this check.
                        if (profile.LastActivityDate.HasValue && profile.LastActivityDate.Value.AddMinutes(timeoutValue) < DateTime.Now)
                        {
                            // An expired idle time is reported with the same message as a
                            // terminated session.
                            throw new PBLNotAuthorizedException(UserModuleConstants.SessionTerminated);
                        }

                        //update the user activity
                        BackgroundJob.Enqueue(() => UpdateUserStatus(profile.UserId));
                    }
                }
                else
                {
                    //validate user for reset passord page, to validate reseting password is done correctly
                    if (request != null && request.CurrentUserId.HasValue)
                    {
                        //set profile
                        profile = UserProfileDBHelper.GetUserProfile(request.CurrentUserId.GetValueOrDefault(), false);

                        //validate user
                        if (profile == null)
                        {
                            // On the anonymous path a supplied user id must still resolve to a
                            // profile; without a user id the profile stays null.
                            throw new PBLNotAuthorizedException(UserModuleConstants.UserNotAuthorizes);
                        }
                    }

                    //check Hmac
                    CheckHMAC(request);
                }

                //validate the request
                ValidateRequest(request);

                //valiadte the request parameter.
                ValidateRequestParam(request);

                //call the before execute function.
                BeforeExecute(request, response);

                //get the pipeline user data
                FillPipelineData(request);

                // Changed fields are gathered before the pipeline decision, so both the direct
                // path and the pipeline path can use DataAuditChangeList.
                if (IsAllowPipeline || IsAllowAudit)
                {
                    FillCurrentDataForAudit(request);
                    // The result replaces any earlier list and is what the pipeline check and the
                    // audit serialisation read.
                    DataAuditChangeList = GetChangingForAudit(request, false, request.CurrentUserBankId);
                }

                //check if user eligbible for pipeline
                if (profile != null && profile.BankId.HasValue)
                {
                    // Approval permission is checked only for users tied to a bank; other users
                    // keep isApproval false.
                    isApproval = CheckUserPermisionToApproval(profile);

                }

                // Example: a bank maker without approval access on a pipeline-enabled operation is
                // diverted to approval, while a bank approver on the same operation executes
                // directly.
                if ((IsAllowPipeline && profile != null && profile.BankId.HasValue) && !isApproval && !AllowAnonymous)
                {
                    // Once set here, the direct Execute branch below is skipped.
                    IsPipeline = true;
                }
                // Runs on both the direct and the pipeline path, always with English as the
                // language.
                GetSystemMode();

                // On the direct path FillExportFile runs before Execute, so ExportFileFullPath and
                // the export record exist before the operation runs. UpdateResponeForExportFile
                // runs last.
                if (!IsPipeline)
                {
                    // Does nothing unless the request asks for an export and ReportFileName is
                    // set.
                    FillExportFile(request);

                    // Subclass work happens here; exceptions it throws are caught below and turned
                    // into an error response.
                    Execute(request, response);

                    // Runs only after Execute returns without throwing.
                    AfterExecute(request, response);

                    // Only sets ExportFileUrl when the request is an export.
                    UpdateResponeForExportFile(request, response);

                }
                else
                {
                    // Pipeline-specific preparation; nothing is persisted as a change until
                    // SaveApprovalPipeline below.
                    ExecuteForPipeline(request, response);

                    // A pipeline submission needs at least one changed field, except for deletes.
                    // Otherwise a business error is raised and the response is marked Failed.
                    if ((DataAuditChangeList != null && DataAuditChangeList.Any()) || PipelineAction == PipelineActions.Delete)
                    {
                        // The logo is written to a temporary image file and replaced by its path,
                        // so the serialised request stores a path instead of the image bytes.
                        if (request is SaveMerchantReq && (request as SaveMerchantReq).Merchant.Logo != null)
                            GetImage(request);
                        // The new pipeline id is returned to the caller and also passed to the
                        // audit log below.
                        response.PipelineId = SaveApprovalPipeline(request, profile);
                        // Tells the caller the change is waiting for approval rather than applied.
                        response.IsSubmittedForApproval = true;
                    }
                    else
                    {
                        throw new PBLBusinessException(MwServerConstants.NoAnyChangeInRequest);
                    }
                }

                //save audit data
                if (IsAllowAudit && !isApproval && profile != null)
                {
                    // isApprover is false here, so the audit message labels the user as Maker;
                    // response.PipelineId is null on the direct path.
                    SaveAuditLogData(request, profile, response.PipelineId, false, PipelineMagicField);
                }
            }
            catch (PBLNotAuthorizedException solranexNotAuthorizedExp)
            {
                // Catch blocks run from most specific to most general. Each one logs the
                // exception, maps its type to a Success code and formats the logged id into
                // ErrorTicket.
                var errortecket = LogManager.LogException(solranexNotAuthorizedExp, 0, clientIpAddress);
                response.Success = SuccessEnum.NotAuthorizes;
                response.Errors = new List<string>() { solranexNotAuthorizedExp.Message };
                response.ErrorTicket = string.Format(MwServerConstants.ErrorTicketFormat, errortecket);
            }
            catch (PBLBusinessException solranexBusinessExp)
            {
                // Business rule violations, such as an unchanged pipeline request, surface as
                // Failed.
                var errortecket = LogManager.LogException(solranexBusinessExp, 0, clientIpAddress);
                response.Success = SuccessEnum.Failed;
                response.Errors = new List<string>() { solranexBusinessExp.Message };
                response.ErrorTicket = string.Format(MwServerConstants.ErrorTicketFormat, errortecket);
            }
            catch (PBLSystemException solranexSystemExp)
            {
                // Maintenance mode and other system exceptions surface as SystemError.
                var errortecket = LogManager.LogException(solranexSystemExp, 0, clientIpAddress);
                response.Success = SuccessEnum.SystemError;
                response.Errors = new List<string>() { solranexSystemExp.Message };
                response.ErrorTicket = string.Format(MwServerConstants.ErrorTicketFormat, errortecket);
            }
            catch (Exception exp)
            {
                // Any other exception, including null references from helpers, surfaces as
                // Exception with its raw message.
                var errortecket = LogManager.LogException(exp, 0, clientIpAddress);
                response.Success = SuccessEnum.Exception;
                response.Errors = new List<string>() { exp.Message };
                response.ErrorTicket = string.Format(MwServerConstants.ErrorTicketFormat, errortecket);
            }

            return response;
        }

        /// <summary>
        /// This used to check header key
        /// </summary>

        public void CheckedHeader()
        {
            // Outside an HTTP request, for example in a background job, there is no context and
            // the key check is skipped.
            if (HttpContext.Current != null)
            {
                string headerKey = HttpContext.Current?.Request.Headers[KeyAuthConstants.KeyAuth];

                // Exact string comparison, so a missing header (null) is rejected like a wrong
                // value.
                if (headerKey != KeyAuthConstants.KeyAuthValue)
                {
                    throw new PBLNotAuthorizedException(UserModuleConstants.UserNotAuthorizes);
                }
            }
        }

        public override void FillExportFile(T requestParameter)
        {
            // ZIP takes priority over PDF, and CSV is the default. Example: ReportFileName "Sales"
            // with PDF requested gives "Sales\<32 uppercase hex digits>.pdf".
            if (requestParameter.IsForExport && !string.IsNullOrWhiteSpace(ReportFileName))
            {
                ExportFileName = Path.Combine(ReportFileName,
                                                 $"{Guid.NewGuid().ToString("N").ToUpper()}.{(requestParameter.IsForZIPExport ? "zip" : (requestParameter.IsForPDFExport ? "pdf" : "csv"))}");

                // GetExportFileName can return null, in which case the record below is saved with
                // a null full path.
                ExportFileFullPath = GetExportFileName(requestParameter.IsForExport, ExportFileName);

                ExportedFilesDownload export = new ExportedFilesDownload();
                export.ExportFileName = this.ReportFileName;
                export.ExportFileFullPath = this.ExportFileFullPath;
                export.CreateDate = DateTime.Now;
                // Reads profile.UserId, so an export request needs a loaded profile; a null
                // profile throws and is reported through the generic Exception branch.
                export.UserId = this.profile.UserId;
                export.Status = (int)ExportFileStatus.New; // so when the hangfire job pick it up it will update it to pending
                // The record is created before Execute runs; CallGetAndSaveExportFile later marks
                // it Completed.
                var id = ExportedFilesDownloadsDBHelper.SaveExportedFilesDownload(export);
            }
        }

        public override void UpdateResponeForExportFile(T requestParameter, R responseParameter)
        {
            if (requestParameter.IsForExport)
            {
                // The caller receives the relative ExportFileName, not the full server path. It is
                // null when FillExportFile skipped a blank ReportFileName.
                responseParameter.ExportFileUrl = ExportFileName;
            }
        }

        /// <summary>
        /// Used to get mode of system
        /// </summary>
        protected void GetSystemMode()
        {
            // Validation runs only when CheckSystemMode is set, always in English and against
            // RequestMerchant.
            if (CheckSystemMode)
            {
                ValidateSystemMode(CUBELang.English, RequestMerchant);
            }
        }

        /// <summary>
        /// Used to save audit data
        /// </summary>
        /// <param name="request"></param>
        /// <param name="currentProfile"></param>
        /// <param name="pipeLineId"></param>
        /// <param name="isApprover"></param>
        protected void SaveAuditLogData(T request, UserProfile currentProfile, long? pipeLineId, bool isApprover = true,
            string magicField = null, List<DataAudit> dataAuditChangeList = null, long? bankId = null)
        {
            // Each optional argument overrides the stored instance value only when supplied, and
            // the override remains on the instance afterwards.
            if (!string.IsNullOrWhiteSpace(magicField))
            {
                PipelineMagicField = magicField;
            }
            if (dataAuditChangeList!=null)
            {
                DataAuditChangeList = dataAuditChangeList;
            }
            if (bankId!=null)
            {
                BankIdForAudit = bankId;
            }
            // Operation and action select a message constant. Users have five actions and
            // merchants three. For terminals, any action other than create or update is logged as
            // TerminalDelete. For transactions, dispute and waive are both logged as
            // DisputeTransaction; any other combination writes no audit.
            if (PipelineOperation == PipelineOperations.User)
            {
                if (PipelineAction == PipelineActions.Create)
                {
                    ComposeAuditData(request, currentProfile, PipelineOperations.User.ToString(), ComposeAuditMessage(isApprover, currentProfile.UserName, PipeLineActionsConstants.UserCreate), pipeLineId);
                }
                else if (PipelineAction == PipelineActions.Update)
                {
                    ComposeAuditData(request, currentProfile, PipelineOperations.User.ToString(), ComposeAuditMessage(isApprover, currentProfile.UserName, PipeLineActionsConstants.UserUpdate), pipeLineId);
                }
                else if (PipelineAction == PipelineActions.Delete)
                {
                    ComposeAuditData(request, currentProfile, PipelineOperations.User.ToString(), ComposeAuditMessage(isApprover, currentProfile.UserName, PipeLineActionsConstants.UserDelete), pipeLineId);
                }
                else if (PipelineAction == PipelineActions.Status) //status
                {
                    // PipelineOperation.ToString() is "User" here, the same value the earlier
                    // branches pass explicitly.
                    ComposeAuditData(request, currentProfile, PipelineOperation.ToString(), ComposeAuditMessage(isApprover, currentProfile.UserName, PipeLineActionsConstants.UserStatus), pipeLineId);
                }
                else if (PipelineAction == PipelineActions.UserResetPassword)
                {
                    ComposeAuditData(request, currentProfile, PipelineOperation.ToString(), ComposeAuditMessage(isApprover, currentProfile.UserName, PipeLineActionsConstants.UserResetPassword), pipeLineId);
                }
            }
            else if (PipelineOperation == PipelineOperations.Merchant)
            {
                if (PipelineAction == PipelineActions.Create)
                {
                    ComposeAuditData(request, currentProfile, PipelineOperation.ToString(), ComposeAuditMessage(isApprover, currentProfile.UserName, PipeLineActionsConstants.MerchantCreate), pipeLineId);
                }
                else if (PipelineAction == PipelineActions.Update)
                {
                    ComposeAuditData(request, currentProfile, PipelineOperation.ToString(), ComposeAuditMessage(isApprover, currentProfile.UserName, PipeLineActionsConstants.MerchantUpdate), pipeLineId);
                }
                else if (PipelineAction == PipelineActions.Delete)
                {
                    ComposeAuditData(request, currentProfile, PipelineOperation.ToString(), ComposeAuditMessage(isApprover, currentProfile.UserName, PipeLineActionsConstants.MerchantDelete), pipeLineId);
                }
            }
            else if (PipelineOperation == PipelineOperations.Terminal)
            {
                if (PipelineAction == PipelineActions.Create)
                {
                    ComposeAuditData(request, currentProfile, PipelineOperation.ToString(), ComposeAuditMessage(isApprover, currentProfile.UserName, PipeLineActionsConstants.TerminalCreate), pipeLineId);
                }
                else if (PipelineAction == PipelineActions.Update)
                {
                    ComposeAuditData(request, currentProfile, PipelineOperation.ToString(), ComposeAuditMessage(isApprover, currentProfile.UserName, PipeLineActionsConstants.TerminalUpdate), pipeLineId);
                }
                else
                {
                    // This else catches every terminal action that is not Create or Update.
                    ComposeAuditData(request, currentProfile, PipelineOperation.ToString(), ComposeAuditMessage(isApprover, currentProfile.UserName, PipeLineActionsConstants.TerminalDelete), pipeLineId);
                }
            }
            else if (PipelineOperation == PipelineOperations.Transaction)
            {
                if (PipelineAction == PipelineActions.DisputeTransaction || PipelineAction == PipelineActions.WaiveTransaction)
                {
                    // Waive actions reuse the dispute message constant.
                    ComposeAuditData(request, currentProfile, PipelineOperation.ToString(), ComposeAuditMessage(isApprover, currentProfile.UserName, PipeLineActionsConstants.DisputeTransaction), pipeLineId);
                }
            }
        }

        /// <summary>
        /// This used to compse audit message
        /// </summary>
        /// <param name="isApprover"></param>
        /// <param name="userName"></param>
        /// <param name="operation"></param>
        /// <returns></returns>
        private string ComposeAuditMessage(bool isApprover, string userName, string operation)
        {
            // The first placeholder receives "Approver" or "Maker", the second the user name and
            // the third the action text.
            return string.Format(PipeLineActionsConstants.AuditActionMessage, (isApprover ? "Approver" : "Maker"), userName, operation);
        }

        /// <summary>
        /// Used to set audit data
        /// </summary>
        /// <param name="request"></param>
        /// <param name="currentProfile"></param>
        /// <param name="pipeLineOperation"></param>
        /// <param name="pipeLineAction"></param>
        /// <param name="pipelineId"></param>
        private void ComposeAuditData(T request, UserProfile currentProfile, string pipeLineOperation, string pipeLineAction, long? pipelineId)
        {
            // Session-level audit record with empty Data; SaveAuditActionData reuses it or creates
            // a new one.
            Audit userAudit = new Audit()
            {
                IpAddress = request.RequestIp,
                UserName = currentProfile.UserName,
                Data = string.Empty
            };


            userAudit.UserId = currentProfile.UserId;
            userAudit.SessionId = request.AuditLogSessionId;

            //for pipelines store the difference
            string oldDataUpdateSerialized = null;
            // A null list leaves the serialised change data null, while an empty list serialises
            // as "[]".
            if (DataAuditChangeList != null)
            {
                if (DataAuditChangeList.Any())
                {
                    // Only entries whose name starts with "Merchant Documents" and ends with
                    // "FilePath" are rewritten, so stored file paths are replaced by a document
                    // label.
                    foreach (var item in DataAuditChangeList.Where(s => s.FieldName.ToString().StartsWith("Merchant Documents")).Where(s => s.FieldName.ToString().EndsWith("FilePath")))
                    {
                        var logFieldName = item.FieldName;
                        if (!string.IsNullOrWhiteSpace(item.FieldName))
                        {
                            // Example: "Merchant Documents [Trade License] FilePath" gives start
                            // 20 and the matching "]", yielding "Trade License". With no "[",
                            // IndexOf returns -1, start becomes 0 and the full field name is kept.
                            int index_start = item.FieldName.IndexOf("[") + 1;
                            int index_End = item.FieldName.IndexOf("]", index_start);
                            if (index_start > 0 && index_End > 0)
                            {
                                logFieldName = item.FieldName.Substring(index_start, index_End - index_start);
                            }
                        }
                        // Blank values stay blank, so an added or removed document still shows as
                        // an empty side.
                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            item.FieldOldValue = logFieldName;
                        }
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            item.FieldNewValue = logFieldName;
                        }
                    }
                }
                // The rewritten entries live on the shared list, so anything serialising
                // DataAuditChangeList afterwards sees the labels.
                oldDataUpdateSerialized = JsonConvert.SerializeObject(this.DataAuditChangeList);
            }

            // ActionType and OperationType come from the current instance values, not from the
            // arguments.
            var userAction = new AuditactionLog()
            {
                ActionValue = pipeLineAction,
                ActionDate = DateTime.Now,
                ActionName = pipeLineOperation,
                PipelineId = pipelineId,
                OldDataUpdateSerialized = oldDataUpdateSerialized,
                ActionType = (int)PipelineAction,
                OperationType = (int)PipelineOperation,
                Destination = PipelineMagicField,
                BankId =  BankIdForAudit
            };

            var requestToHangfire = new LogAuditReq { UserAudit = userAudit, UserAction = userAction };

            // Hangfire serialises the arguments when the job is enqueued and runs
            // SaveAuditActionData later, outside this request; AuditId is passed as a string.
            BackgroundJob.Enqueue(() => SaveAuditActionData(request.SessionId, request.AuditLogSessionId, userAudit, userAction, request.AuditId.ToString()));
        }

        /// <summary>
        /// Resolves which audit row the action belongs to. With a session id and a positive portal
        /// id, that id is used. With a session id and no usable id, the audit found for the session
        /// is reused or a new one is created. Without a session id, a new audit is always created.
        /// </summary>
        public void SaveAuditActionData(string requestSessionId, string userAuditSessionId, Audit userAudit, AuditactionLog userAction, string portalAuditId)
        {
            try
            {
                int auditId = 0;
                // Example: "42" parses to 42 and skips the lookup; a null or non-numeric value
                // leaves 0, which forces the lookup or creation.
                int.TryParse(portalAuditId, out auditId);

                if (!string.IsNullOrWhiteSpace(userAuditSessionId))
                {
                    if (!(auditId > 0))
                    {
                        var audit = AuditsDBHelper.GetAuditActionsBySessionIdSelectOne(userAuditSessionId, 0, 0);
                        if (audit != null)
                        {
                            auditId = audit.AuditId;
                        }
                        else
                        {
                            //create new audit
                            auditId = AuditsDBHelper.SaveAudit(userAudit);
                        }
                    }
                }
                else
                {
                    //always new page request
                    auditId = AuditsDBHelper.SaveAudit(userAudit);
                }

                // Links the action to the resolved audit before it is saved.
                userAction.AuditId = auditId;

                AuditActionLogDBHelper.SaveAuditActionLog(userAction);
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown, so Hangfire records the job as failed.
                LogManager.LogException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// This used to create body email, and send notification
        /// </summary>
        /// <param name="bankName"></param>
        /// <param name="roleName"></param>
        /// <param name="fullName"></param>
        /// <param name="userName"></param>
        /// <param name="Password"></param>
        /// <param name="Email"></param>
        /// <param name="Phone"></param>
        /// <param name="bankId"></param>
        /// <param name="isSendEmail"></param>
        /// <param name="isSendSMS"></param>
        /// <param name="isUserCreation"></param>
        /// <returns></returns>
        protected bool CheckSendNotificationWithUserUpdates(string bankName, string roleName, string fullName, string userName, string Password, string Email, string Phone, long bankId, out bool isSendEmail, out bool isSendSMS, bool isUserCreation = true, int? NotificationMethod = null, decimal? merchantId = null, BankNotificationModel bankNotificationModel = null, bool? isIXNETRO = null)
        {
            // Email method reads the per-bank SendEmailWithPassword flag, where an unparseable
            // value means false. Both or DeliveryMethod always sends email. SMS or no method sends
            // none.
            isSendEmail = false;

            if (NotificationMethod.HasValue && NotificationMethod.Value == (int)Common.EnumeratorTypes.BankNotificationMethod.Email)
            {
                bool.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.SendEmailWithPassword, bankId), out isSendEmail);
            }
            else if ((NotificationMethod.HasValue && NotificationMethod.Value == (int)Common.EnumeratorTypes.BankNotificationMethod.Both) || (NotificationMethod.HasValue && NotificationMethod.Value == (int)Common.EnumeratorTypes.BankNotificationMethod.DeliveryMethod))
            {
                isSendEmail = true;
            }

            // isIXNETRO suppresses only the sending; isSendEmail stays true and still counts in
            // the return value.
            if (isSendEmail && !(isIXNETRO.GetValueOrDefault()))
            {
                string emailBody = string.Empty;
                string emailSubject = string.Empty;
                string systemName = Resources.PBL_App_GlobalResources.SystemNameForEmailTemplate;

                //set the notification object
                var notificationObject = new NotificationObject()
                {
                    FullName = fullName,
                    UserName = userName,
                    Password = Password,
                    BankName = bankName,
                    UserRoleName = roleName,
                    SystemName = systemName,
                    MerchantId = merchantId
                };

                if (isUserCreation)
                {
                    //fill login page url
                    bool isBankUser = !string.IsNullOrWhiteSpace(roleName) &&
                                                                                (roleName == SystemUserType.BankEndUser.ToString()
                                                                                || roleName == SystemUserType.BankAdministrator.ToString()
                                                                                || roleName == SystemUserType.BankSupervisor.ToString()
                                                                                || roleName == SystemUserType.BackEndUser.ToString()
                                                                                || roleName == SystemUserType.Support.ToString());

                    // In the CUBE environment, bank users get the standard creation template and
                    // all other roles get the bank-or-terminal template. Other environments always
                    // use the standard one.
                    if (Resources.PBL_App_GlobalResources.EnvironmentName == EnvironmentName.CUBE.ToString())
                    {
                        //for manage cube
                        emailBody = SysConfigurationManager.GetConfParameterValue(
                                                                        isBankUser
                                                                        ? ConfParameterConstants.UserCreationBodyEmailTemplate
                                                                        : ConfParameterConstants.UserCreationBodyEmailTemplateBankOrTerminal, bankId);
                    }
                    else
                    {
                        //for switch cube
                        emailBody = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.UserCreationBodyEmailTemplate, bankId);
                    }

                    // Blank templates are passed on unchanged, so an empty body or subject can
                    // still be sent.
                    if (!string.IsNullOrWhiteSpace(emailBody))
                    {
                        emailBody = emailBody.ReplaceMailTemplete(notificationObject);
                    }

                    //replace mail with its value
                    emailSubject = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.UserCreationSubjectEmailTemplate, bankId);
                    if (!string.IsNullOrWhiteSpace(emailSubject))
                    {
                        emailSubject = emailSubject.ReplaceMailTemplete(notificationObject);
                    }

                    // The same send call is used for creation and reset; only the templates
                    // differ.
                    SendEmailAsync(Email, emailSubject, emailBody, true, null, string.Empty, bankId, null, true, bankNotificationModel);
                }
                else
                {
                    emailBody = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.UserResetPasswordBodyEmailTemplate, bankId);
                    if (!string.IsNullOrWhiteSpace(emailBody))
                    {
                        emailBody = emailBody.ReplaceMailTemplete(notificationObject);
                    }

                    emailSubject = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.UserResetPasswordSubjectEmailTemplate, bankId);
                    if (!string.IsNullOrWhiteSpace(emailSubject))
                    {
                        emailSubject = emailSubject.ReplaceMailTemplete(notificationObject);
                    }

                    SendEmailAsync(Email, emailSubject, emailBody, true, null, string.Empty, bankId, null, true, bankNotificationModel);
                }
            }

            // Email method reads the per-bank SendSMSWithPassword flag, while SMS, Both and
            // DeliveryMethod always send SMS.
            isSendSMS = false;

            if (NotificationMethod.HasValue && NotificationMethod.Value == (int)Common.EnumeratorTypes.BankNotificationMethod.Email)
            {
                bool.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.SendSMSWithPassword, bankId), out isSendSMS);
            }
            else if ((NotificationMethod.HasValue && NotificationMethod.Value == (int)Common.EnumeratorTypes.BankNotificationMethod.SMS) || (NotificationMethod.HasValue && NotificationMethod.Value == (int)Common.EnumeratorTypes.BankNotificationMethod.Both) || (NotificationMethod.HasValue && NotificationMethod.Value == (int)Common.EnumeratorTypes.BankNotificationMethod.DeliveryMethod))
            {
                isSendSMS = true;
            }

            if (isSendSMS)
            {
                if (isUserCreation)
                {
                    // Without a phone number no SMS is sent, but isSendSMS stays true.
                    if (!string.IsNullOrEmpty(Phone))
                    {
                        var message = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.UserCreationSendSMSMessage, bankId);
                        // The creation message receives user name and password. A second copy is
                        // built with the password replaced by asterisks of equal length, so
                        // "abc123" becomes "******".
                        SendSmsAsync(Phone, string.Format(message, userName, Password), string.Format(message, userName, new string('*', Password.Length)), 0, bankId, bankNotificationModel);
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(Phone))
                    {
                        // The Arabic template is chosen only when RequestLanguage is Arabic.
                        var param = RequestLanguage == CUBELang.Arabic ? ConfParameterConstants.UserNewPasswordSendSMSMessage_Ar : ConfParameterConstants.UserNewPasswordSendSMSMessage;
                        var message = SysConfigurationManager.GetConfParameterValue(param, bankId);
                        // The reset message has a single placeholder for the new password, with
                        // the same masked copy.
                        SendSmsAsync(Phone, string.Format(message, Password), string.Format(message, new string('*', Password.Length)), 0, bankId, bankNotificationModel);
                    }
                }
            }

            // True if either channel was selected, even when email was suppressed or no phone was
            // given.
            return isSendEmail || isSendSMS;
        }

        /// <summary>
        /// Used to send support ticket notifications for bank manager
        /// </summary>
        /// <returns></returns>
        protected bool SendSupportTicketNotifications(bool isHandled, string ticketNumber, long bankId, string merchantId, string merchantName, string message, string requestTypeName, string terminalId, bool isFromMerchantApp, string creatorName, int merchantRefId, int terminalRefId)
        {
            // Returns false only when sending is enabled but the bank has no configuration or no
            // support email. When the flag is off or unparseable, nothing is sent and true is
            // returned.
            bool returnResult = true;
            bool.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.SendEmailWithSupportTicket, bankId), out bool isSendEmail);

            if (isSendEmail)
            {
                // get and cache bank configuration
                var bankConfiguration = CacheManager.Instance.GetBankConfiguration(bankId);
                // Bank configuration comes from CacheManager. If it is missing or has no support
                // ticket address, the method stops before building anything.
                if (bankConfiguration == null || string.IsNullOrWhiteSpace(bankConfiguration.SupportTicketEmail))
                {
                    return false;
                }

                BankNotificationModel bankNotificationModel = null;
                // The notification model is attached only when the bank has a positive
                // HostRefIdForNotification; otherwise null is passed.
                if (bankConfiguration != null && ((bankConfiguration.HostRefIdForNotification.GetValueOrDefault()) > 0))
                {
                    // enrich bank notification details
                    bankNotificationModel = new BankNotificationModel()
                    {
                        MerchantId = merchantId,
                        TerminalId = terminalId,
                        Action = BankNotificationManagementConstants.SupportTicket,
                        MerchantName = merchantName,
                        MerchantRefId = merchantRefId.ToString(),
                        TerminalNodeId = terminalRefId.ToString(),
                        SupportTicketMessage = message
                    };
                }

                // the email receipients from the bank configuration
                var emailTo = bankConfiguration.SupportTicketEmail;
                // Handled tickets use the closed-ticket body and open ones the default body.
                string body = isHandled ? Resources.PBL_App_GlobalResources.SupportTicketSendEmailBodyClosed : Resources.PBL_App_GlobalResources.SupportTicketSendEmailBodyDefault;
                string subject = string.Empty;
                string bodyMessage = string.Empty;

                // The subject names "Merchant App" or the environment name as the source, followed
                // by the ticket number.
                subject = string.Format(Resources.PBL_App_GlobalResources.SupportTicketSendEmailSubject, isFromMerchantApp ? "Merchant App" : Resources.PBL_App_GlobalResources.EnvironmentName, ticketNumber);

                string terminalIdStr = string.Empty;
                // Merchant-app tickets never show a terminal line, even when a terminal id is
                // given.
                if (!isFromMerchantApp && !string.IsNullOrWhiteSpace(terminalId))
                {
                    terminalIdStr = string.Format("{0}:{1}", Resources.PBL_App_GlobalResources.TerminalID, terminalId);
                }

                string merchantIdStr = string.Empty;

                if (!string.IsNullOrWhiteSpace(merchantId))
                {
                    merchantIdStr = string.Format("{0}:{1}", Resources.PBL_App_GlobalResources.MerchantID, merchantId);
                }

                string merchantNameStr = string.Empty;
                if (!string.IsNullOrWhiteSpace(merchantName))
                {
                    merchantNameStr = string.Format("{0}:{1}", Resources.PBL_App_GlobalResources.MerchantName, merchantName);
                }

                string creatorNameStr = string.Empty;
                if (!string.IsNullOrWhiteSpace(creatorName))
                {
                    creatorNameStr = string.Format("By : {0}", creatorName);
                }

                // The template placeholders are filled in order: time in "yyyy-MM-dd- HH:mm" form,
                // merchant name, merchant id, terminal, request type, creator, message and
                // sent-from text. Missing optional parts become empty strings.
                bodyMessage = string.Format(
                                       body,
                                       DateTime.Now.ToString("yyyy-MM-dd- HH:mm"),
                                       merchantNameStr,
                                       merchantIdStr,
                                       terminalIdStr,
                                       requestTypeName,
                                       creatorNameStr,
                                       message,
                                       Resources.PBL_App_GlobalResources.SupportTicketSendEmailSentFrom);

                // Recipients are the bank's configured SupportTicketEmail value, passed through
                // unchanged.
                SendEmailAsync(emailTo, subject, bodyMessage, true, null, string.Empty, bankId, null, false, bankNotificationModel);
            }

            return returnResult;
        }

        /// <summary>
        /// This used to update user statuse each request
        /// </summary>
        /// <param name="userId"></param>
        /// 
        public void UpdateUserStatus(int userId)
        {
            // Runs as a Hangfire job queued by ExecuteOperation. It reloads the profile so only
            // LastActivityDate changes, and it does nothing for an unknown user.
            try
            {
                //set last user activity
                UserProfile currentUserProfile = UserProfileDBHelper.GetUserProfile(userId, false);
                if (currentUserProfile != null)
                {
                    currentUserProfile.LastActivityDate = DateTime.Now;

                    //update user request activity.
                    UserProfileDBHelper.SaveUserProfile(currentUserProfile);
                }
            }
            catch (System.Exception ex)
            {
                LogManager.LogException(ex);
                // Rethrown after logging so the background job is recorded as failed.
                throw ex;
            }
        }

        //this used to get image as path and save in temp folder
        public void GetImage(T request)
        {
            // Writes the merchant logo bytes as an image file under TempImages in the application
            // base directory. The caller must pass a SaveMerchantReq.
            var startupPath = AppDomain.CurrentDomain.BaseDirectory;

            var folderPath = Path.Combine(startupPath, "TempImages");
            string imgName = @"\" + Guid.NewGuid().ToString() + ".jpeg";
            var path = folderPath + imgName;

            try
            {
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                var ms = new System.IO.MemoryStream((request as SaveMerchantReq).Merchant.Logo);
                using (Bitmap bm2 = new Bitmap(ms))
                {
                    // Bitmap decoding fails on bytes that are not an image; the error is logged,
                    // not thrown.
                    bm2.Save(path);
                }
            }
            catch (Exception ex)
            {
                LogManager.LogException(ex);
            }
            // Success is judged by the file existing. If saving failed, Logo keeps its bytes and
            // LogoPath is not set.
            var isSaved = File.Exists(path);
            if (isSaved)
            {
                (request as SaveMerchantReq).Merchant.Logo = null;
                (request as SaveMerchantReq).LogoPath = path;
            }
        }

        /// <summary>
        /// This used to save pipeline data in database
        /// </summary>
        /// <param name="request"></param>
        /// <param name="profile"></param>
        public long SaveApprovalPipeline(T request, UserProfile profile)
        {
            // Stores the maker, bank, operation and the whole serialised request so it can be
            // replayed on approval. BankId falls back to 0 if the profile has none.
            ApprovalPipeline approvalPipeline = new ApprovalPipeline
            {
                BankId = profile.BankId.GetValueOrDefault(),
                MakerId = profile.UserId,
                SerializedRequest = JsonConvert.SerializeObject(request),
                Status = (int)ActiveStatus.Active,
                ActionType = (int)PipelineAction,
                CreationDate = DateTime.Now,
                OperationType = (int)PipelineOperation,
                ParentId = request.PipelineParentId,
                MagicField = PipelineMagicField,
                OldDataUpdateSerialized = DataAuditChangeList != null ? JsonConvert.SerializeObject(this.DataAuditChangeList) : null,
            };
            // Returns the id assigned by the database helper; ExecuteOperation puts it in
            // response.PipelineId.
            return ApprovalPipelineDBHelper.SaveApprovalPipeline(approvalPipeline);
        }

        /// <summary>
        /// This used to check if the user can do approve the pipeline
        /// </summary>
        /// <param name="currentUser"></param>
        /// <returns></returns>
        public bool CheckUserPermisionToApproval(UserProfile currentUser)
        {
            bool isApprovalUser = false;
            // Only SwitchOfflineUser and MerchantApp user types are checked; every other type is
            // never an approver.
            if ((currentUser.UserType == SystemUserType.SwitchOfflineUser.ToString() || currentUser.UserType == SystemUserType.MerchantApp.ToString()))
            {
                var approvals = ApprovalModuleAccessDBHelper.GetApprovalModuleAccessByUserId(currentUser.UserId);
                if (approvals != null && approvals.Any())
                {
                    // True when any access row's PipelineOperation equals PermisionForApproved.
                    isApprovalUser = approvals.Any(s => s.PipelineOperation == (int)PermisionForApproved);
                }
            }
            return isApprovalUser;
        }

        /// <summary>
        /// Encrypts each non-blank payload with RC5DataEncryption and writes one communication log,
        /// returning its id.
        /// </summary>
        protected long SaveCommunicationLogs(
                long communicationLogId,
                int? messageTypeId = null,
                int? messageFormatId = null,
                string internalRequest = "",
                string externalRequest = "",
                string internalResponse = "",
                string externalResponse = ""
            )
        {
            // The incoming id is replaced by 0, so a log is written whenever internalRequest is
            // non-blank; otherwise 0 is returned.
            communicationLogId = 0;

            if (!string.IsNullOrWhiteSpace(internalRequest) && communicationLogId == 0)
            {

                // Blank payloads are stored as null rather than encrypted.
                string esbInternalRequest = !string.IsNullOrWhiteSpace(internalRequest) ? RC5DataEncryption.EncryptData(internalRequest) : null;

                string esbExternalRequest = !string.IsNullOrWhiteSpace(externalRequest) ? RC5DataEncryption.EncryptData(externalRequest) : null;

                string esbInternalResponse = !string.IsNullOrWhiteSpace(internalResponse) ? RC5DataEncryption.EncryptData(internalResponse) : null;

                string esbExternalResponse = !string.IsNullOrWhiteSpace(externalResponse) ? RC5DataEncryption.EncryptData(externalResponse) : null;

                //log communication message
                communicationLogId = LogManager.LogCommunicationMessage
                (
                    esbInternalRequest, esbInternalResponse, esbExternalRequest,
                    esbExternalResponse, 0, null, null, messageTypeId, messageFormatId, 0, null, 0
                    , RC5DataEncryption.EncryptData(this.GetType().Name), null, null, null, null, null
                );
            }

            return communicationLogId;
        }

        public string GetExportFileName(bool isForExport, string exportFile)
        {
            string fullPath = null;

            // Returns null unless the request is an export, a profile is loaded and an export
            // folder is configured.
            if (isForExport && profile != null)
            {
                var conf = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.PathToSaveExportFiles);
                if (!string.IsNullOrWhiteSpace(conf))
                {
                    fullPath = Path.Combine(conf, DateTime.Now.ToString("ddMMyyyy"), profile.UserName, exportFile);
                }
            }
            return fullPath;
        }

        /// <summary>
        /// This function used to save collection in temp file and save path
        /// </summary>
        public static void SaveExportFile(string fullPath, StringBuilder csv, bool isApplyUnicode)
        {
            try
            {
                UTF8Encoding utf8WithBom = new UTF8Encoding(true, true);
                // The preamble bytes decoded as UTF-8 give the byte-order-mark character, which is
                // put at the start of the content.
                string utf8WithBomStr = Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble());

                // The content is the BOM followed by the CSV text as returned by
                // AddUnicodeDisclaimer.
                string content = utf8WithBomStr + csv.AddUnicodeDisclaimer(isApplyUnicode);

                string upFileName = Path.GetFileName(fullPath);
                string filepath = Path.GetDirectoryName(fullPath);

                // File name and directory are split from fullPath because DataUtility.SaveFile
                // takes them separately.
                DataUtility.SaveFile(upFileName, filepath, content);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// This function used to save collection in temp file and save path
        /// </summary>
        public static void SaveExportZIPFile(string fullPath, Dictionary<string, byte[]> pdfFiles)
        {
            try
            {
                // Each dictionary key is an entry name and its value the file bytes; no text
                // entries are passed.
                DataUtility.SaveFile(fullPath, (Dictionary<string, string>)null, pdfFiles);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static void SaveExportPDFFile(string fullPath, byte[] doc)
        {
            try
            {
                //this create directory if is not existing
                string dir = Path.GetDirectoryName(fullPath);
                // CreateDirectory does nothing when the folder already exists, so this only
                // ensures the path is there.
                Directory.CreateDirectory(dir);

                //this delete file if it is existing
                if (File.Exists(fullPath))
                {
                    // Any existing file at the path is removed before the new bytes are written.
                    File.Delete(fullPath);
                }

                File.WriteAllBytes(fullPath, doc);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The format is chosen with the same priority as FillExportFile: ZIP, then CSV when PDF is
        /// not requested, then PDF. This keeps the file contents consistent with the extension
        /// already in ExportFileFullPath.
        /// </summary>
        public override void CallGetAndSaveExportFile(T requestParameter, R responseParameter)
        {
            if (requestParameter.IsForExport)
            {
                if (requestParameter.IsForZIPExport)
                {
                    var pdfDic = new Dictionary<string, byte[]>();
                    var pdfFile = this.GetExportPDFFile(requestParameter, responseParameter);
                    // A ZIP export holds exactly one PDF, named after ReportFileName.
                    pdfDic.Add(this.ReportFileName + ".pdf", pdfFile);

                    TransformOperationBase<T, R>.SaveExportZIPFile(this.ExportFileFullPath, pdfDic);
                }
                else if (!requestParameter.IsForPDFExport)
                {
                    StringBuilder csv = GetExportFile(requestParameter, responseParameter);
                    // Every ",=" becomes ",", so a cell written as "=SUM(1)" after a comma is
                    // stored as "SUM(1)".
                    csv = csv.Replace(",=", ",");
                    TransformOperationBase<T, R>.SaveExportFile(this.ExportFileFullPath, csv, this.IsApplyUnicode);
                }
                else
                {
                    var pdfFile = this.GetExportPDFFile(requestParameter, responseParameter);
                    TransformOperationBase<T, R>.SaveExportPDFFile(this.ExportFileFullPath, pdfFile);
                }

                // The update record carries only the full path, the update time and the Completed
                // status.
                var exportedFile = new ExportedFilesDownload();
                exportedFile.ExportFileFullPath = this.ExportFileFullPath;
                exportedFile.UpdateDate = DateTime.Now;
                exportedFile.Status = (int)ExportFileStatus.Completed;
                var id = ExportedFilesDownloadsDBHelper.UpdateExportedFilesDownload(exportedFile);
            }
        }

        /// <summary>
        /// This used to fill the data of the audit
        /// </summary>
        /// <param name="request"></param>
        public virtual void FillCurrentDataForAudit(T request) { }

        /// <summary>
        /// /This used to get the request data to comapre it with the db value to save changes in audit
        /// </summary>
        /// <param name="request"></param>
        public virtual void FillCurrentDataForAuditFromRequest(T request) { }

        /// <summary>
        /// Used to fill the adapter
        /// </summary>
        public void FillAdapterData(T request, MessagesAdapter adapt, PBL.HostsCommunicatorEngine.HostsCommunicator dstHost)
        {
            // Copies this operation's merchant, terminal, communication log id and host into the
            // adapter before it is used.
            adapt.CommunicationLogId = this.CurrCommunicationLog;
            adapt.Host = dstHost;
            adapt.TransactionMerchant = this.requestMerchant;
            adapt.TransactionTerminal = this.requestTerminal;
            FetchMerchantChannel merchantChannel = new FetchMerchantChannel();
            // Runs a separate FetchMerchantChannel operation for the current merchant and stores
            // its response as the adapter's channel.
            adapt.MerchantChannel = merchantChannel.ExecuteOperation(new FetchMerchantChannelReq()
            {
                Merchant = this.requestMerchant,
            });
            // The store id is taken from the destination host, not from the merchant.
            adapt.StoreId = dstHost.StoreId;
        }
    }
}
