/*
 * Runs one operation for a single request and response type, with a maker-checker approval
 * pipeline and field-level change auditing built into the same run. ExecuteOperation validates the
 * request and then takes one of two paths: it executes the request directly, or it saves the
 * request as a pending approval entry when the pipeline applies. The pipeline applies, for
 * example, when a bank user without approval rights makes the change. The change list comes from
 * GetChangingForAudit, which deep-compares a baseline object with the request, filters out
 * technical paths and then, through LocalizationDataAudit, swaps raw property paths and ids for
 * readable names from resources, database lookups and cached lists. Both paths rely on shared
 * properties set before or during the run: the pipeline flags, the action and operation kinds, the
 * baseline object and the index-aligned name lists. Helpers for credential e-mail and SMS, audit
 * action logging and approval permission checks sit alongside.
 */
using Common.Constants;
using Common.Constants.Resources;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.ApprovalPipelineMessages;
using Framework.Definitions;
using Framework.Definitions.YallaBill;
using Framework.Manager;
using KellermanSoftware.CompareNetObjects;
using Newtonsoft.Json;
using PBL.DBHelper;
using PBL.Security;
using PBL.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Resources;
using System.Threading;

namespace Framework.Core
{
    /// <summary>
    /// The new() constraints let ExecuteOperation build an empty response and let
    /// GetChangingForAudit build an empty request to use as a diff baseline. The properties below
    /// carry state between the steps of one ExecuteOperation call, so the order in which they are
    /// filled matters.
    /// </summary>
    public abstract class YallaBillExtBase<T, R> : PBLOperationBase<T, R>
        where T : YallaBillExtRequestBase, new()
        where R : YallaBillExtResponseBase, new()
    {
        public virtual bool AllowAnonymous { get; set; }

        /// <summary>
        /// Merchant that GetSystemMode passes to ValidateSystemMode when the system-mode check is
        /// on. It may be null if nothing has set it.
        /// </summary>
        public virtual Merchant RequestMerchant { get; set; }

        public virtual bool IsBackgroundTask { get; set; }


        public bool IsContinueExecution { get; set; }


        /// <summary>
        /// Reset to English at the start of every ExecuteOperation call, so GetCulture receives
        /// English there whatever value was held before.
        /// </summary>
        protected CUBELang RequestLanguage { get; set; }

        /// <summary>
        /// When true, ExecuteOperation computes the change list and may route the request into the
        /// approval pipeline instead of executing it.
        /// </summary>
        public virtual bool IsAllowPipeline { get; set; }

        /// <summary>
        /// When true, the change list is computed even without the pipeline. After a successful
        /// run, SaveAuditLogData is called for users who have a profile and are not approvers.
        /// </summary>
        public virtual bool IsAllowAudit { get; set; }

        /// <summary>
        /// Chooses between direct execution and saving a pending approval. ExecuteOperation only
        /// ever sets it to true, so a true value present before the call also forces the pipeline
        /// branch.
        /// </summary>
        public virtual bool IsPipeline { get; set; }

        /// <summary>
        /// Holds the filtered and, by default, localized differences between CurrentDataForAudit
        /// and the request. It is serialized into the approval entry as its old-data record.
        /// </summary>
        public virtual List<DataAudit> DataAuditChangeList { get; set; }

        /// <summary>
        /// Overwritten by SaveAuditLogData whenever a bank id is passed to it.
        /// </summary>
        public virtual long? BankIdForAudit { get; set; }

        /// <summary>
        /// Stored as the integer OperationType of a saved approval entry.
        /// </summary>
        public PipelineOperations PipelineOperation { get; set; }

        /// <summary>
        /// Kind of change being made. Add changes how GetChangingForAudit filters entries, Delete
        /// makes LocalizationDataAudit report nothing, and the value is stored as ActionType.
        /// </summary>
        public PipelineActions PipelineAction { get; set; }

        /// <summary>
        /// Operation an approver needs module access to. CheckUserPermisionToApproval matches it
        /// against the user's approval access records.
        /// </summary>
        public PipelineOperations PermisionForApproved { get; set; }

        /// <summary>
        /// Copied into the MagicField of a saved approval entry. SaveAuditLogData can replace it
        /// when given a non-blank value.
        /// </summary>
        public string PipelineMagicField { get; set; }

        /// <summary>
        /// Channel names aligned by index with the MerchantMDRExceptional entries. Diff entry i is
        /// labelled with element i, or with nothing if i is past the end.
        /// </summary>
        public List<string> MDRExceptionalListChannelForAudit { get; set; }

        /// <summary>
        /// Terminal type names aligned by index with the MerchantMDRExceptional entries, read the
        /// same way as the channel list.
        /// </summary>
        public List<string> MDRExceptionalListTerminalTypeForAudit { get; set; }

        /// <summary>
        /// Channel names aligned by index with the MerchantMDRExpTemplate entries. An index out of
        /// range yields an empty name.
        /// </summary>
        public List<string> MDRExceptionalListChannelTemplateForAudit { get; set; }

        /// <summary>
        /// Terminal type names aligned by index with the MerchantMDRExpTemplate entries, read like
        /// the template channel list.
        /// </summary>
        public List<string> MDRExceptionalListTerminalTypeTemplateForAudit { get; set; }

        /// <summary>
        /// File names aligned by index with the MerchantDocuments entries, shown in brackets in
        /// their audit labels.
        /// </summary>
        public List<string> MerchantDocumentsListForAudit { get; set; }

        /// <summary>
        /// Baseline for the diff. When it is left null, GetChangingForAudit compares against a
        /// freshly built T, so every populated request property appears as a change.
        /// </summary>
        public T CurrentDataForAudit { get; set; }

        /// <summary>
        /// Maps a language to a culture object: Arabic gives the Arabic culture constant, and every
        /// other value gives the English one.
        /// </summary>
        protected System.Globalization.CultureInfo GetCulture(CUBELang lang)
        {

            if (lang == CUBELang.CUBELang_AR)
            {
                return new System.Globalization.CultureInfo(MwServerConstants.ArCulture);
            }
            else
            {
                return new System.Globalization.CultureInfo(MwServerConstants.EnCulture);
            }
        }

        /// <summary>
        /// Drives one request through validation, optional diffing, approval routing and execution.
        /// For failures inside its try block it returns a failed response instead of throwing.
        /// Validation, BeforeExecute and FillPipelineData all run before the diff, so they can
        /// shape the request and the audit state that the diff reads.
        /// </summary>
        public override R ExecuteOperation(T request)
        {
            // The response is created before the try so that the catch blocks can mark this same
            // object as failed.
            R response = new R();
            RequestLanguage = CUBELang.CUBELang_EN;
            // Runs outside the try, so an exception here reaches the caller instead of becoming a
            // failed response.
            CheckAuthorizationType(request);
            try
            {
                // RequestLanguage was just set to English, so the thread culture becomes English
                // for culture-sensitive parsing and formatting later in the run, such as decimal
                // parsing during localization. Nothing here restores the previous culture
                // afterwards.
                Thread.CurrentThread.CurrentCulture = GetCulture(RequestLanguage);
                ValidateRequest(request);
                ValidateRequestParam(request);
                BeforeExecute(request, response);

                // Runs before the diff, so any pipeline state it sets is already in place when
                // GetChangingForAudit reads PipelineAction and the name lists.
                FillPipelineData(request);
                // Either flag triggers the diff: the pipeline branch needs a non-empty change
                // list, and the audit step works from the same shared list.
                if (IsAllowPipeline || IsAllowAudit)
                {
                    // The hook loads stored state into CurrentDataForAudit first. The comparison
                    // that follows measures the incoming request against that baseline.
                    FillCurrentDataForAudit(request);
                    DataAuditChangeList = GetChangingForAudit(request);
                }

                // Only users with a BankId are checked for approval rights. A null profile, or a
                // profile without a BankId, counts as a non-approver.
                bool isApprovalUser = profile?.BankId != null ? CheckUserPermisionToApproval(profile) : false;


                //Pipeline is enabled and current user is a bank user without approval access
                if (IsAllowPipeline && profile != null && profile.BankId != null && !isApprovalUser)
                {
                    IsPipeline = true;
                }


                // The system-mode check runs on both branches, after routing is decided and before
                // anything is executed or saved.
                GetSystemMode();
                if (!IsPipeline)
                {
                    // Direct path: Execute does the work, and AfterExecute runs only if Execute
                    // returned without throwing.
                    Execute(request, response);
                    AfterExecute(request, response);
                }
                else
                {

                    // A pipeline request must change at least one field that survives filtering.
                    // Otherwise nothing is saved and a business error is raised.
                    if (DataAuditChangeList != null && DataAuditChangeList.Any())
                    {
                        // The id of the new approval entry goes back to the caller in PipelineId.
                        // The request itself is not executed on this path.
                        response.PipelineId = SaveApprovalPipeline(request, profile);
                    }
                    else
                    {
                        // The catch below turns this into a failed response that carries the
                        // message constant.
                        throw new PBLBusinessException(MwServerConstants.NoAnyChangeInRequest);
                    }


                }

                // Audit data is recorded only for non-approvers with a profile, and only after
                // either branch has finished without an exception.
                if (IsAllowAudit && !isApprovalUser && profile != null)
                {
                    SaveAuditLogData(request, profile, response.PipelineId, false);
                }
            }
            catch (PBLNotAuthorizedException ex)
            {
                // Every catch clause does the same thing: log the exception, mark the response
                // failed and copy the exception message into it.
                LogManager.LogException(ex);
                response.Success = false;
                response.Message = ex.Message;
            }
            catch (PBLBusinessException ex)
            {
                LogManager.LogException(ex);
                response.Success = false;
                response.Message = ex.Message;
            }
            catch (PBLSystemException ex)
            {
                LogManager.LogException(ex);
                response.Success = false;
                response.Message = ex.Message;
            }
            catch (Exception ex)
            {
                LogManager.LogException(ex);
                response.Success = false;
                response.Message = ex.Message;
            }
            return response;
        }

        /// <summary>
        /// Validates the system mode only when the base's CheckSystemMode switch is on. It always
        /// validates in English and against RequestMerchant.
        /// </summary>
        protected void GetSystemMode()
        {
            if (CheckSystemMode)
            {
                ValidateSystemMode(CUBELang.CUBELang_EN, RequestMerchant);
            }
        }

        /// <summary>
        /// Profile read by the approval and audit decisions. While it is null, the request is
        /// treated as coming from a non-bank user, so the pipeline is never forced and no audit
        /// step runs.
        /// </summary>
        public UserProfile profile = null;

        /// <summary>
        /// Overwrites shared audit state with only the optional arguments that were supplied. A
        /// blank magicField, a null change list or a null bankId leaves the current
        /// PipelineMagicField, DataAuditChangeList or BankIdForAudit as it was.
        /// </summary>
        protected void SaveAuditLogData(T request, UserProfile currentProfile, long? pipeLineId, bool isApprover = true, string magicField = null, List<DataAudit> dataAuditChangeList = null, long? bankId = null)
        {
            if (!string.IsNullOrWhiteSpace(magicField))
            {
                PipelineMagicField = magicField;
            }

            if (dataAuditChangeList != null)
            {
                DataAuditChangeList = dataAuditChangeList;
            }

            if (bankId != null)
            {
                BankIdForAudit = bankId;
            }

        }

        /// <summary>
        /// Fills the audit message template with three arguments in order: the role word (Approver
        /// when isApprover is true, Maker otherwise), the user name and the operation.
        /// </summary>
        private string ComposeAuditMessage(bool isApprover, string userName, string operation)
        {
            return string.Format(PipeLineActionsConstants.AuditActionMessage, isApprover ? "Approver" : "Maker", userName, operation);
        }

        /// <summary>
        /// Attaches an action log to an audit record and saves it. With a non-blank session id, an
        /// action already logged under that session lends its AuditId, so the actions of one
        /// session share one audit. With no match, or with a blank session id, a new Audit is saved
        /// and its id is used.
        /// </summary>
        protected static void SaveAuditActionData(string requestSessionId, string userAuditSessionId, Audit userAudit, AuditactionLog userAction)
        {
            int auditId = 0;
            if (!string.IsNullOrWhiteSpace(userAuditSessionId))
            {
                AuditactionLog termLogAction = PBL.DBHelper.AuditsDBHelper.GetAuditActionsBySessionIdSelectOne(userAuditSessionId);
                if (termLogAction != null)
                {
                    auditId = termLogAction.AuditId;
                }
                else
                {
                    auditId = PBL.DBHelper.AuditsDBHelper.SaveAudit(userAudit);
                }
            }
            else
            {
                auditId = PBL.DBHelper.AuditsDBHelper.SaveAudit(userAudit);
            }

            // The id must be set before saving so the action row points at the reused or newly
            // saved audit.
            userAction.AuditId = auditId;
            PBL.DBHelper.AuditActionLogDBHelper.SaveAuditActionLog(userAction);

        }

        /// <summary>
        /// Sends credentials to a user after creation or a password reset, and reports whether the
        /// e-mail step succeeded. For Both, each channel depends on its own per-bank configuration
        /// flag. Email or NonMerchant enables e-mail, SMS or NonMerchant enables SMS, and null or
        /// any other value enables neither. The result stays true when no e-mail was attempted, and
        /// SMS results never affect it.
        /// </summary>
        protected bool CheckSendNotificationWithUserUpdates(string bankName, string roleName, string fullName, string userName, string Password, string Email, string Phone,
           long bankId, bool isUserCreation = true, int? NotificationMethod = null)
        {
            bool isEmailSent = true;
            bool isEmailAllow = false;
            // A configuration value that is not a valid boolean leaves isEmailAllow false, so Both
            // sends no e-mail unless the flag reads true.
            if (NotificationMethod != null && NotificationMethod == (int)NotificationMethods.Both)
            {
                bool.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.SendEmailWithPassword, bankId), out isEmailAllow);
            }
            else if (NotificationMethod != null && NotificationMethod == (int)NotificationMethods.Email
                || (NotificationMethod != null && NotificationMethod == (int)NotificationMethods.NonMerchant))
            {
                isEmailAllow = true;
            }
            if (isEmailAllow)
            {
                string emailBody = string.Empty;
                string emailSubject = string.Empty;
                string systemName = PBL_App_GlobalResources.SystemNameForEmailTemplate;
                // ReplaceMailTemplete fills the placeholders of the body and subject templates
                // from this object.
                NotificationObject objNotification = new NotificationObject
                {
                    FullName = fullName,
                    UserName = userName,
                    Password = Password,
                    BankName = bankName,
                    UserRoleName = roleName,
                    SystemName = systemName
                };
                // Creation and reset read different body and subject configuration keys but share
                // the same replacement and send call.
                if (isUserCreation)
                {
                    emailBody = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.UserCreationBodyEmailTemplate, bankId);
                    // A blank template is sent as it is instead of going through placeholder
                    // replacement.
                    if (!string.IsNullOrWhiteSpace(emailBody))
                    {
                        emailBody = emailBody.ReplaceMailTemplete(objNotification);
                    }

                    emailSubject = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.UserCreationSubjectEmailTemplate, bankId);
                    if (!string.IsNullOrWhiteSpace(emailSubject))
                    {
                        emailSubject = emailSubject.ReplaceMailTemplete(objNotification);
                    }

