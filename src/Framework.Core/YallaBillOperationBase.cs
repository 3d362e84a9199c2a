/*
 * Runs every request through one shared sequence around the operation-specific work. It sets the
 * language, identifies the caller by user profile and session (or by HMAC when anonymous),
 * validates, and calls the subclass hooks. When audit or maker-checker approval is enabled, it
 * compares the incoming request with a snapshot of the stored data to build a list of field
 * changes and turns that list into readable names and values. It then either executes the
 * operation or, for bank users without approval rights, stores the request as a pending approval
 * pipeline, and writes an audit entry for makers. Per-request state lives in instance properties
 * such as the profile, change list and pipeline settings, so the order of calls inside
 * ExecuteOperation matters, and all exceptions are turned into a response status with a logged
 * ticket.
 */
#region Using

using Common.Constants;
using Common.Constants.Resources;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message;
using Common.Message.ApprovalPipelineMessages;
using Common.Message.AuditLogMessagess;
using Framework.Definitions;
using Framework.Definitions.YallaBill;
using Framework.Manager;
using Hangfire;
using KellermanSoftware.CompareNetObjects;
using Newtonsoft.Json;
using PBL.DBHelper;
using PBL.Security;
using PBL.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Resources;
using System.Threading;

#endregion Using

namespace Framework.Core
{
    /// <summary>
    /// Generic base for operations whose request and response derive from the YallaBill base types.
    /// The new() constraints let the class create an empty response before any work starts and an
    /// empty request to use as a comparison baseline. The properties below are set by subclasses or
    /// during ExecuteOperation and are read later in the same run.
    /// </summary>
    public abstract class YallaBillOperationBase<T, R> : PBLOperationBase<T, R>
        where T : YallaBillRequestBase, new()
        where R : YallaBillResponseBase, new()
    {
        /// <summary>
        /// When true, ExecuteOperation skips the profile and session checks and calls CheckHMAC on
        /// the request instead. No profile is loaded on that path, so the approval and audit steps
        /// that need a profile do not apply.
        /// </summary>
        public virtual bool AllowAnonymous { get; set; }
        /// <summary>
        /// Passed to ValidateSystemMode by GetSystemMode. It holds only what a subclass or an
        /// earlier step assigned, and may be null.
        /// </summary>
        public virtual Merchant RequestMerchant { get; set; }

        /// <summary>
        /// Marks background jobs: the current-session checks and the last-activity job are skipped.
        /// The profile must still exist unless AllowAnonymous is also set.
        /// </summary>
        public virtual bool IsBackgroundTask { get; set; }

        public bool IsContinueExecution { get; set; }

        /// <summary>
        /// Reset to English at the start of each ExecuteOperation call. The thread culture is built
        /// from whatever value it holds after CheckAuthorizationType has run.
        /// </summary>
        protected CUBELang RequestLanguage { get; set; }

        /// <summary>
        /// Turns on maker-checker. Bank users who lack approval rights for PermisionForApproved get
        /// their request stored as a pending pipeline instead of executed.
        /// </summary>
        public virtual bool IsAllowPipeline { get; set; }
        /// <summary>
        /// Turns on change tracking. It also writes an audit log entry for users who have a profile
        /// and are not approvers, after either direct execution or pipeline submission.
        /// </summary>
        public virtual bool IsAllowAudit { get; set; }
        /// <summary>
        /// Chooses the branch in ExecuteOperation. This class only ever sets it to true, for bank
        /// users without approval rights when IsAllowPipeline is on.
        /// </summary>
        public virtual bool IsPipeline { get; set; }
        /// <summary>
        /// Holds the field-level differences between CurrentDataForAudit and the request, as
        /// produced by GetChangingForAudit. The list is serialized into both the approval pipeline
        /// row and the audit action row. ComposeAuditData changes its document file path entries in
        /// place.
        /// </summary>
        public virtual List<DataAudit> DataAuditChangeList { get; set; }
        /// <summary>
        /// Bank id written into the audit action row. SaveAuditLogData overwrites it only when its
        /// bankId argument has a value.
        /// </summary>
        public virtual long? BankIdForAudit { get; set; }
        /// <summary>
        /// Operation category, stored as its int value in the pipeline and audit rows.
        /// SaveAuditLogData uses it to choose the audit message.
        /// </summary>
        public PipelineOperations PipelineOperation { get; set; }
        /// <summary>
        /// Action stored as an int with the pipeline and audit rows. Create changes how empty
        /// change entries are filtered, and Delete makes LocalizationDataAudit return an empty
        /// list.
        /// </summary>
        public PipelineActions PipelineAction { get; set; }
        /// <summary>
        /// The operation a user must hold in their approval module access rows to count as an
        /// approver. CheckUserPermisionToApproval compares it as an int.
        /// </summary>
        public PipelineOperations PermisionForApproved { get; set; }
        /// <summary>
        /// Free-form value saved as MagicField on the pipeline row and as Destination on the audit
        /// action row.
        /// </summary>
        public string PipelineMagicField { get; set; }
        /// <summary>
        /// Channel labels indexed like the request's MerchantMDRExceptional list: entry i labels
        /// exceptional rule i. An index outside the list yields an empty label.
        /// </summary>
        public List<string> MDRExceptionalListChannelForAudit { get; set; }
        /// <summary>
        /// Terminal type labels, indexed the same way as the MerchantMDRExceptional entries.
        /// </summary>
        public List<string> MDRExceptionalListTerminalTypeForAudit { get; set; }
        /// <summary>
        /// Channel labels indexed like the MerchantMDRExpTemplate entries.
        /// </summary>
        public List<string> MDRExceptionalListChannelTemplateForAudit { get; set; }
        /// <summary>
        /// Terminal type labels indexed like the MerchantMDRExpTemplate entries.
        /// </summary>
        public List<string> MDRExceptionalListTerminalTypeTemplateForAudit { get; set; }
        /// <summary>
        /// File names indexed like MerchantDocuments. LocalizationDataAudit puts them in brackets
        /// inside the readable field name, and ComposeAuditData later pulls them back out.
        /// </summary>
        public List<string> MerchantDocumentsListForAudit { get; set; }
        /// <summary>
        /// Snapshot of the stored data in request shape, filled by FillCurrentDataForAudit
        /// overrides. GetChangingForAudit compares the incoming request against it; when it is
        /// null, a fresh empty request is used instead.
        /// </summary>
        public T CurrentDataForAudit { get; set; }
        /// <summary>
        /// Arabic maps to the Arabic culture constant, and every other language value falls back to
        /// the English one. A new CultureInfo is created on each call.
        /// </summary>
        protected System.Globalization.CultureInfo GetCulture(CUBELang lang)
        {
            if (lang == CUBELang.Arabic)
                return new System.Globalization.CultureInfo(MwServerConstants.ArCulture);
            return new System.Globalization.CultureInfo(MwServerConstants.EnCulture);
        }
        /// <summary>
        /// Runs the steps in this order: language and authorization type, identity (profile and
        /// session, or HMAC), validation, BeforeExecute, pipeline data, change list, approver check
        /// and system mode. It then runs either Execute with AfterExecute or a pipeline submission,
        /// followed by the audit entry. An exception thrown by any step stops the remaining steps
        /// and is turned into the response's Success code, message and ticket.
        /// </summary>
        public override R ExecuteOperation(T request)
        {
            // Created before anything else so the catch blocks can fill it even when the failure
            // happens before Execute.
            var retVal = new R();
            try
            {
                // Reset on each call before CheckAuthorizationType, so a language left by an
                // earlier call on the same instance does not carry over into the culture.
                RequestLanguage = CUBELang.English;
                CheckAuthorizationType(request);
                Thread.CurrentThread.CurrentCulture = GetCulture(RequestLanguage);
                // Non-anonymous path. The profile loaded here goes into the shared profile field,
                // which the approval and audit steps below rely on. A null CurrentUserId is looked
                // up as 0 through GetValueOrDefault.
                if (!AllowAnonymous)
                {
                    profile = UserProfileDBHelper.GetUserProfile(request.CurrentUserId.GetValueOrDefault());
                    if (profile == null)
                        throw new PBLNotAuthorizedException(UserModuleConstants.UserNotAuthorizes);

                    // A null stored session id means the user's session was ended. Background
                    // tasks are exempt because they run without a live session.
                    if (profile.CurrentSessionId == null && !IsBackgroundTask)
                        throw new PBLNotAuthorizedException(UserModuleConstants.SessionTerminated);

                    // The stored session id must equal the one on the request; a different value
                    // means another login has replaced this session. Background tasks skip this
                    // comparison, so a null stored session id is never dereferenced for them.
                    if (!IsBackgroundTask && !profile.CurrentSessionId.Equals(request.SessionId))
                        throw new PBLNotAuthorizedException(UserModuleConstants.AnotherSessionLogin);

                    // The last-activity update runs as a Hangfire job outside this request.
                    // Hangfire evaluates profile.UserId when the job is enqueued and stores it as
                    // the job argument.
                    if (!IsBackgroundTask)
                        BackgroundJob.Enqueue(() => UpdateUserStatus(profile.UserId));
                }
                else
                {
                    // Anonymous requests are authenticated by CheckHMAC instead of by profile and
                    // session.
                    CheckHMAC(request);
                }
                // Both validation hooks run before BeforeExecute, so subclasses can rely on a
                // validated request from that point on.
                ValidateRequest(request);
                ValidateRequestParam(request);

            // Runs before the pipeline decision, so it also executes when the request ends up
            // submitted for approval rather than executed.
            BeforeExecute(request, retVal);

                #region Check Authorize For Approval
                // Runs before the change list is built. GetChangingForAudit and
                // LocalizationDataAudit read PipelineAction and the label lists, so values set
                // here take effect in those steps.
                FillPipelineData(request);
                // The change list is built whenever either feature is on, even for users who will
                // execute directly, so the audit entry can include the changes.
                // FillCurrentDataForAudit must load the baseline before the comparison.
                if (IsAllowPipeline || IsAllowAudit)
                {
                    FillCurrentDataForAudit(request);
                    DataAuditChangeList = GetChangingForAudit(request);
                }
                // Approver status is checked only for profiles with a BankId. Anonymous calls and
                // users without a bank are never approvers, and no database lookup is made for
                // them.
                bool isApprover = profile != null && profile.BankId.HasValue ? CheckUserPermisionToApproval(profile) : false;
                // Example: with IsAllowPipeline on, a user with BankId 5 whose type is neither
                // BankAdmin nor Approver is not an approver. IsPipeline becomes true and Execute
                // is not called.
                if (IsAllowPipeline && profile != null && profile.BankId.HasValue && !isApprover)
                    IsPipeline = true;
                #endregion

                // Runs after the pipeline decision but before either branch, so a system-mode
                // failure blocks both execution and pipeline submission.
                GetSystemMode();
                #region Execute Operation
                // Direct path: the operation runs now. AfterExecute runs only if Execute returns
                // without throwing.
                if (!IsPipeline)
                {
                    Execute(request, retVal);
                    AfterExecute(request, retVal);
                }
                else
                {
                    // Merchant admin and merchant terminal users may not submit to the approval
                    // pipeline and get a business error instead.
                    if (profile != null
                        && (profile.UserType == SystemUserType.MerchantAdmin.ToString() || profile.UserType == SystemUserType.MerchantTerminal.ToString()))
                        throw new PBLBusinessException(MwServerConstants.NotAllowForThisUser);
                    else
                    {
                        // A submission with no recorded field differences is rejected rather than
                        // stored as an empty pending request.
                        if (DataAuditChangeList != null && DataAuditChangeList.Any())
                        {
                            // The pipeline row serializes the change list before SaveAuditLogData
                            // runs. ComposeAuditData later rewrites document file path values in
                            // that same list, so the pipeline keeps the original values.
                            retVal.PipelineId = SaveApprovalPipeline(request, profile);
                            retVal.IsSubmittedForApproval = true;
                        }
                        else
                            throw new PBLBusinessException(MwServerConstants.NoAnyChangeInRequest);
                    }
                } 
                #endregion

                // Only makers are audited here. Because isApprover is false inside this branch,
                // the message always carries the Maker label. PipelineId is set by the pipeline
                // path; on the direct path it holds whatever Execute left in the response.
                if(IsAllowAudit && !isApprover && profile != null)
                {
                    SaveAuditLogData(request, profile, retVal.PipelineId, isApprover);
                }
            }
            catch (PBLNotAuthorizedException ex)
            {
                // Each catch logs the exception, receives a ticket and fills the response with one
                // error message and the formatted ticket. Only the Success code differs between
                // them.
                var ticket = LogManager.LogException(ex);
                retVal.Success = SuccessEnum.NotAunthorization;
                retVal.Errors = new List<String> { ex.Message };
                retVal.ErrorTicket = string.Format(MwServerConstants.ErrorTicketFormat, ticket);
            }
            catch (PBLBusinessException ex)
            {
                var ticket = LogManager.LogException(ex);
                retVal.Success = SuccessEnum.BusinessException;
                retVal.Errors = new List<String> { ex.Message };
                retVal.ErrorTicket = string.Format(MwServerConstants.ErrorTicketFormat, ticket);
            }
            catch (PBLSystemException ex)
            {
                var ticket = LogManager.LogException(ex);
                retVal.Success = SuccessEnum.SystemException;
                retVal.Errors = new List<String> { ex.Message };
                retVal.ErrorTicket = string.Format(MwServerConstants.ErrorTicketFormat, ticket);
            }
            catch (Exception ex)
            {
                // The general catch comes last so the specific exception types above are matched
                // first. Any other exception is reported as Failure.
                var ticket = LogManager.LogException(ex);
                retVal.Success = SuccessEnum.Failure;
                retVal.Errors = new List<String> { ex.Message };
                retVal.ErrorTicket = string.Format(MwServerConstants.ErrorTicketFormat, ticket);
            }

            // Returned in every case. On failure it carries the status code, the exception message
            // and the ticket; on pipeline submission it carries PipelineId and
            // IsSubmittedForApproval.
            return retVal;
        }

        /// <summary>
        /// Validates only when the inherited CheckSystemMode flag is set. English is passed
        /// regardless of RequestLanguage, together with RequestMerchant, which may be null.
        /// </summary>
        protected void GetSystemMode()
        {
            if (CheckSystemMode)
                ValidateSystemMode(CUBELang.English, RequestMerchant);
        }

        /// <summary>
        /// Optional arguments that are supplied overwrite the matching instance properties before
        /// the entry is composed, and they stay set on the instance afterwards. PipelineOperation
        /// and PipelineAction choose the message: user create, update, delete, status change or
        /// password reset; merchant create, update or delete; terminal create, update or anything
        /// else. Any other combination writes no audit row.
        /// </summary>
        protected void SaveAuditLogData(T request, UserProfile currentProfile, long? pipeLineId, bool isApprover = true, string magicField = null, List<DataAudit> dataAuditChangeList = null, long? bankId = null)
        {
            if (!string.IsNullOrWhiteSpace(magicField))
            {
                this.PipelineMagicField = magicField;
            }

            if (dataAuditChangeList != null)
            {
                this.DataAuditChangeList = dataAuditChangeList;
            }

            if (bankId.HasValue)
            {
                this.BankIdForAudit = bankId;
            }

            if (this.PipelineOperation == PipelineOperations.User)
            {
                if (this.PipelineAction == PipelineActions.Create)
                {
                    this.ComposeAuditData(request, currentProfile, PipelineOperations.User.ToString(), this.ComposeAuditMessage(isApprover, currentProfile.UserName, PipeLineActionsConstants.UserCreate), pipeLineId);
                }
                else if (this.PipelineAction == PipelineActions.Update)
                {
                    this.ComposeAuditData(request, currentProfile, PipelineOperations.User.ToString(), this.ComposeAuditMessage(isApprover, currentProfile.UserName, PipeLineActionsConstants.UserUpdate), pipeLineId);
                }
                else if (this.PipelineAction == PipelineActions.Delete)
                {
                    this.ComposeAuditData(request, currentProfile, PipelineOperations.User.ToString(), this.ComposeAuditMessage(isApprover, currentProfile.UserName, PipeLineActionsConstants.UserDelete), pipeLineId);
                }
                else if (this.PipelineAction == PipelineActions.ChangeStatus)
                {
                    // Status changes and password resets pass the current operation name. Inside
                    // this branch that name is always User, the same text as the branches above.
                    this.ComposeAuditData(request, currentProfile, this.PipelineOperation.ToString(), this.ComposeAuditMessage(isApprover, currentProfile.UserName, PipeLineActionsConstants.UserStatus), pipeLineId);
                }
                else if (this.PipelineAction == PipelineActions.ResetPassword)
                {
                    this.ComposeAuditData(request, currentProfile, this.PipelineOperation.ToString(), this.ComposeAuditMessage(isApprover, currentProfile.UserName, PipeLineActionsConstants.UserResetPassword), pipeLineId);
                }
            }
            else if (PipelineOperation == PipelineOperations.Merchant)
            {
                if (this.PipelineAction == PipelineActions.Create)
                {
                    // Merchant and terminal entries use the operation's own enum name as the audit
                    // ActionName.
                    this.ComposeAuditData(request, currentProfile, this.PipelineOperation.ToString(), this.ComposeAuditMessage(isApprover, currentProfile.UserName, PipeLineActionsConstants.MerchantCreate), pipeLineId);
                }
                else if (this.PipelineAction == PipelineActions.Update)
                {
                    this.ComposeAuditData(request, currentProfile, this.PipelineOperation.ToString(), this.ComposeAuditMessage(isApprover, currentProfile.UserName, PipeLineActionsConstants.MerchantUpdate), pipeLineId);
                }
                else if (this.PipelineAction == PipelineActions.Delete)
                {
                    this.ComposeAuditData(request, currentProfile, this.PipelineOperation.ToString(), this.ComposeAuditMessage(isApprover, currentProfile.UserName, PipeLineActionsConstants.MerchantDelete), pipeLineId);
                }
            }
            else if (this.PipelineOperation == PipelineOperations.Terminal)
            {
                if (this.PipelineAction == PipelineActions.Create)
                {
                    this.ComposeAuditData(request, currentProfile, this.PipelineOperation.ToString(), this.ComposeAuditMessage(isApprover, currentProfile.UserName, PipeLineActionsConstants.TerminalCreate), pipeLineId);
                }
                else if (this.PipelineAction == PipelineActions.Update)
                {
                    this.ComposeAuditData(request, currentProfile, this.PipelineOperation.ToString(), this.ComposeAuditMessage(isApprover, currentProfile.UserName, PipeLineActionsConstants.TerminalUpdate), pipeLineId);
                }
                else
                {
                    // Every terminal action other than Create and Update, including a status
                    // change, is logged with the terminal delete text.
                    this.ComposeAuditData(request, currentProfile, this.PipelineOperation.ToString(), this.ComposeAuditMessage(isApprover, currentProfile.UserName, PipeLineActionsConstants.TerminalDelete), pipeLineId);
                }
            }
        }


        /// <summary>
        /// Fills the AuditActionMessage placeholders in order: role label, user name, then action
        /// text. For example, isApprover false, user "user1" and the merchant create text produce
        /// the format with "Maker", "user1" and that text substituted.
        /// </summary>
        private string ComposeAuditMessage(bool isApprover, string userName ,string operation)
        {
            return string.Format(PipeLineActionsConstants.AuditActionMessage, (isApprover ? "Approver" : "Maker"), userName, operation);
        }

        /// <summary>
        /// Builds the audit header and the action row and hands both to SaveAuditActionData. The
        /// composed message becomes ActionValue, and the operation name becomes ActionName.
        /// </summary>
        private void ComposeAuditData(T request, UserProfile currentProfile, string pipeLineOperation, string pipeLineAction, long? pipelineId)
        {
            // Data on the header is left empty; the field changes go into the action row instead.
            var userAudit = new Audit
            {
                IpAddress = request.RequestIp,
                UserName = currentProfile.UserName,
                Data = string.Empty,
            };
            // The audit session id stored here is the key SaveAuditActionData uses to find an
            // existing header to reuse.
            userAudit.UserId = currentProfile.UserId;
            userAudit.SessionId = request.AuditLogSessionId;

            // Stays null when there is no change list, so the action row then carries no
            // serialized changes.
            string dataAuditChangedListSerialized = null;
            if (DataAuditChangeList != null)
            {
                if (DataAuditChangeList.Any())
                {
                    // Matches the readable names that LocalizationDataAudit produces for
                    // MerchantDocuments[i].FilePath, such as "Merchant Documents number 1 File
                    // Name: [contract.pdf] Field Name: FilePath". The path values of those entries
                    // are replaced by the bracketed file name.
                    foreach (var item in DataAuditChangeList.Where(s => s.FieldName.ToString().StartsWith("Merchant Documents")).Where(s => s.FieldName.ToString().EndsWith("FilePath")))
                    {
                        var fileName = item.FieldName;
                        if (!string.IsNullOrWhiteSpace(item.FieldName))
                        {
                            // IndexOf returns -1 when there is no "[", which makes startPos 0. The
                            // check below then fails and the value becomes the whole field name.
                            // With a bracket at position 40, startPos is 41 and the substring runs
                            // up to the closing bracket.
                            int startPos = item.FieldName.IndexOf("[") + 1;
                            int endPos = item.FieldName.IndexOf("]", startPos);

                            if (startPos > 0 && endPos > 0)
                            {
                                fileName = item.FieldName.Substring(startPos, endPos - startPos);
                            }
                        }

                        // Only non-blank sides are replaced, so an added or removed document keeps
                        // its empty side empty.
                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            item.FieldOldValue = fileName;
                        }

                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            item.FieldNewValue = fileName;
                        }
                    }
                }


                // Serialized after the rewrite, so the stored JSON holds file names instead of
                // paths. The items were changed in place on the instance's list.
                dataAuditChangedListSerialized = JsonConvert.SerializeObject(DataAuditChangeList);

            }