                    isEmailSent = SendEmail(Email, emailSubject, emailBody, true, null, string.Empty, bankId);
                }
                else
                {
                    emailBody = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.UserResetPasswordBodyEmailTemplate, bankId);
                    if (!string.IsNullOrWhiteSpace(emailBody))
                    {
                        emailBody = emailBody.ReplaceMailTemplete(objNotification);
                    }

                    emailSubject = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.UserResetPasswordSubjectEmailTemplate, bankId);
                    if (!string.IsNullOrWhiteSpace(emailSubject))
                    {
                        emailSubject = emailSubject.ReplaceMailTemplete(objNotification);
                    }
                    isEmailSent = SendEmail(Email, emailSubject, emailBody, true, null, string.Empty, bankId);
                }
            }

            // The SMS decision mirrors the e-mail one and is made independently. NonMerchant, or
            // Both with both flags true, sends both messages.
            bool isSmsAllow = false;
            if (NotificationMethod != null && NotificationMethod == (int)NotificationMethods.Both)
            {
                bool.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.SendSMSWithPassword, bankId), out isSmsAllow);
            }
            else if (NotificationMethod != null && NotificationMethod == (int)NotificationMethods.SMS
                || (NotificationMethod != null && NotificationMethod == (int)NotificationMethods.NonMerchant))
            {
                isSmsAllow = true;
            }
            if (isSmsAllow)
            {
                if (isUserCreation)
                {
                    // An empty phone number means no SMS, even when the channel is enabled.
                    if (!string.IsNullOrEmpty(Phone))
                    {
                        string smsMsg = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.UserCreationSendSMSMessage, bankId);
                        // Creation messages take the user name as {0} and the password as {1}. A
                        // second copy, with the password replaced by the same number of asterisks,
                        // is passed alongside. Password must be non-null here because its length
                        // is read.
                        SendSmsAsync(Phone, string.Format(smsMsg, userName, Password),
                                        string.Format(smsMsg, userName, new string('*', Password.Length)), bankId: bankId);
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(Phone))
                    {
                        string smsMsg = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.UserNewPasswordSendSMSMessage, bankId);
                        // Reset messages take only the new password as {0}, again with a masked
                        // copy.
                        SendSmsAsync(Phone, string.Format(smsMsg, Password),
                                        string.Format(smsMsg, new string('*', Password.Length)), bankId: bankId);
                    }
                }
            }

            return isEmailSent;
        }

        /// <summary>
        /// Stamps the user's LastActivityDate with local time and saves the profile. It returns the
        /// save result, or 0 when no profile exists for the id.
        /// </summary>
        private static int UpdateUserStatus(int userId)
        {
            var user = UserProfileDBHelper.GetUserProfile(userId, false);
            int result = 0;
            if (user != null)
            {
                user.LastActivityDate = DateTime.Now;
                result = UserProfileDBHelper.SaveUserProfile(user);
            }
            return result;
        }

        /// <summary>
        /// Stores the serialized request as a pending approval entry made by the current user and
        /// returns the id the database helper gives back. A profile without a BankId is stored with
        /// bank 0. The old-data record holds DataAuditChangeList as it stands, which after
        /// ExecuteOperation is the localized list, so field names are display texts wherever a
        /// resource matched.
        /// </summary>
        public long SaveApprovalPipeline(T request, UserProfile profile)
        {
            return PBL.DBHelper.ApprovalPipelineDBHelper.SaveApprovalPipeline(new ApprovalPipeline()
            {
                BankId = profile.BankId.GetValueOrDefault(),
                MakerId = profile.UserId,
                SerializedRequest = JsonConvert.SerializeObject(request),
                Status = (int)ApprovalStatus.Pending,
                ActionType = (int)PipelineAction,
                CreationDate = DateTime.Now,
                OperationType = (int)PipelineOperation,
                MagicField = PipelineMagicField,
                OldDataUpdateSerialized = DataAuditChangeList != null ? JsonConvert.SerializeObject(DataAuditChangeList) : null
            });
        }

        /// <summary>
        /// Only Master and Super users can be approvers. For them, any approval access record whose
        /// PipelineOperation equals PermisionForApproved grants the right. Other user types, or
        /// users without records, get false. currentUser must not be null.
        /// </summary>
        public bool CheckUserPermisionToApproval(UserProfile currentUser)
        {
            bool result = false;
            if (currentUser.UserType == SystemUserType.Master.ToString() || currentUser.UserType == SystemUserType.Super.ToString())
            {
                var approvalAccess = PBL.DBHelper.ApprovalModuleAccessDBHelper.GetApprovalModuleAccessByUserId(currentUser.UserId);
                if (approvalAccess != null && approvalAccess.Any())
                {
                    result = approvalAccess.Any(s => s.PipelineOperation == (int)PermisionForApproved);
                }

            }
            return result;
        }

        /// <summary>
        /// Hook for loading stored data into CurrentDataForAudit before the diff. The base body
        /// does nothing, which leaves the baseline null.
        /// </summary>
        public virtual void FillCurrentDataForAudit(T request)
        {

        }




        /// <summary>
        /// Computes field-level differences between the baseline and the request as DataAudit
        /// entries. It deep-compares the two objects, drops technical and password paths, filters
        /// by action, and removes coordinate entries whose new text is contained in the old text.
        /// It then localizes the result unless notAllowLocalization is true.
        /// </summary>
        public List<DataAudit> GetChangingForAudit(T requestPipline, bool notAllowLocalization = false)
        {
            var obj1 = CurrentDataForAudit;
            if (obj1 == null)
            {
                // Without a baseline, the comparison runs against an empty T, so every populated
                // property is reported with an empty old value.
                obj1 = new T();
            }
            // The difference limit is raised to int.MaxValue so the comparer reports every
            // difference instead of stopping at a cap.
            CompareLogic complogic = new CompareLogic
            {
                Config = new ComparisonConfig
                {
                    MaxDifferences = int.MaxValue
                }
            };

            // Differences come back with property paths such as Merchant.Name or
            // MerchantDocuments[2].FileName, and the filters below match on that text.
            var comparisonResult = complogic.Compare(obj1, requestPipline);
            // An exact-name filter removes only that exact path, so a nested path ending in
            // .Password keeps its entry. An indexed filter drops an entry only when its name both
            // starts with the collection prefix and contains the member text:
            // MerchantDocuments[0].FileName is dropped, MerchantDocuments[0].DocumentType stays.
            // Because Contains is used, ].Id also drops any member whose name starts with Id right
            // after the bracket. The comparer's (null) text becomes an empty string on either
            // side.
            var listComparisonResultDifferences = comparisonResult.Differences.Where(s => s.PropertyName != "SessionId")
              .Where(s => s.PropertyName != "RegisterUserByMobile")
              .Where(s => s.PropertyName != "PipelineParentId")
              .Where(s => s.PropertyName != "Password")
              .Where(s => s.PropertyName != "CurrentUserId")
              .Where(s => s.PropertyName != "AuditLogSessionId")
              .Where(s => s.PropertyName != "RequestIp")
                  .Where(s => s.PropertyName != "UserId")
                  .Where(s => s.PropertyName != "MerchantmVisaAccount.IsMerchant")
                  .Where(s => !s.PropertyName.StartsWith("MerchantMDRListData[") || !s.PropertyName.Contains("].MerchantSettlement_Id"))
                  .Where(s => !s.PropertyName.StartsWith("MerchantMDRListData[") || !s.PropertyName.Contains("].TerminalTypeId"))
                  .Where(s => !s.PropertyName.StartsWith("MerchantMDRListData[") || !s.PropertyName.Contains("].Id"))
                  .Where(s => !s.PropertyName.StartsWith("MerchantMDRExpTemplate[") || !s.PropertyName.Contains("].Id"))
                  .Where(s => !s.PropertyName.StartsWith("MerchantMDRExpTemplate[") || !s.PropertyName.Contains("].MerchantSettlementId"))
                  .Where(s => !s.PropertyName.StartsWith("MerchantMDRExpTemplate[") || !s.PropertyName.Contains("].TerminalTypeId"))

                  .Where(s => s.PropertyName != "Merchant.BankMDRTemplateId")
                  .Where(s => s.PropertyName != "Merchant.CreationDate")
                  .Where(s => s.PropertyName != "Merchant.LastUpdateDate")
                  .Where(s => s.PropertyName != "Merchant.Terminals")
                  .Where(s => !s.PropertyName.StartsWith("MerchantMDRExceptional[") || !s.PropertyName.Contains("].IsBinRule"))
                  .Where(s => !s.PropertyName.StartsWith("MerchantMDRExceptional[") || !s.PropertyName.Contains("].IsSeasonalRule"))
                  .Where(s => !s.PropertyName.StartsWith("MerchantMDRExceptional[") || !s.PropertyName.Contains("].IsAmountRule"))
                  .Where(s => !s.PropertyName.StartsWith("MerchantMDRExceptional[") || !s.PropertyName.Contains("].IsMIDRule"))
                  .Where(s => !s.PropertyName.StartsWith("MerchantMDRExceptional[") || !s.PropertyName.Contains("].IsMCCRule"))
                  .Where(s => !s.PropertyName.StartsWith("MerchantMDRExceptional[") || !s.PropertyName.Contains("].RuleOrder"))
                  .Where(s => !s.PropertyName.StartsWith("MerchantMDRExceptional[") || !s.PropertyName.Contains("].Id"))
                  .Where(s => !s.PropertyName.StartsWith("MerchantMDRExceptional[") || !s.PropertyName.Contains("].MerchantMDRExpTemplateId"))
                  .Where(s => !s.PropertyName.StartsWith("MerchantMDRExceptional[") || !s.PropertyName.Contains("].TerminalTypeId"))
                  .Where(s => s.PropertyName != "OldPassword")
                  .Where(s => s.PropertyName != "NewPassword")
                  .Where(s => s.PropertyName != "ConfirmPassword")
                  .Where(s => !s.PropertyName.StartsWith("MerchantDocuments[") || !s.PropertyName.Contains("].DocumentId"))
                  .Where(s => !s.PropertyName.StartsWith("MerchantDocuments[") || !s.PropertyName.Contains("].MerchantRefID"))
                  .Where(s => !s.PropertyName.StartsWith("MerchantDocuments[") || !s.PropertyName.Contains("].CreationDate"))
                  .Where(s => !s.PropertyName.StartsWith("MerchantDocuments[") || !s.PropertyName.Contains("].LastUpdateDate"))
                  .Where(s => !s.PropertyName.StartsWith("MerchantDocuments[") || !s.PropertyName.Contains("].FileName"))
                  .Select(s => new DataAudit { FieldName = s.PropertyName, FieldOldValue = s.Object1Value != "(null)" ? s.Object1Value : string.Empty, FieldNewValue = s.Object2Value != "(null)" ? s.Object2Value : string.Empty })
            .ToList();

            // For Add, only entries with a new value survive. For other actions, an entry survives
            // if either side has text, so a null against an empty string, which would show as a
            // change with two blank sides, is removed.
            if (listComparisonResultDifferences != null && listComparisonResultDifferences.Any())
            {
                if (PipelineAction == PipelineActions.Add)
                {
                    listComparisonResultDifferences = listComparisonResultDifferences.Where(s => !string.IsNullOrWhiteSpace(s.FieldNewValue)).ToList();
                }
                else
                {
                    listComparisonResultDifferences = listComparisonResultDifferences.Where(s => !string.IsNullOrWhiteSpace(s.FieldNewValue) || !string.IsNullOrWhiteSpace(s.FieldOldValue)).ToList();
                }

                // A latitude change is discarded when both values are present, the new text is at
                // least 16 characters and the old text contains it. Example: old
                // 30.04441960000000012 with new 30.0444196000000 (16 characters) is removed. New
                // 30.05 is kept because it is shorter than 16.
                var latData = listComparisonResultDifferences.FirstOrDefault(s => s.FieldName == "Merchant.Lat");
                if (latData != null)
                {
                    if (!string.IsNullOrWhiteSpace(latData.FieldOldValue) && !string.IsNullOrWhiteSpace(latData.FieldNewValue))
                    {
                        if (latData.FieldNewValue.Length >= 16 && latData.FieldOldValue.Contains(latData.FieldNewValue))
                        {
                            listComparisonResultDifferences.Remove(latData);
                        }
                    }
                }
                // The same containment rule applies to the Merchant.Lang entry.
                var langData = listComparisonResultDifferences.FirstOrDefault(s => s.FieldName == "Merchant.Lang");
                if (langData != null)
                {
                    if (!string.IsNullOrWhiteSpace(langData.FieldOldValue) && !string.IsNullOrWhiteSpace(langData.FieldNewValue))
                    {
                        if (langData.FieldNewValue.Length >= 16 && langData.FieldOldValue.Contains(langData.FieldNewValue))
                        {
                            listComparisonResultDifferences.Remove(langData);
                        }
                    }
                }
            }

            // Passing notAllowLocalization as true returns raw property paths and values. The
            // default path localizes them.
            if (notAllowLocalization)
                return listComparisonResultDifferences;
            else
                return LocalizationDataAudit(listComparisonResultDifferences);
        }


        /// <summary>
        /// Rewrites entries in place into readable form and returns the same list. A name that has
        /// a resource entry takes that text, and the text then chooses how the values are rendered.
        /// A name without an entry but with a known collection prefix gets a label built from its
        /// index and the aligned name lists. Any other entry passes through unchanged.
        /// </summary>
        private List<DataAudit> LocalizationDataAudit(List<DataAudit> model)
        {
            // Null or empty input is returned as it is, so a null list stays null.
            if (model == null || !model.Any())
                return model;

            // For Delete, no field changes are reported, whatever the diff found.
            if (PipelineAction == PipelineActions.Delete)
                return new List<DataAudit>();

            // The resource manager uses each entry's raw FieldName as the key, resolved for the
            // thread's UI culture.
            var rm = new ResourceManager(typeof(DataAuditFields));

            foreach (var item in model)
            {
                var retrieveString = rm.GetString(item.FieldName);
                if (retrieveString != null)
                {
                    // From here on, the resource text in retrieveString is compared with the text
                    // of DataAuditFields members, so each branch matches on the display name
                    // rather than on the property path.
                    item.FieldName = retrieveString;
                    #region Localize Fields Values
                    //ParentId Or BankId
                    long tempId = 0;
                    // A bank id that parses to a positive number and exists becomes the bank name.
                    // Anything else keeps its raw text. Each side is handled on its own, so one
                    // side can show a name while the other still shows an id.
                    if (retrieveString == DataAuditFields.BankId.ToString() || retrieveString == DataAuditFields.Terminal_BankId.ToString())
                    {
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var tempBank = BankDBHelper.GetBank(tempId);
                                    if (tempBank != null)
                                    {
                                        item.FieldNewValue = tempBank.Name;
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
                                    var tempBank = BankDBHelper.GetBank(tempId);
                                    if (tempBank != null)
                                    {
                                        item.FieldOldValue = tempBank.Name;
                                    }
                                }
                            }
                        }
                    }
                    //MerchantId
                    else if (retrieveString == DataAuditFields.Merchant_MerchantId.ToString())
                    {
                        // Merchant ids lose their fractional part, for example 1045.00 becomes
                        // 1045. decimal.Parse uses the thread culture and throws on text that is
                        // not a number, which ends the whole operation in ExecuteOperation's
                        // catch.
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            item.FieldNewValue = Math.Floor(decimal.Parse(item.FieldNewValue)).ToString();
                        }
                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            item.FieldOldValue = Math.Floor(decimal.Parse(item.FieldOldValue)).ToString();
                        }
                    }
                    //RoleId
                    else if (retrieveString == DataAuditFields.UserRole.ToString())
                    {
                        // The SystemRole lookup is loaded once for this entry, and both sides are
                        // matched against its Value text. Unmatched values stay raw.
                        var lookupData1 = LookupDBHelper.GetLookup(LookupEntities.SystemRole);
                        if (lookupData1 != null && lookupData1.Any())
                        {
                            if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                            {
                                var tempLookup = lookupData1.FirstOrDefault(s => s.Value == item.FieldNewValue);
                                if (tempLookup != null)
                                {
                                    item.FieldNewValue = tempLookup.DisplayName;
                                }
                            }
                            if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                            {
                                var tempLookup = lookupData1.FirstOrDefault(s => s.Value == item.FieldOldValue);
                                if (tempLookup != null)
                                {
                                    item.FieldOldValue = tempLookup.DisplayName;
                                }
                            }
                        }
                    }
                    else if (retrieveString == DataAuditFields.Merchant_CountryId.ToString())
                    {
                        // Country ids resolve through the cached country list. Zero, negative,
                        // non-numeric or unknown ids stay raw.
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var tempCountry = CacheManager.Instance.CountryList.FirstOrDefault(s => s.Id == tempId);
                                    if (tempCountry != null)
                                    {
                                        item.FieldNewValue = tempCountry.Name;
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
                                    var tempCountry = CacheManager.Instance.CountryList.FirstOrDefault(s => s.Id == tempId);
                                    if (tempCountry != null)
                                    {
                                        item.FieldOldValue = tempCountry.Name;
                                    }
                                }
                            }
                        }
                    }
                    //StateId
                    else if (retrieveString == DataAuditFields.Merchant_StateId.ToString())
                    {
                        // State ids follow the same rule, using the cached state list.
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    //StateId
                                    var tempState = CacheManager.Instance.StateList.FirstOrDefault(s => s.Id == tempId);
                                    if (tempState != null)
                                    {
                                        item.FieldNewValue = tempState.Name;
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
                                    //StateId
                                    var tempState = CacheManager.Instance.StateList.FirstOrDefault(s => s.Id == tempId);
                                    if (tempState != null)
                                    {
                                        item.FieldOldValue = tempState.Name;
                                    }
                                }
                            }
                        }
                    }
                    //Max Balance Limit
                    else if (retrieveString == DataAuditFields.MaxBalanceLimit.ToString())
                    {
                        // Positive amounts are reformatted, but the two sides take different
                        // routes: the new value goes through AmountConverter.FormatAmount, and the
                        // old value through ConvertFromPiaster with two decimals. Zero, negative
                        // or non-numeric values stay raw.
                        decimal max_Balance_Limit = 0;
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (decimal.TryParse(item.FieldNewValue, out max_Balance_Limit))
                            {
                                if (max_Balance_Limit > 0)
                                {
                                    item.FieldNewValue = AmountConverter.FormatAmount(max_Balance_Limit);
                                }
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            if (decimal.TryParse(item.FieldOldValue, out max_Balance_Limit))
                            {
                                if (max_Balance_Limit > 0)
                                {
                                    item.FieldOldValue = AmountConverter.ConvertFromPiaster(max_Balance_Limit).ToString("0.00");
                                }
                            }
                        }
                    }
                    //TerminalNodeId
                    else if (retrieveString == DataAuditFields.TerminalNodeId.ToString() || retrieveString == DataAuditFields.Terminal_DigQRNodeId.ToString())
                    {
                        // Node ids are narrowed to int for the terminal lookup and shown as the
                        // terminal id and name joined by a hyphen, for example 77-Front Desk.
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var tempTerminal = TerminalDBHelper.GetTerminal((int)tempId);
                                    if (tempTerminal != null)
                                    {
                                        item.FieldNewValue = $"{(tempTerminal.TerminalId)}-{(tempTerminal.Name)}";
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
                                    var tempTerminal = TerminalDBHelper.GetTerminal((int)tempId);
                                    if (tempTerminal != null)
                                    {
                                        item.FieldOldValue = $"{(tempTerminal.TerminalId)}-{(tempTerminal.Name)}";
                                    }
                                }
                            }
                        }
                    }
                    //MerchantRefID & PrimaryMerchantId & ParentId
                    else if (retrieveString == DataAuditFields.MerchantRefId.ToString() || retrieveString == DataAuditFields.PrimaryMerchantRefId.ToString()
                         || retrieveString == DataAuditFields.Merchant_MerchantParentId.ToString() || retrieveString == DataAuditFields.Merchant_AggregatorId.ToString())
                    {
                        // References to a merchant, a primary merchant, a parent or an aggregator
                        // all resolve through the merchant table and show as merchant id and name
                        // joined by a hyphen.
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var merchant = MerchantDBHelper.GetMerchant(tempId);
                                    if (merchant != null)
                                        item.FieldNewValue = $"{merchant.MerchantId}-{merchant.MerchantName}";
                                }
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            if (long.TryParse(item.FieldOldValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var merchant = MerchantDBHelper.GetMerchant(tempId);
                                    if (merchant != null)
                                        item.FieldOldValue = $"{merchant.MerchantId}-{merchant.MerchantName}";
                                }
                            }
                        }
                    }
                    //Category Code
                    else if (retrieveString == DataAuditFields.Merchant_CategoryCodeId.ToString())
                    {
                        // Category codes get no positive check. Any int that resolves is shown as
                        // the code id and category name.
                        int catCodeInt;
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (int.TryParse(item.FieldNewValue, out catCodeInt))
                            {
                                var catCodeData = MerchantCategoryCodeDBHelper.GetMerchantCategoryCode(catCodeInt);
                                if (catCodeData != null)
                                    item.FieldNewValue = $"{catCodeData.Id}-{catCodeData.CatName}";
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            if (int.TryParse(item.FieldOldValue, out catCodeInt))
                            {
                                var catCodeData = MerchantCategoryCodeDBHelper.GetMerchantCategoryCode(catCodeInt);
                                if (catCodeData != null)
                                    item.FieldOldValue = $"{catCodeData.Id}-{catCodeData.CatName}";
                            }
                        }
                    }
                    //Notification Method
                    else if (retrieveString == DataAuditFields.NotificationMethod.ToString() || retrieveString == DataAuditFields.MerchantNotificationMethod.ToString())
                    {
                        // Enum.TryParse accepts both names and numbers, and a number with no
                        // defined member still parses, so such a value is shown as the same
                        // number.
                        NotificationMethods notification;
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (Enum.TryParse(item.FieldNewValue, out notification))
                            {
                                item.FieldNewValue = notification.ToString();
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            if (Enum.TryParse(item.FieldOldValue, out notification))
                            {
                                item.FieldOldValue = notification.ToString();
                            }
                        }
                    }
                    //Terminal_TerminalType
                    else if (retrieveString == DataAuditFields.Terminal_TerminalTypeId.ToString())
                    {
                        // The id is cast straight to TerminalTypes, so an undefined value prints
                        // as its number.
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
                    //MerchantBranchId
                    else if (retrieveString == DataAuditFields.MerchantBranchId.ToString())
                    {
                        // Branch ids resolve through the branch table and show the branch record's
                        // MerchantName.
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var tempMerchant = MerchantBranchDBHelper.GetMerchantBranch(tempId);
                                    if (tempMerchant != null)
                                    {
                                        item.FieldNewValue = tempMerchant.MerchantName;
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
                                    var tempMerchant = MerchantBranchDBHelper.GetMerchantBranch(tempId);
                                    if (tempMerchant != null)
                                    {
                                        item.FieldOldValue = tempMerchant.MerchantName;
                                    }
                                }
                            }
                        }
                    }
                    //SettCurrency
                    else if (retrieveString == DataAuditFields.MerchantSettlementData_SettCurrency.ToString())
                    {
                        // Currency ids resolve through the cached currency list and show its
                        // Describtion text.
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var tempCur = CacheManager.Instance.CurrencyList.FirstOrDefault(s => s.Id == tempId);
                                    if (tempCur != null)
                                    {
                                        item.FieldNewValue = tempCur.Describtion;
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
                                    var tempCur = CacheManager.Instance.CurrencyList.FirstOrDefault(s => s.Id == tempId);
                                    if (tempCur != null)
                                    {
                                        item.FieldOldValue = tempCur.Describtion;
                                    }
                                }
                            }
                        }
                    }
                    //Status
                    else if (retrieveString == DataAuditFields.Status.ToString())
                    {
                        // Status values are shown as UserStatus names. Undefined numbers print as
                        // plain numbers.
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
                    //SettCountryId
                    else if (retrieveString == DataAuditFields.MerchantSettlementData_SettCountry.ToString())
                    {
                        // Settlement country ids use the same cached country lookup as the
                        // merchant country.
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var tempCountry = CacheManager.Instance.CountryList.FirstOrDefault(s => s.Id == tempId);
                                    if (tempCountry != null)
                                    {
                                        item.FieldNewValue = tempCountry.Name;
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
                                    var tempCountry = CacheManager.Instance.CountryList.FirstOrDefault(s => s.Id == tempId);
                                    if (tempCountry != null)
                                    {
                                        item.FieldOldValue = tempCountry.Name;
                                    }
                                }
                            }
                        }
                    }
                    //MerchantSettlementData_SettlementAccountType
                    else if (retrieveString == DataAuditFields.MerchantSettlementData_SettlementAccountType.ToString())
                    {
                        // Positive account type ids become MerchantAccountType names. Zero or
                        // negative ids are blanked, so an unset type reads as empty rather than 0.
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
                    else if (retrieveString == DataAuditFields.MerchantmVisaAccount_AccountId.ToString()
                           || retrieveString == DataAuditFields.MerchantmVisaAccount_MerchantAccountId.ToString()
                           || retrieveString == DataAuditFields.MerchantSettlementData_SettBankAccNumber.ToString()
                           || retrieveString == DataAuditFields.MerchantMiGSAccount_AMAMerchantId.ToString()
                           || retrieveString == DataAuditFields.MerchantMiGSAccount_AMAUser.ToString()
                           || retrieveString == DataAuditFields.MerchantMiGSAccount_AMAPassword.ToString()
                           || retrieveString == DataAuditFields.MerchantMiGSAccount_AMAAccessCode.ToString()
                           || retrieveString == DataAuditFields.MerchantMiGSAccount_AMASecretHashKey.ToString()
                           || retrieveString == DataAuditFields.MerchantMPGSAccount_UserName.ToString()
                           || retrieveString == DataAuditFields.MerchantMPGSAccount_Password.ToString()
                           || retrieveString == DataAuditFields.MerchantMPGSAccount_URL.ToString()
                           || retrieveString == DataAuditFields.MerchantMPGSAccount_MerchantName.ToString()
                           || retrieveString == DataAuditFields.Merchant_MerchantSecureKey.ToString()
                        )
                    {
                        // Five of these account fields are masked as eight asterisks: the MiGS
                        // password, access code and secret hash key, the MPGS password and the
                        // merchant secure key. The others are decrypted with RC4DataEncryption for
                        // display.
                        bool isSecretField = retrieveString == DataAuditFields.MerchantMiGSAccount_AMAPassword.ToString()
                           || retrieveString == DataAuditFields.MerchantMiGSAccount_AMAAccessCode.ToString()
                           || retrieveString == DataAuditFields.MerchantMiGSAccount_AMASecretHashKey.ToString()
                           || retrieveString == DataAuditFields.MerchantMPGSAccount_Password.ToString()
                           || retrieveString == DataAuditFields.Merchant_MerchantSecureKey.ToString();
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            item.FieldNewValue = isSecretField ? "********" : RC4DataEncryption.DecryptData(item.FieldNewValue);
                        }
                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            item.FieldOldValue = isSecretField ? "********" : RC4DataEncryption.DecryptData(item.FieldOldValue);
                        }
                    }
                    else if (retrieveString == DataAuditFields.Merchant_TermsAndConditions.ToString())
                    {
                        // The terms text is decrypted with RC5DataEncryption and then
                        // HTML-decoded, so entities such as &amp; display as plain characters.
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            item.FieldNewValue = WebUtility.HtmlDecode(RC5DataEncryption.DecryptData(item.FieldNewValue));
                        }
                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            item.FieldOldValue = WebUtility.HtmlDecode(RC5DataEncryption.DecryptData(item.FieldOldValue));
                        }
                    }
                    #endregion
                }
                else
                {
                    // Entries without a resource are labelled from their collection index. The
                    // member name is everything after the closing bracket and the dot that follows
                    // it.
                    if (item.FieldName.StartsWith("MerchantMDRExpTemplate["))
                    {

                        // Example: MerchantMDRExpTemplate[2].MDRFlat gives index text 2 and member
                        // MDRFlat. Index text that fails to parse becomes 0.
                        var indxbrStrt = item.FieldName.IndexOf("[") + 1;
                        var indxbrEnd = item.FieldName.IndexOf("]", indxbrStrt);
                        var indexNumberstr = item.FieldName.Substring(indxbrStrt, indxbrEnd - indxbrStrt);
                        var restOfName = item.FieldName.Substring(indxbrEnd + 2);

                        int indexNumber = 0;
                        int.TryParse(indexNumberstr, out indexNumber);
                        string channelName = string.Empty;
                        // An index past the end of a name list throws inside the try and leaves
                        // that name empty, so the label still forms with a blank part.
                        if (MDRExceptionalListChannelTemplateForAudit != null && MDRExceptionalListChannelTemplateForAudit.Any())
                        {
                            try
                            {
                                channelName = MDRExceptionalListChannelTemplateForAudit[indexNumber];
                            }
                            catch (Exception)
                            {
                                channelName = string.Empty;
                            }
                        }
                        string terminalTypeName = string.Empty;
                        if (MDRExceptionalListTerminalTypeTemplateForAudit != null && MDRExceptionalListTerminalTypeTemplateForAudit.Any())
                        {
                            try
                            {
                                terminalTypeName = MDRExceptionalListTerminalTypeTemplateForAudit[indexNumber];
                            }
                            catch (Exception)
                            {
                                terminalTypeName = string.Empty;
                            }
                        }
                        // Template labels keep the raw member name. With terminal type T and
                        // channel C this reads MDR Exp Template T  MDRFlat for C Channel.
                        item.FieldName = $"MDR Exp Template {terminalTypeName}  {restOfName} for {channelName} Channel";

                        // Rule order values are pipe-separated rule numbers, and both sides are
                        // rewritten into rule names.
                        if (restOfName == nameof(MerchantMDRTemplateExceptional.RuleOrder))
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

                        // Exceptional entries use the same bracket parsing as templates but read
                        // their own aligned name lists.
                        var indxbrStrt = item.FieldName.IndexOf("[") + 1;
                        var indxbrEnd = item.FieldName.IndexOf("]", indxbrStrt);
                        var indexNumberstr = item.FieldName.Substring(indxbrStrt, indxbrEnd - indxbrStrt);
                        var restOfName = item.FieldName.Substring(indxbrEnd + 2);

                        int indexNumber = 0;
                        int.TryParse(indexNumberstr, out indexNumber);
                        string channelName = string.Empty;
                        if (MDRExceptionalListChannelForAudit != null && MDRExceptionalListChannelForAudit.Any())
                        {
                            try
                            {
                                channelName = MDRExceptionalListChannelForAudit[indexNumber];
                            }
                            catch (Exception)
                            {
                                channelName = string.Empty;
                            }
                        }
                        string terminalTypeName = string.Empty;
                        if (MDRExceptionalListTerminalTypeForAudit != null && MDRExceptionalListTerminalTypeForAudit.Any())
                        {
                            try
                            {
                                terminalTypeName = MDRExceptionalListTerminalTypeForAudit[indexNumber];
                            }
                            catch (Exception)
                            {
                                terminalTypeName = string.Empty;
                            }
                        }
                        // The label shows the index plus one and renames MDRValue to Percent and
                        // MDRFlat to Flat. For index 0, member MDRValue, type T and channel C it
                        // reads Merchant MDR Exceptional T number 1 field Percent for C Channel.
                        item.FieldName = $"Merchant MDR Exceptional {terminalTypeName} number {(indexNumber + 1)} " +
                            $"field {(restOfName == nameof(MerchantMDRTemplateExceptional.MDRValue) ? "Percent"
                            : restOfName == nameof(MerchantMDRTemplateExceptional.MDRFlat) ? "Flat" : restOfName)} for {channelName} Channel";


                        if (restOfName == nameof(MerchantMDRTemplateExceptional.RuleOrder))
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
                        // MDR list entries have no name lists. Their position alone encodes the
                        // terminal type and the MDR type.
                        var indxbrStrt = item.FieldName.IndexOf("[") + 1;
                        var indxbrEnd = item.FieldName.IndexOf("]", indxbrStrt);
                        var indexNumberstr = item.FieldName.Substring(indxbrStrt, indxbrEnd - indxbrStrt);
                        var restOfName = item.FieldName.Substring(indxbrEnd + 2);
                        int indexNumber = 0;
                        int.TryParse(indexNumberstr, out indexNumber);

                        // There are sixteen slots in blocks of four: indexes 0 to 3 are ECommerce,
                        // 4 to 7 Smart, 8 to 11 QuickQR and 12 to 15 MasterPass. Indexes outside 0
                        // to 15 keep the enum's zero value.
                        TerminalTypes terminalType = 0;
                        if (indexNumber >= 0 && indexNumber <= 3) { terminalType = TerminalTypes.ECommerce; }
                        else if (indexNumber >= 4 && indexNumber <= 7) { terminalType = TerminalTypes.Smart; }
                        else if (indexNumber >= 8 && indexNumber <= 11) { terminalType = TerminalTypes.QuickQR; }
                        else if (indexNumber >= 12 && indexNumber <= 15) { terminalType = TerminalTypes.MasterPass; }
                        MDRTypes mdrType = 0;
                        // Within each block the position picks the MDR type, so index 6 is Smart
                        // with LocalWithoutOTC and index 13 is MasterPass with
                        // InternationalWithOTC. Indexes past 15 leave the MDR type at its zero
                        // value.
                        switch (indexNumber)
                        {
                            case 0:
                            case 4:
                            case 8:
                            case 12:
                                mdrType = MDRTypes.InternationalWithoutOTC;
                                break;
                            case 1:
                            case 5:
                            case 9:
                            case 13:
                                mdrType = MDRTypes.InternationalWithOTC;
                                break;
                            case 2:
                            case 6:
                            case 10:
                            case 14:
                                mdrType = MDRTypes.LocalWithoutOTC;
                                break;
                            case 3:
                            case 7:
                            case 11:
                            case 15:
                                mdrType = MDRTypes.LocalWithOTC;
                                break;
                            default:
                                break;
                        }

                        // The MDR type stands in the label's channel slot, and Percent and Flat
                        // replace MDRValue and MDRFlat as in the exceptional labels.
                        item.FieldName = $"Merchant MDR  {terminalType.ToString()} " +
                          $"field {(restOfName == nameof(MerchantMDRListData.MDRValue) ? "Percent"
                          : restOfName == nameof(MerchantMDRListData.MDRFlat) ? "Flat" : restOfName)} for {mdrType.ToString()} Channel";
                    }
                    else if (item.FieldName.StartsWith("MerchantDocuments["))
                    {
                        // Document entries are labelled with a one-based number, the aligned file
                        // name when the list has one at that index, and the raw member name.
                        var indxbrStrt = item.FieldName.IndexOf("[") + 1;
                        var indxbrEnd = item.FieldName.IndexOf("]", indxbrStrt);
                        var indexNumberstr = item.FieldName.Substring(indxbrStrt, indxbrEnd - indxbrStrt);
                        var restOfName = item.FieldName.Substring(indxbrEnd + 2);
                        int indexNumber = 0;
                        int.TryParse(indexNumberstr, out indexNumber);
                        string documentTypeName = string.Empty;
                        if (MerchantDocumentsListForAudit != null && MerchantDocumentsListForAudit.Any())
                        {
                            try
                            {
                                documentTypeName = $"File Name: [{MerchantDocumentsListForAudit[indexNumber]}]";
                            }
                            catch (Exception)
                            {
                                documentTypeName = string.Empty;
                            }
                        }
                        // For index 1 with file name F and member DocumentType this reads Merchant
                        // Documents number 2 File Name: [F] Field Name: DocumentType.
                        item.FieldName = $"Merchant Documents number {(indexNumber = indexNumber + 1)} {documentTypeName} Field Name: {restOfName}";
                    }
                }
            }
            return model;

        }




        /// <summary>
        /// Turns a pipe-separated list of rule numbers into MDRExpRules names, each prefixed with
        /// &gt;&gt;&gt;. For 1|3 the result is &gt;&gt;&gt; plus the name for 1, then &gt;&gt;&gt;
        /// plus the name for 3. Blank input gives an empty string. Any part that is not an integer,
        /// including the empty part left by a trailing pipe, makes int.Parse throw.
        /// </summary>
        public string GetRuleOrderName(string value)
        {
            var result = string.Empty;
            if (!string.IsNullOrWhiteSpace(value))
            {
                var splittedValue = value.Split('|').Select(int.Parse).ToList();
                if (splittedValue != null && splittedValue.Any())
                {
                    foreach (var item1 in splittedValue)
                    {
                        // An integer with no defined MDRExpRules member prints as the number
                        // itself.
                        result += $">>>{((MDRExpRules)item1).ToString()}";
                    }
                }
            }

            return result;

        }



    }
}