            // ActionDate uses local server time. ActionType and OperationType hold the numeric
            // enum values, matching the pipeline row.
            var userAction = new AuditactionLog
            {
                ActionValue = pipeLineAction,
                ActionDate = DateTime.Now,
                ActionName = pipeLineOperation,
                PipelineId = pipelineId,
                OldDataUpdateSerialized = dataAuditChangedListSerialized,
                ActionType = (int)this.PipelineAction,
                OperationType = (int)this.PipelineOperation,
                Destination = this.PipelineMagicField,
                BankId = this.BankIdForAudit,
            };

            var data = new LogAuditReq
            {
                UserAudit = userAudit,
                UserAction = userAction
            };
            // Both session ids are passed, but SaveAuditActionData uses only the audit session id
            // to look up a header.
            SaveAuditActionData(request.SessionId, request.AuditLogSessionId, userAudit, userAction);
        }


        /// <summary>
        /// Keeps one audit header per audit session. When the session id is set and a header
        /// already exists, its id is reused; otherwise a new header is saved. The action row is
        /// then linked to that id, so several actions in one session share a single header.
        /// </summary>
        protected static void SaveAuditActionData(String requestSessionId, String userAuditSessionId, Audit userAudit, AuditactionLog userAction)
        {
            int auitId = 0;

            // A blank audit session id always creates a new header, without any lookup.
            if (!string.IsNullOrWhiteSpace(userAuditSessionId))
            {
                var cachedAudit = AuditsDBHelper.GetAuditActionsBySessionIdSelectOne(userAuditSessionId);
                if (cachedAudit != null)
                {
                    auitId = cachedAudit.AuditId;
                }
                else
                {
                    auitId = AuditsDBHelper.SaveAudit(userAudit);

                }
            }
            else
            {
                auitId = AuditsDBHelper.SaveAudit(userAudit);
            }

            // The link must be set after the header step because the id comes from either the
            // lookup or the save.
            userAction.AuditId = auitId;
            AuditActionLogDBHelper.SaveAuditActionLog(userAction);
        }

        /// <summary>
        /// Sends credentials for a new or reset user by email and/or SMS, depending on
        /// NotificationMethod. It returns the email send result, or true when no email was
        /// attempted, so a false return means an attempted email failed. The SMS result is not
        /// checked.
        /// </summary>
        protected Boolean CheckSendNotificationWithUserUpdates(string bankName, string roleName, string fullName, string userName, string Password, string Email, string Phone, long bankId, bool isUserCreation = true, int? NotificationMethod = null)
        {
            // Starts as true so that skipping the email does not count as a failure.
            var isEmailSent = true;
            bool isForSendEmailWithPassword = false;
            // FromConfiguration reads the bank's SendEmailWithPassword setting, and a value that
            // does not parse leaves the flag false. SMS_EMAIL and Send_All force email on, while a
            // null or any other method leaves it off.
            if (NotificationMethod != null && NotificationMethod.Value == (int)NotificationMethods.FromConfiguration)
            {
                bool.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.SendEmailWithPassword, bankId), out isForSendEmailWithPassword);
            }
            else if ((NotificationMethod != null && NotificationMethod.Value == (int)NotificationMethods.SMS_EMAIL) || (NotificationMethod != null && NotificationMethod.Value == (int)NotificationMethods.Send_All))
            {
                isForSendEmailWithPassword = true;
            }
            if (isForSendEmailWithPassword)
            {
                String BodyMailTemplte = string.Empty;
                String SubjectMailTemplte = string.Empty;

                // One replacement object feeds both the subject and the body. Both templates can
                // therefore use the full name, user name, password, bank, role and system name.
                var SystemName = Common.Constants.Resources.PBL_App_GlobalResources.SystemNameForEmailTemplate;
                var replaceObject = new NotificationObject
                {
                    FullName = fullName,
                    UserName = userName,
                    Password = Password,
                    BankName = bankName,
                    UserRoleName = roleName,
                    SystemName = SystemName
                };
                // Creation and reset differ only in which template keys they read. A blank
                // template is sent as it is, without replacement.
                if (isUserCreation)
                {
                    BodyMailTemplte = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.UserCreationBodyEmailTemplate, bankId);
                    if (!string.IsNullOrWhiteSpace(BodyMailTemplte))
                    {
                        BodyMailTemplte = BodyMailTemplte.ReplaceMailTemplete(replaceObject);
                    }
                    SubjectMailTemplte = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.UserCreationSubjectEmailTemplate, bankId);
                    if (!string.IsNullOrWhiteSpace(SubjectMailTemplte))
                    {
                        SubjectMailTemplte = SubjectMailTemplte.ReplaceMailTemplete(replaceObject);
                    }
                    // Sent to Email for the given bank. Its result overwrites the default true and
                    // becomes the return value.
                    isEmailSent = SendEmail(Email, SubjectMailTemplte, BodyMailTemplte, true, null, string.Empty, bankId, null, true);
                }
                else
                {
                    // The reset templates are read and filled exactly like the creation ones.
                    BodyMailTemplte = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.UserResetPasswordBodyEmailTemplate, bankId);
                    if (!string.IsNullOrWhiteSpace(BodyMailTemplte))
                    {
                        BodyMailTemplte = BodyMailTemplte.ReplaceMailTemplete(replaceObject);
                    }

                    SubjectMailTemplte = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.UserResetPasswordSubjectEmailTemplate, bankId);
                    if (!string.IsNullOrWhiteSpace(SubjectMailTemplte))
                    {
                        SubjectMailTemplte = SubjectMailTemplte.ReplaceMailTemplete(replaceObject);
                    }

                    isEmailSent = SendEmail(Email, SubjectMailTemplte, BodyMailTemplte, true, null, string.Empty, bankId, null, true);
                }
            }

            var sendSMS = false;
            // Mirrors the email decision: FromConfiguration reads the configuration value, while
            // SMS_ONLY and Send_All force SMS on. Send_All therefore sends both email and SMS.
            if (NotificationMethod != null && NotificationMethod.Value == (int)NotificationMethods.FromConfiguration)
            {
                bool.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.SendSMSWithPassword, bankId), out sendSMS);
            }
            else if ((NotificationMethod != null && NotificationMethod.Value == (int)NotificationMethods.SMS_ONLY) || (NotificationMethod != null && NotificationMethod.Value == (int)NotificationMethods.Send_All))
            {
                sendSMS = true;
            }
            if (sendSMS)
            {
                if (isUserCreation)
                {
                    // Without a phone number no SMS is sent, and nothing reports that.
                    if (!string.IsNullOrEmpty(Phone))
                    {
                        var sms = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.UserCreationSendSMSMessage, bankId);
                        // Two strings are built from one template: the real text with the
                        // password, and a copy where every password character is '*'. For example,
                        // "Ab12cd" becomes "******". The creation template receives the user name
                        // and then the password.
                        SendSmsAsync(Phone, string.Format(sms, userName, Password),
                            string.Format(sms, userName, new string('*', Password.Length)),
                            0, bankId);
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(Phone))
                    {
                        var sms = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.UserNewPasswordSendSMSMessage, bankId);
                        // The reset template has a single placeholder for the new password and
                        // again gets a masked copy.
                        SendSmsAsync(Phone, string.Format(sms, Password),
                            string.Format(sms, new string('*', Password.Length)),
                            0, bankId);
                    }
                }
            }
            // The SMS outcome has no effect on the returned value.
            return isEmailSent;
        }

        /// <summary>
        /// Set by ExecuteOperation for non-anonymous requests and read by the approval and audit
        /// steps. As an instance field it keeps its last value between calls on the same object,
        /// because the anonymous path does not reset it.
        /// </summary>
        public UserProfile profile = null;

        /// <summary>
        /// Body of the background job. It reloads the profile by id and stamps LastActivityDate.
        /// The local profile variable hides the shared profile field, so the field is never touched
        /// here.
        /// </summary>
        public void UpdateUserStatus(int userId)
        {
            try
            {
                // A missing profile is ignored and nothing is saved.
                var profile = UserProfileDBHelper.GetUserProfile(userId);
                if (profile != null)
                {
                    // Local server time, consistent with the audit and pipeline dates.
                    profile.LastActivityDate = DateTime.Now;
                    UserProfileDBHelper.SaveUserProfile(profile);
                }
            }
            catch (Exception ex)
            {
                // The error is logged and then rethrown, so Hangfire records the job as failed.
                LogManager.LogException(ex, request: null);
                throw ex;
            }
        }

        /// <summary>
        /// Stores the full request as JSON together with the serialized change list, in pending
        /// status, with the maker's user id and bank. A missing BankId is saved as 0. Returns the
        /// id from the save, which ExecuteOperation puts on the response.
        /// </summary>
        public long SaveApprovalPipeline(T request, UserProfile profile)
        {
            return ApprovalPipelineDBHelper.SaveApprovalPipeline(new ApprovalPipeline()
            {
                BankId = profile.BankId.GetValueOrDefault(),
                MakerId = profile.UserId,
                SerializedRequest = JsonConvert.SerializeObject(request),
                Status = (int)PipelineStatus.Pinding,
                ActionType = (int)this.PipelineAction,
                CreationDate = DateTime.Now,
                OperationType = (int)this.PipelineOperation,
                ParentId=request.PipelineParentId,
                MagicField = PipelineMagicField,
                OldDataUpdateSerialized = this.DataAuditChangeList != null ? JsonConvert.SerializeObject(this.DataAuditChangeList) : null,
            });
        }

        /// <summary>
        /// Returns true only for BankAdmin or Approver users who have at least one approval module
        /// access row whose operation equals PermisionForApproved. Every other user type gets false
        /// without a database call.
        /// </summary>
        public bool CheckUserPermisionToApproval(UserProfile currentUser)
        {
            bool retVal = false;

            // The user type is stored as text, so it is compared with the enum member names.
            if (currentUser.UserType == SystemUserType.BankAdmin.ToString() || currentUser.UserType == SystemUserType.Approver.ToString())
            {
                var approvalModuleAccess = ApprovalModuleAccessDBHelper.GetApprovalModuleAccessByUserId(currentUser.UserId);
                if (approvalModuleAccess != null && approvalModuleAccess.Any())
                    retVal = approvalModuleAccess.Any(s => s.PipelineOperation == (int)this.PermisionForApproved);
            }

            return retVal;
        }

        /// <summary>
        /// Empty by default, which leaves CurrentDataForAudit unchanged. Overrides load the stored
        /// record so changes are measured against it rather than against an empty request.
        /// </summary>
        public virtual void FillCurrentDataForAudit(T request)
        {

        }

        /// <summary>
        /// Compares the baseline with the request property by property and drops bookkeeping and
        /// identifier paths. The rest become DataAudit entries, empty ones are filtered out, and
        /// the result is optionally made readable. With notAllowLocalization true, raw property
        /// paths and values are returned.
        /// </summary>
        public List<DataAudit> GetChangingForAudit(T requestPipline, bool notAllowLocalization = false)
        {
            // Without a baseline the request is compared with a new T(). Every field that differs
            // from its default then counts as a change, which is what a create produces.
            var currentData = CurrentDataForAudit;
            if (currentData == null)
            {
                currentData = new T();
            }

            // MaxDifferences is raised to int.MaxValue so the comparer reports every difference
            // instead of stopping at its default limit.
            CompareLogic compareLogic = new CompareLogic { Config = new ComparisonConfig { MaxDifferences = int.MaxValue } };
            var differencesResult = compareLogic.Compare(currentData, requestPipline);
            // The exclusions match CompareNetObjects property paths such as
            // "MerchantMDRListData[2].Id". Session, caller, IP, password and internal id fields
            // never enter the change list. "(null)" is the comparer's text for a null value and is
            // turned into an empty string.
            var dataChangeDeitails = differencesResult.Differences.Where(s => !s.PropertyName.Equals("SessionId"))
                .Where(s => !s.PropertyName.Equals("RegisterUserByMobile"))
                .Where(s => !s.PropertyName.Equals("PipelineParentId"))
                .Where(s => !s.PropertyName.Equals("Password"))
                .Where(s => !s.PropertyName.Equals("CurrentUserId"))
                .Where(s => !s.PropertyName.Equals("AuditLogSessionId"))
                .Where(s => !s.PropertyName.Equals("RequestIp"))
                .Where(s => !s.PropertyName.Equals("UserId"))
                .Where(s => !s.PropertyName.Equals("MerchantmVisaAccount.IsMerchant"))

                .Where(s => !(s.PropertyName.StartsWith("MerchantMDRListData[") && s.PropertyName.Contains("].MerchantSettlement_Id")))
                .Where(s => !(s.PropertyName.StartsWith("MerchantMDRListData[") && s.PropertyName.Contains("].TerminalTypeId")))
                .Where(s => !(s.PropertyName.StartsWith("MerchantMDRListData[") && s.PropertyName.Contains("].Id")))
                .Where(s => !(s.PropertyName.StartsWith("MerchantMDRExpTemplate[") && s.PropertyName.Contains("].Id")))
                .Where(s => !(s.PropertyName.StartsWith("MerchantMDRExpTemplate[") && s.PropertyName.Contains("].MerchantSettlementId")))
                .Where(s => !(s.PropertyName.StartsWith("MerchantMDRExpTemplate[") && s.PropertyName.Contains("].TerminalTypeId")))
                .Where(s => !s.PropertyName.Equals("Merchant.BankMDRTemplateId"))
                .Where(s => !s.PropertyName.Equals("Merchant.CreationDate"))
                .Where(s => !s.PropertyName.Equals("Merchant.LastUpdateDate"))
                .Where(s => !s.PropertyName.Equals("Merchant.Terminals"))

                .Where(s => !(s.PropertyName.StartsWith("MerchantMDRExceptional[") && s.PropertyName.Contains("].IsBinRule")))
                .Where(s => !(s.PropertyName.StartsWith("MerchantMDRExceptional[") && s.PropertyName.Contains("].IsSeasonalRule")))
                .Where(s => !(s.PropertyName.StartsWith("MerchantMDRExceptional[") && s.PropertyName.Contains("].IsAmountRule")))
                .Where(s => !(s.PropertyName.StartsWith("MerchantMDRExceptional[") && s.PropertyName.Contains("].IsMIDRule")))
                .Where(s => !(s.PropertyName.StartsWith("MerchantMDRExceptional[") && s.PropertyName.Contains("].IsMCCRule")))
                .Where(s => !(s.PropertyName.StartsWith("MerchantMDRExceptional[") && s.PropertyName.Contains("].RuleOrder")))
                .Where(s => !(s.PropertyName.StartsWith("MerchantMDRExceptional[") && s.PropertyName.Contains("].Id")))
                .Where(s => !(s.PropertyName.StartsWith("MerchantMDRExceptional[") && s.PropertyName.Contains("].MerchantMDRExpTemplateId")))
                .Where(s => !(s.PropertyName.StartsWith("MerchantMDRExceptional[") && s.PropertyName.Contains("].TerminalTypeId")))

                .Where(s => !s.PropertyName.Equals("OldPassword"))
                .Where(s => !s.PropertyName.Equals("NewPassword"))
                .Where(s => !s.PropertyName.Equals("ConfirmPassword"))

                .Where(s => !(s.PropertyName.StartsWith("MerchantDocuments[") && s.PropertyName.Contains("].DocumentId")))
                .Where(s => !(s.PropertyName.StartsWith("MerchantDocuments[") && s.PropertyName.Contains("].MerchantRefID")))
                .Where(s => !(s.PropertyName.StartsWith("MerchantDocuments[") && s.PropertyName.Contains("].CreationDate")))
                .Where(s => !(s.PropertyName.StartsWith("MerchantDocuments[") && s.PropertyName.Contains("].LastUpdateDate")))
                .Where(s => !(s.PropertyName.StartsWith("MerchantDocuments[") && s.PropertyName.Contains("].FileName")))
                .Select(s => new DataAudit()
                {
                    FieldName = s.PropertyName,
                    FieldOldValue = s.Object1Value != "(null)" ? s.Object1Value : string.Empty,
                    FieldNewValue = s.Object2Value != "(null)" ? s.Object2Value : string.Empty
                }).ToList();

            // Create keeps only entries that have a new value. Other actions keep entries where
            // either side is non-blank, which drops differences between null and an empty string.
            if (dataChangeDeitails != null && dataChangeDeitails.Any())
            {
                // Example: on Create, an entry with old "" and new "10" is kept, while old "10"
                // and new "" is dropped. On Update both are kept.
                if (PipelineAction == PipelineActions.Create)
                    dataChangeDeitails = dataChangeDeitails.Where(s => !string.IsNullOrWhiteSpace(s.FieldNewValue)).ToList();
                else
                    dataChangeDeitails = dataChangeDeitails.Where(s => (!string.IsNullOrWhiteSpace(s.FieldNewValue) || !string.IsNullOrWhiteSpace(s.FieldOldValue))).ToList();

                // Coordinates that differ only in precision are dropped when the new value has at
                // least 16 characters and the old value contains it. For example, old
                // "30.04441960000001" and new "30.0444196000000" are removed as a change.
                var latData = dataChangeDeitails.FirstOrDefault(s => s.FieldName == "Merchant.Lat");
                if (latData != null)
                {
                    if (!string.IsNullOrWhiteSpace(latData.FieldOldValue) && !string.IsNullOrWhiteSpace(latData.FieldNewValue))
                    {
                        if (latData.FieldNewValue.Length >= 16 && latData.FieldOldValue.Contains(latData.FieldNewValue))
                        {
                            dataChangeDeitails.Remove(latData);
                        }
                    }
                }

                // The same precision rule applies to Merchant.Lang. Only the first entry with each
                // of the two names is checked.
                var langData = dataChangeDeitails.FirstOrDefault(s => s.FieldName == "Merchant.Lang");
                if (langData != null)
                {
                    if (!string.IsNullOrWhiteSpace(langData.FieldOldValue) && !string.IsNullOrWhiteSpace(langData.FieldNewValue))
                    {
                        if (langData.FieldNewValue.Length >= 16 && langData.FieldOldValue.Contains(langData.FieldNewValue))
                        {
                            dataChangeDeitails.Remove(langData);
                        }
                    }
                }
            }

            // When true, the entries keep their raw property paths and unconverted values.
            // Otherwise they are renamed and their values are turned into display text in place.
            if (notAllowLocalization)
            {
                return dataChangeDeitails;
            }

            return LocalizationDataAudit(dataChangeDeitails);
        }

        /// <summary>
        /// Renames each entry and converts id or code values into display text, editing the items
        /// in place. Names found in the DataAuditFields resources are translated and matched
        /// against specific fields. Names not found are handled by the index-based MDR and document
        /// patterns, and anything else keeps its raw path.
        /// </summary>
        private List<DataAudit> LocalizationDataAudit(List<DataAudit> model)
        {
            if (model == null || !model.Any())
                return model;

            // For Delete no field details are kept, and an empty list is returned in place of the
            // input.
            if (PipelineAction == PipelineActions.Delete)
                return new List<DataAudit>();

            // Created on each call. The lookups below are keyed by the raw property path held in
            // FieldName.
            var resourceManager = new ResourceManager(typeof(DataAuditFields));

            foreach (var item in model)
            {
                // GetString returns null for a path with no resource entry, which sends the item
                // to the pattern-based branch further down.
                var fieldName = resourceManager.GetString(item.FieldName);
                if (fieldName != null)
                {
                    item.FieldName = fieldName;
                    long tempId = 0;
                    // Each branch compares the translated name with a resource value, so both must
                    // come from the same resource text. Values are converted only when they parse,
                    // and for record lookups only when the id is positive and the record exists;
                    // otherwise the raw value stays.
                    if (fieldName == 
                        DataAuditFields.BankId.ToString())
                    {
                                    if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                                    {
                                        if (long.TryParse(item.FieldNewValue, out tempId))
                                        {
                                            if (tempId > 0)
                                            {
                                                // Bank ids are resolved through BankDBHelper, up to
                                                // one lookup for each side of the change.
                                                var cachedBank = BankDBHelper.GetBank(tempId);
                                                if (cachedBank != null)
                                                {
                                                    item.FieldNewValue = cachedBank.Name;
                                                }
                                            }
                                        }
                                    }

                                    if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                                    {
                                        if (long.TryParse(item.FieldOldValue, out tempId))
                                        {
                                            if (tempId > 0)
                                            {
                                                var cachedBank = BankDBHelper.GetBank(tempId);
                                                if (cachedBank != null)
                                                {
                                                    item.FieldOldValue = cachedBank.Name;
                                                }
                                            }
                                        }
                                    }
                    }
                    else if(fieldName == DataAuditFields.Merchant_MerchantId.ToString())
                    {
                        // Parses the value as a decimal and drops the fraction, so "1200345.0"
                        // becomes "1200345". decimal.Parse throws on text that is not a number.
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            item.FieldNewValue = Math.Floor(decimal.Parse(item.FieldNewValue)).ToString();
                        }
                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            item.FieldOldValue = Math.Floor(decimal.Parse(item.FieldOldValue)).ToString();
                        }
                    }
                    else if (fieldName == DataAuditFields.UserRole.ToString())
                    {
                        //load Lookups for UserRole
                        var lookupUserRole = LookupDBHelper.GetLookup(LookupEntities.UserRoleType);
                        // Role values are matched against the lookup Value strings and replaced by
                        // their DisplayName. Values with no match stay unchanged.
                        if (lookupUserRole != null && lookupUserRole.Any())
                        {
                            if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                            {
                                var lookupItem = lookupUserRole.FirstOrDefault(s => s.Value == item.FieldNewValue);
                                if (lookupItem != null)
                                {
                                    item.FieldNewValue = lookupItem.DisplayName;
                                }
                            }

                            if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                            {
                                var lookupItem = lookupUserRole.FirstOrDefault(s => s.Value == item.FieldOldValue);
                                if (lookupItem != null)
                                {
                                    item.FieldOldValue = lookupItem.DisplayName;
                                }
                            }
                        }
                    }
                    else if (fieldName == DataAuditFields.Merchant_CountryId.ToString())
                    {
                        // Country ids are resolved from the in-memory CacheManager list rather
                        // than the database.
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var cachedCountry = CacheManager.Instance.CountryList.FirstOrDefault(s => s.Id == tempId);
                                    if (cachedCountry != null)
                                    {
                                        item.FieldNewValue = cachedCountry.Name;
                                    }
                                }
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            if (long.TryParse(item.FieldOldValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var cachedCountry = CacheManager.Instance.CountryList.FirstOrDefault(s => s.Id == tempId);
                                    if (cachedCountry != null)
                                    {
                                        item.FieldOldValue = cachedCountry.Name;
                                    }
                                }
                            }
                        }
                    }
                    else if (fieldName == DataAuditFields.Merchant_StateId.ToString())
                    {
                        // State ids are resolved from the cached state list, with the same
                        // positive-id and found-record rules.
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var cachedState = CacheManager.Instance.StateList.FirstOrDefault(s => s.Id == tempId);
                                    if (cachedState != null)
                                    {
                                        item.FieldNewValue = cachedState.Name;
                                    }
                                }
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            if (long.TryParse(item.FieldOldValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var cachedState = CacheManager.Instance.StateList.FirstOrDefault(s => s.Id == tempId);
                                    if (cachedState != null)
                                    {
                                        item.FieldOldValue = cachedState.Name;
                                    }
                                }
                            }
                        }
                    }
                    else if (fieldName == DataAuditFields.MaxBalanceLimit.ToString())
                    {
                        // Both sides are parsed as decimals, and only positive amounts are
                        // converted. The new value goes through FormatAmount; the old value goes
                        // through ConvertFromPiaster and is shown with two decimals. Zero or
                        // negative amounts keep their text.
                        decimal tempAmount = default(decimal);
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (decimal.TryParse(item.FieldNewValue, out tempAmount))
                            {
                                if (tempAmount > 0)
                                {
                                    item.FieldNewValue = AmountConverter.FormatAmount(tempAmount);
                                }
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            if (decimal.TryParse(item.FieldOldValue, out tempAmount))
                            {
                                if (tempAmount > 0)
                                {
                                    item.FieldOldValue = AmountConverter.ConvertFromPiaster(tempAmount).ToString("0.00");
                                }
                            }
                        }
                    }
                    else if (fieldName == DataAuditFields.TerminalNodeId.ToString() || fieldName == DataAuditFields.Terminal_DigQRNodeId.ToString())
                    {
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    // The id is narrowed to int for the lookup, and the display
                                    // text is the terminal id and name joined by a hyphen.
                                    var cachedTerminal = TerminalDBHelper.GetTerminal((int)tempId);
                                    if (cachedTerminal != null)
                                    {
                                        item.FieldNewValue = string.Format("{0}-{1}", cachedTerminal.TerminalId, cachedTerminal.Name);
                                    }
                                }
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            if (long.TryParse(item.FieldOldValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var cachedTerminal = TerminalDBHelper.GetTerminal((int)tempId);
                                    if (cachedTerminal != null)
                                    {
                                        item.FieldOldValue = string.Format("{0}-{1}", cachedTerminal.TerminalId, cachedTerminal.Name);
                                    }
                                }
                            }
                        }
                    }
                    else if (
                        fieldName == DataAuditFields.MerchantRefId.ToString()
                        || fieldName == DataAuditFields.PrimaryMerchantRefId.ToString()
                        || fieldName == DataAuditFields.Merchant_MerchantParentId.ToString()
                        || fieldName == DataAuditFields.Merchant_AggregatorId.ToString()
                        )
                    {
                        // Four merchant reference fields share one conversion: a positive id
                        // becomes the merchant id and merchant name joined by a hyphen.
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var cachedMerchant = MerchantDBHelper.GetMerchant(tempId);
                                    if (cachedMerchant != null)
                                    {
                                        item.FieldNewValue = string.Format("{0}-{1}", cachedMerchant.MerchantId, cachedMerchant.MerchantName);
                                    }
                                }
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            if (long.TryParse(item.FieldOldValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var cachedMerchant = MerchantDBHelper.GetMerchant(tempId);
                                    if (cachedMerchant != null)
                                    {
                                        item.FieldOldValue = string.Format("{0}-{1}", cachedMerchant.MerchantId, cachedMerchant.MerchantName);
                                    }
                                }
                            }
                        }
                    }
                    else if (fieldName == DataAuditFields.Merchant_CategoryCodeId.ToString())
                    {
                        // Category codes are looked up for any int that parses, including zero,
                        // and shown as the id and category name joined by a hyphen.
                        int tempInt;
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (int.TryParse(item.FieldNewValue, out tempInt))
                            {
                                var cachedMCC = MerchantCategoryCodeDBHelper.GetMerchantCategoryCode(tempInt);
                                if (cachedMCC != null)
                                {
                                    item.FieldNewValue = string.Format("{0}-{1}", cachedMCC.Id, cachedMCC.CatName);
                                }
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            if (int.TryParse(item.FieldOldValue, out tempInt))
                            {
                                var cachedMCC = MerchantCategoryCodeDBHelper.GetMerchantCategoryCode(tempInt);
                                if (cachedMCC != null)
                                {
                                    item.FieldOldValue = string.Format("{0}-{1}", cachedMCC.Id, cachedMCC.CatName);
                                }
                            }
                        }
                    }
                    else if (fieldName == DataAuditFields.NotificationMethod.ToString() || fieldName == DataAuditFields.MerchantNotificationMethod.ToString())
                    {
                        // Enum.TryParse accepts either a member name or a number. A number with no
                        // matching member still parses and is shown as the same digits.
                        NotificationMethods tempNotificationMethod;
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (Enum.TryParse(item.FieldNewValue, out tempNotificationMethod))
                            {
                                item.FieldNewValue = tempNotificationMethod.ToString();
                            }

                        }

                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            if (Enum.TryParse(item.FieldOldValue, out tempNotificationMethod))
                            {
                                item.FieldOldValue = tempNotificationMethod.ToString();
                            }
                        }
                    }
                    else if (fieldName == DataAuditFields.Terminal_TerminalTypeId.ToString())
                    {
                        // Casting a number that TerminalTypes does not define yields the number
                        // itself as text.
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                item.FieldNewValue = ((TerminalTypes)tempId).ToString();
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            if (long.TryParse(item.FieldOldValue, out tempId))
                            {
                                item.FieldOldValue = ((TerminalTypes)tempId).ToString();
                            }
                        }
                    }
                    else if (fieldName == DataAuditFields.MerchantBranchId.ToString())
                    {
                        // Branch ids are shown by the branch record's MerchantName.
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var cachedBranch = MerchantBranchDBHelper.GetMerchantBranch(tempId);
                                    if (cachedBranch != null)
                                    {
                                        item.FieldNewValue = cachedBranch.MerchantName;
                                    }
                                }
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            if (long.TryParse(item.FieldOldValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var cachedBranch = MerchantBranchDBHelper.GetMerchantBranch(tempId);
                                    if (cachedBranch != null)
                                    {
                                        item.FieldOldValue = cachedBranch.MerchantName;
                                    }
                                }
                            }
                        }
                    }
                    else if (fieldName == DataAuditFields.MerchantSettlementData_SettCurrency.ToString())
                    {
                        // Currency ids are shown by the Describtion text from the cached currency
                        // list.
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var cachedCurrency = CacheManager.Instance.CurrencyList.FirstOrDefault(s => s.Id == tempId);
                                    if (cachedCurrency != null)
                                    {
                                        item.FieldNewValue = cachedCurrency.Describtion;
                                    }
                                }
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            if (long.TryParse(item.FieldOldValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var cachedCurrency = CacheManager.Instance.CurrencyList.FirstOrDefault(s => s.Id == tempId);
                                    if (cachedCurrency != null)
                                    {
                                        item.FieldOldValue = cachedCurrency.Describtion;
                                    }
                                }
                            }
                        }
                    }
                    else if (fieldName == DataAuditFields.Status.ToString())
                    {
                        // Status numbers are shown as UserStatus member names; an undefined number
                        // stays as its digits.
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                item.FieldNewValue = ((UserStatus)tempId).ToString();
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            if (long.TryParse(item.FieldOldValue, out tempId))
                            {
                                item.FieldOldValue = ((UserStatus)tempId).ToString();
                            }
                        }
                    }
                    else if (fieldName == DataAuditFields.MerchantSettlementData_SettCountry.ToString())
                    {
                        // The settlement country uses the same cached country list as the merchant
                        // country.
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var cachedCountry = CacheManager.Instance.CountryList.FirstOrDefault(s => s.Id == tempId);
                                    if (cachedCountry != null)
                                    {
                                        item.FieldNewValue = cachedCountry.Name;
                                    }
                                }
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            if (long.TryParse(item.FieldOldValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var cachedCountry = CacheManager.Instance.CountryList.FirstOrDefault(s => s.Id == tempId);
                                    if (cachedCountry != null)
                                    {
                                        item.FieldOldValue = cachedCountry.Name;
                                    }
                                }
                            }
                        }
                    }
                    else if (fieldName == DataAuditFields.MerchantSettlementData_SettlementAccountType.ToString())
                    {
                        // Ids of zero or below become empty text, so an unset account type shows
                        // as blank rather than as an enum value.
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    item.FieldNewValue = ((MerchantAccountType)tempId).ToString();
                                }
                                else
                                {
                                    item.FieldNewValue = string.Empty;
                                }
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            if (long.TryParse(item.FieldOldValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    item.FieldOldValue = ((MerchantAccountType)tempId).ToString();
                                }
                                else
                                {
                                    item.FieldOldValue = string.Empty;
                                }
                            }
                        }
                    }
                    else if (fieldName == DataAuditFields.MerchantmVisaAccount_AccountId.ToString()
                        || fieldName == DataAuditFields.MerchantmVisaAccount_MerchantAccountId.ToString()
                        || fieldName == DataAuditFields.MerchantSettlementData_SettBankAccNumber.ToString()
                        || fieldName == DataAuditFields.MerchantMiGSAccount_AMAMerchantId.ToString()
                        || fieldName == DataAuditFields.MerchantMiGSAccount_AMAUser.ToString()
                        || fieldName == DataAuditFields.MerchantMiGSAccount_AMAPassword.ToString()
                        || fieldName == DataAuditFields.MerchantMiGSAccount_AMAAccessCode.ToString()
                        || fieldName == DataAuditFields.MerchantMiGSAccount_AMASecretHashKey.ToString()
                        || fieldName == DataAuditFields.MerchantMPGSAccount_UserName.ToString()
                        || fieldName == DataAuditFields.MerchantMPGSAccount_Password.ToString()
                        || fieldName == DataAuditFields.MerchantMPGSAccount_URL.ToString()
                        || fieldName == DataAuditFields.MerchantMPGSAccount_MerchantName.ToString()
                        || fieldName == DataAuditFields.Merchant_MerchantSecureKey.ToString())
                    {
                        // Account ids, credentials, URLs and keys are passed through
                        // MerchantDBHelper.FormatMDRValue before being shown.
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            item.FieldNewValue = MerchantDBHelper.FormatMDRValue(item.FieldNewValue);
                        }
                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            item.FieldOldValue = MerchantDBHelper.FormatMDRValue(item.FieldOldValue);
                        }
                    }
                    else if(fieldName == DataAuditFields.Merchant_CommercialTaxId.ToString())
                    {
                        // Keeps only the part before the first colon, so "123:ABC" becomes "123".
                        // A value without a colon is unchanged.
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            item.FieldNewValue = item.FieldNewValue.Split(':')[0];
                        }
                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            item.FieldOldValue = item.FieldOldValue.Split(':')[0];
                        }
                    }
                    else if (fieldName == DataAuditFields.Merchant_TermsAndConditions.ToString())
                    {
                        // The stored terms are decrypted with RC5DataEncryption and HTML-decoded
                        // so the audit shows readable text.
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            item.FieldNewValue = WebUtility.HtmlDecode(RC5DataEncryption.DecryptData(item.FieldNewValue));
                        }
                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            item.FieldOldValue = WebUtility.HtmlDecode(RC5DataEncryption.DecryptData(item.FieldOldValue));
                        }
                    }
                }
                else
                {
                    // Handles list items that have no resource entry. For a path like
                    // "MerchantMDRExpTemplate[3].MDRValue", the index is "3", and endPos + 2 skips
                    // "]." so secondValue is "MDRValue". Index 3 then picks the labels from the
                    // template label lists.
                    if (item.FieldName.StartsWith("MerchantMDRExpTemplate["))
                    {
                        int startPos = item.FieldName.IndexOf("[") + 1;
                        int endPos = item.FieldName.IndexOf("]", startPos);
                        var index = item.FieldName.Substring(startPos, endPos - startPos);
                        var secondValue = item.FieldName.Substring(endPos + 2);
                        int indexInt = default(int);
                        int.TryParse(index, out indexInt);
                        var channelString = string.Empty;
                        // An index outside the label list makes the indexer throw, which is caught
                        // and leaves the label empty. A null or empty list also gives an empty
                        // label.
                        if(MDRExceptionalListChannelTemplateForAudit != null && MDRExceptionalListChannelTemplateForAudit.Any())
                        {
                            try
                            {
                                channelString = MDRExceptionalListChannelTemplateForAudit[indexInt];
                            }
                            catch(Exception ex)
                            {
                                channelString = String.Empty;
                            }
                        }

                        var tarminalTypeString = string.Empty;
                        if (MDRExceptionalListTerminalTypeTemplateForAudit != null && MDRExceptionalListTerminalTypeTemplateForAudit.Any())
                        {
                            try
                            {
                                tarminalTypeString = MDRExceptionalListTerminalTypeTemplateForAudit[indexInt];
                            }
                            catch (Exception ex)
                            {
                                tarminalTypeString = String.Empty;
                            }
                        }
                        
                        // The resulting name contains the terminal type label, the raw
                        // sub-property name and the channel label.
                        item.FieldName = string.Format("MDR Exp Template {0}  {1} for {2} Channel", tarminalTypeString, secondValue, channelString);

                        // RuleOrder values are pipe-separated rule numbers and are shown through
                        // GetRuleOrderName.
                        if (secondValue == "RuleOrder")
                        {
                            if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                            {
                                item.FieldNewValue = GetRuleOrderName(item.FieldNewValue);
                            }
                            if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                            {
                                item.FieldOldValue = GetRuleOrderName(item.FieldOldValue);
                            }
                        }
                    }

                    else if (item.FieldName.StartsWith("MerchantMDRExceptional["))
                    {
                        // Parsed the same way as the template paths, but using the non-template
                        // label lists.
                        int startPos = item.FieldName.IndexOf("[") + 1;
                        int endPos = item.FieldName.IndexOf("]", startPos);
                        var index = item.FieldName.Substring(startPos, endPos - startPos);
                        var secondValue = item.FieldName.Substring(endPos + 2);
                        int indexInt = default(int);
                        int.TryParse(index, out indexInt);
                        var channelString = string.Empty;
                        if (MDRExceptionalListChannelForAudit != null && MDRExceptionalListChannelForAudit.Any())
                        {
                            try
                            {
                                channelString = MDRExceptionalListChannelForAudit[indexInt];
                            }
                            catch (Exception ex)
                            {
                                channelString = String.Empty;
                            }
                        }

                        var tarminalTypeString = string.Empty;
                        if (MDRExceptionalListTerminalTypeForAudit != null && MDRExceptionalListTerminalTypeForAudit.Any())
                        {
                            try
                            {
                                tarminalTypeString = MDRExceptionalListTerminalTypeForAudit[indexInt];
                            }
                            catch (Exception ex)
                            {
                                tarminalTypeString = String.Empty;
                            }
                        }
                        // For example, "MerchantMDRExceptional[0].MDRFlat" with labels "VISA" and
                        // "ECommerce" becomes "Merchant MDR Exceptional ECommerce number 1 field
                        // Flat for VISA Channel". The number is the index plus one, and MDRValue
                        // is shown as Percent.
                        item.FieldName = string.Format("Merchant MDR Exceptional {3} number {0} field {1} for {2} Channel", indexInt + 1, secondValue == "MDRValue" ? "Percent" : (secondValue == "MDRFlat" ? "Flat" : secondValue), channelString, tarminalTypeString);

                        if (secondValue == "RuleOrder")
                        {
                            if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                            {
                                item.FieldNewValue = GetRuleOrderName(item.FieldNewValue);
                            }
                            if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                            {
                                item.FieldOldValue = GetRuleOrderName(item.FieldOldValue);
                            }
                        }
                    }

                    else if (item.FieldName.StartsWith("MerchantMDRListData["))
                    {
                        // MDR list entries have fixed positions: four channels for each terminal
                        // type, sixteen entries in all. The labels come from the index alone, not
                        // from a list.
                        int startPos = item.FieldName.IndexOf("[") + 1;
                        int endPos = item.FieldName.IndexOf("]", startPos);
                        var index = item.FieldName.Substring(startPos, endPos - startPos);
                        var secondValue = item.FieldName.Substring(endPos + 2);

                        int indexInt = default(int);
                        int.TryParse(index, out indexInt);
                        TerminalTypes tarminalTypeString = default(TerminalTypes);
                        // Each block of four indexes selects one terminal type, so index 5 falls
                        // in TouchMonitor. An index that does not parse reads as 0 (ECommerce),
                        // and an index above 15 keeps both enums at their default value.
                        if (indexInt >= 0 && indexInt <= 3)
                        {
                            tarminalTypeString = TerminalTypes.ECommerce;
                        }
                        else if (indexInt >= 4 && indexInt <= 7)
                        {
                            tarminalTypeString = TerminalTypes.TouchMonitor;
                        }
                        else if (indexInt >= 8 && indexInt <= 11)
                        {
                            tarminalTypeString = TerminalTypes.AndroidPOS;
                        }
                        else if (indexInt >= 12 && indexInt <= 15)
                        {
                            tarminalTypeString = TerminalTypes.AndroidTAB;
                        }

                        MDRTypes channelString = default(MDRTypes);
                        // The position within a block selects the channel: 0 Dalvono, 1 VISA, 2
                        // MasterCard, 3 AMEX. Index 5 is therefore the TouchMonitor VISA entry.
                        switch (indexInt)
                        {
                            case 0:
                            case 4:
                            case 8:
                            case 12:
                                channelString = MDRTypes.Dalvono;
                                break;
                            case 1:
                            case 5:
                            case 9:
                            case 13:
                                channelString = MDRTypes.VISA;
                                break;
                            case 2:
                            case 6:
                            case 10:
                            case 14:
                                channelString = MDRTypes.MasterCard;
                                break;
                            case 3:
                            case 7:
                            case 11:
                            case 15:
                                channelString = MDRTypes.AMEX;
                                break;
                        }

                        // For example, "MerchantMDRListData[5].MDRValue" becomes "Merchant MDR
                        // TouchMonitor field Percent for VISA Channel".
                        item.FieldName = string.Format("Merchant MDR  {0} field {1} for {2} Channel", tarminalTypeString.ToString(), secondValue == "MDRValue" ? "Percent" : (secondValue == "MDRFlat" ? "Flat" : secondValue), channelString.ToString());
                    }
                    else if (item.FieldName.StartsWith("MerchantDocuments["))
                    {
                        // Document paths take their file name label from
                        // MerchantDocumentsListForAudit at the same index.
                        int startPos = item.FieldName.IndexOf("[") + 1;
                        int endPos = item.FieldName.IndexOf("]", startPos);
                        var index = item.FieldName.Substring(startPos, endPos - startPos);
                        var secondValue = item.FieldName.Substring(endPos + 2);
                        int indexInt = default(int);
                        int.TryParse(index, out indexInt);
                        var docString = string.Empty;
                        if (MerchantDocumentsListForAudit != null && MerchantDocumentsListForAudit.Any())
                        {
                            try
                            {
                                // The brackets placed here are what ComposeAuditData later
                                // searches for to pull out the file name.
                                docString = string.Format("File Name: [{0}]", MerchantDocumentsListForAudit[indexInt]);
                            }
                            catch (Exception ex)
                            {
                                docString = String.Empty;
                            }
                        }
                        // The index is incremented inside the format call, so documents are
                        // numbered from 1: index 0 shows as number 1.
                        item.FieldName = string.Format("Merchant Documents number {0} {1} Field Name: {2}", indexInt += 1, docString, secondValue);
                    }
                }
            }

            // Returns the same list instance it received, now with readable names and values.
            return model;
        }

        /// <summary>
        /// Turns a pipe-separated list of rule numbers into rule names, each prefixed with
        /// "&gt;&gt;&gt;". For example, "3|1" gives "&gt;&gt;&gt;" with the name for 3, then
        /// "&gt;&gt;&gt;" with the name for 1. A blank value returns an empty string.
        /// </summary>
        public string GetRuleOrderName(string value)
        {
            string retValue = string.Empty;
            if (!string.IsNullOrWhiteSpace(value))
            {
                // Every part must be an int: a non-numeric part makes int.Parse throw. A single
                // value such as "4" gives one element.
                var intList = value.Split('|').Select(int.Parse).ToList();
                if (intList != null && intList.Any())
                {
                    foreach (var intValue in intList)
                    {
                        // Numbers with no MDRExpRules member come out as their digits after the
                        // ">>>" prefix.
                        retValue += ">>>" + ((MDRExpRules)intValue).ToString();
                    }
                }
            }

            return retValue;
        }
    }
}
