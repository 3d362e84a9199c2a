/*
 * Serves as the shared base for request/response operations: derived classes override the empty
 * validation, execution and export hooks, and inherit common services. Each instance buffers
 * internal and external request/response text, stamping each with the time it was set;
 * SaveCommunicationLogsAndExceptionLogs encrypts and stores these, then logs collected exceptions
 * on a background task. For approval pipelines, GetChangingForAudit diffs CurrentDataForAudit
 * against the incoming request and filters out technical fields. LocalizationDataAudit then turns
 * raw property paths and ids into readable labels, using the *ForAudit lists that callers must
 * fill before the diff. Static helpers send mail over SMTP or through a bank notification host,
 * optionally queued with Hangfire, and send SMS through a provider rebuilt under a lock on every
 * call.
 */
using Common.Constants;
using Common.Constants.Resources;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.IntegrationMessages;
using Framework.Definitions;
using Framework.Manager;
using Hangfire;
using KellermanSoftware.CompareNetObjects;
using NuGet;
using PBL.Adapters;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using PBL.Security;
using PBL.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Resources;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using ContentDisposition = System.Net.Mime.ContentDisposition;

namespace Framework.Core
{

    /// <summary>
    /// Generic base for one operation: T is the request and R the response, both with parameterless
    /// constructors; GetChangingForAudit relies on new T() to get an empty baseline. Instance state
    /// (log buffers, audit lists, PipelineAction) belongs to one operation run, while the SMS
    /// provider fields further down are static and shared by every instance and thread.
    /// </summary>
    public abstract class PBLOperationBase<T, R> : Framework.Interfaces.IOperationsBase<T, R> where T : Framework.Definitions.RequestBase, new()
                                  where R : Framework.Definitions.ResponseBase, new()
    {
        /// <summary>
        /// Read by ValidateSystemMode: the settlement-maintenance error can only be thrown when
        /// this is true, so non-refund operations pass during settlement maintenance.
        /// </summary>
        protected virtual bool IsRefund { get; set; }

        protected virtual bool IgnoreCheckMaintenanceMode { get; set; }

        /// <summary>
        /// Empty by default; an operation that does not override it performs no maintenance check
        /// of its own, though ValidateSystemMode still checks maintenance when it is called.
        /// </summary>
        protected virtual void CheckMaintenanceMode() { }

        /// <summary>
        /// Authorization-type and HMAC checks are empty here, so an operation that does not
        /// override them performs neither check.
        /// </summary>
        protected virtual void CheckAuthorizationType(T requestParameter) { }
        protected virtual void CheckHMAC(T requestParameter) { }

        /// <summary>
        /// Execution hooks are empty in this class; an override supplies the work, filling
        /// responseParameter in place rather than returning a new response.
        /// </summary>
        protected virtual void ExecuteForPipeline(T requestParameter, R responseParameter) { }
        protected virtual void Execute(T requestParameter, R responseParameter) { }
        protected virtual void BeforeExecute(T requestParameter, R responseParameter) { }
        protected virtual void AfterExecute(T requestParameter, R responseParameter) { }

        /// <summary>
        /// Both validation hooks are empty by default; overrides signal invalid input by throwing,
        /// since they return nothing.
        /// </summary>
        protected virtual void ValidateRequestParam(T requestParameter) { }
        protected virtual void ValidateRequest(T requestParameter) { }
        
        /// <summary>
        /// Empty by default; pipeline operations override it to load whatever data the approval
        /// flow needs for the request.
        /// </summary>
        public virtual void FillPipelineData(T requestParameter) { }

        /// <summary>
        /// Returns null unless overridden, so callers must read null as "this operation produces no
        /// text export".
        /// </summary>
        public virtual StringBuilder GetExportFile(T requestParameter, R responseParameter)
        {
            return null;
        }

        /// <summary>
        /// Returns null unless overridden, meaning no PDF export is available for this operation.
        /// </summary>
        public virtual byte[] GetExportPDFFile(T requestParameter, R responseParameter)
        {
            return null;
        }

        /// <summary>
        /// The export hooks below are empty in this class and only do something in operations that
        /// support file export.
        /// </summary>
        public virtual void FillExportFile(T requestParameter) { }

        public virtual void UpdateResponeForExportFile(T requestParameter, R responseParameter) { }

        public virtual void CallGetAndSaveExportFile(T requestParameter, R responseParameter) { }

        /// <summary>
        /// Client address of the current HTTP request; null when there is no HttpContext (for
        /// example in a background job) and empty string when reading the request throws. It is
        /// passed to exception logging together with the communication log id.
        /// </summary>
        public string clientIpAddress
        {
            get
            {
                try
                {
                    return HttpContext.Current?.Request?.UserHostAddress;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Creates the communication-log record that SaveCommunicationLogsAndExceptionLogs
        /// consumes; only RequestDateTime is set here, in the server's local time and
        /// current-culture default format. Overrides add batch, terminal, merchant and transaction
        /// ids.
        /// </summary>
        public virtual Common.DbPropertyLayer.CommunicationLog FillCommunicationLogObj(T request)
        {
            Common.DbPropertyLayer.CommunicationLog obj = new Common.DbPropertyLayer.CommunicationLog();
            obj.RequestDateTime = DateTime.Now.ToString();
            return obj;
        }

        #region Approval Peopline

        /// <summary>
        /// Baseline state for the audit diff: GetChangingForAudit treats it as the old values. When
        /// left null a fresh T is used, so every field of the request that differs from its default
        /// is reported as a change.
        /// </summary>
        public T CurrentDataForAudit { get; set; }

        /// <summary>
        /// Zero-based indexes of merchant documents whose IsDeleted field changed;
        /// GetChangingForAudit resets it, LocalizationDataAudit fills it, and GetChangingForAudit
        /// then turns each index into a deleted-file row.
        /// </summary>
        public List<int> MerchantDocumentsDeletedForAudit
        {
            get; set;
        }

        /// <summary>
        /// Drives audit filtering: Create, Update and Approve drop rows whose new value is blank,
        /// and Reject makes LocalizationDataAudit return an empty list.
        /// </summary>
        public PipelineActions PipelineAction
        {
            get; set;
        }

        /// <summary>
        /// Channel labels matched by position to the exceptional MDR rows: element i labels the row
        /// whose path is MerchantMDRExceptional[i]. A missing index yields an empty label instead
        /// of an error.
        /// </summary>
        public List<string> MDRExceptionalListChannelForAudit
        {
            get; set;
        }

        /// <summary>
        /// Terminal-type labels aligned by position with the exceptional MDR rows, read the same
        /// way as the channel list above.
        /// </summary>
        public List<string> MDRExceptionalListTerminalTypeForAudit
        {
            get; set;
        }

        /// <summary>
        /// Channel labels aligned by position with the MerchantMDRExpTemplate[i] rows; out-of-range
        /// indexes give an empty label.
        /// </summary>
        public List<string> MDRExceptionalListChannelTemplateForAudit
        {
            get; set;
        }

        /// <summary>
        /// Terminal-type labels aligned by position with the MerchantMDRExpTemplate[i] rows.
        /// </summary>
        public List<string> MDRExceptionalListTerminalTypeTemplateForAudit
        {
            get; set;
        }

        /// <summary>
        /// Document file names aligned by position with MerchantDocuments[i], used to put the file
        /// name into the audit field label.
        /// </summary>
        public List<string> MerchantDocumentsListForAudit
        {
            get; set;
        }

        public List<string> PipelineOperationsForAudit
        {
            get; set;
        }

        /// <summary>
        /// Previous access-list values; GetChangingForAudit compares them with
        /// ApprovalModuleAccessListForAudit and writes them comma-joined as the old value.
        /// </summary>
        public List<string> ApprovalModuleAccessListCurrentForAudit
        {
            get;set;
        }

        /// <summary>
        /// New access-list values; together with the current list they decide whether an
        /// ApprovalModuleAccessList audit row is added.
        /// </summary>
        public List<string> ApprovalModuleAccessListForAudit
        {
            get; set;
        }

        #endregion

        /// <summary>
        /// Returns null unless overridden, because R is constrained to a response class and default
        /// of a reference type is null.
        /// </summary>
        public virtual R ExecuteOperation(T requestParameter)
        {
            return default(R);
        }

        #region InternalLog
        /// <summary>
        /// Serialized incoming request to log. Setting it also stamps InternalRequestLogDateTime
        /// with 12-hour time, milliseconds and AM/PM designator; the date separator and designator
        /// come from the current culture. A later assignment overwrites both value and stamp.
        /// </summary>
        protected virtual string InternalRequest
        {
            get
            {
                return _InternalRequest;
            }
            set
            {
                InternalRequestLogDateTime = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt");
                _InternalRequest = value;
            }
        }

        /// <summary>
        /// Backing field for InternalRequest; write through the property so the timestamp stays in
        /// step.
        /// </summary>
        private string _InternalRequest;

        /// <summary>
        /// Serialized response returned to the caller; setting it stamps
        /// InternalResponseLogDateTime in the same format as InternalRequest.
        /// </summary>
        protected virtual string InternalResponse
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

        private string _InternalResponse;

        /// <summary>
        /// Message sent to the external host; its setter stamps ExternalRequestLogDateTime, which
        /// is only logged when this value is non-blank.
        /// </summary>
        protected virtual string ExternalRequest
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

        private string _ExternalRequest;

        /// <summary>
        /// Reply received from the external host; its setter stamps ExternalResponseLogDateTime.
        /// </summary>
        protected virtual string ExternalResponse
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

        private string _ExternalResponse;

        /// <summary>
        /// These four stamps are written only by the setters above;
        /// SaveCommunicationLogsAndExceptionLogs passes each one only when its payload is
        /// non-blank, otherwise it passes null.
        /// </summary>
        protected virtual string InternalRequestLogDateTime { get; set; }
        protected virtual string InternalResponseLogDateTime { get; set; }
        protected virtual string ExternalRequestLogDateTime { get; set; }
        protected virtual string ExternalResponseLogDateTime { get; set; }


        /// <summary>
        /// A second external exchange, logged as its own communication row by LogException. Unlike
        /// the four properties above, its timestamp uses DateTime.Now.ToString(), the culture's
        /// default format without milliseconds.
        /// </summary>
        protected virtual string AdditionalExternalRequest
        {
            get
            {
                return _AdditionalExternalRequest;
            }
            set
            {
                AdditionalExternalRequestLogDateTime = DateTime.Now.ToString();
                _AdditionalExternalRequest = value;
            }
        }

        private string _AdditionalExternalRequest;

        /// <summary>
        /// Reply to the additional external request; its stamp also uses the default DateTime
        /// format.
        /// </summary>
        protected virtual string AdditionalExternalResponse
        {
            get
            {
                return _AdditionalExternalResponse;
            }
            set
            {
                AdditionalExternalResponseLogDateTime = DateTime.Now.ToString();
                _AdditionalExternalResponse = value;
            }
        }

        private string _AdditionalExternalResponse;

        protected virtual string AdditionalExternalRequestLogDateTime { get; set; }
        protected virtual string AdditionalExternalResponseLogDateTime { get; set; }
        /// <summary>
        /// Type and format ids written into both communication-log rows; they stay 0 unless a
        /// derived operation sets them.
        /// </summary>
        protected virtual int MessageTypeId { get; set; }
        protected virtual int MessageFormatId { get; set; }
        /// <summary>
        /// Starts as an empty list; exceptions added during the run are logged after the
        /// communication log is saved, so each entry can carry that log's id.
        /// </summary>
        protected virtual List<ExceptionDetails> ListExceptionDetails { get; set; } = new List<ExceptionDetails>();

        #endregion

        /// <summary>
        /// Picks a bank-specific current time. With no bankId the merchant is loaded (id 0 when
        /// merchantId is null) to get its bank. If the bank's offset setting parses as an int, for
        /// example "2", the result is UTC now plus 2 hours; a missing or non-numeric setting falls
        /// back to the server's local time.
        /// </summary>
        public DateTime GetDateTimeZone(decimal? merchantId = null , long? bankId = null)
        {
            if (bankId == null)
            {
                var merchant = MerchantDBHelper.GetMerchantByMerchantId(merchantId ?? 0);
                bankId = (merchant == null ? (long?)null : merchant.BankId);
            }
            var addedHours = 0;
            
            if (int.TryParse(Framework.Manager.SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.DefaultAddedHourToTimezoneUTC ,bankId), out addedHours))
            {
                return DateTime.UtcNow.AddHours(addedHours);

            }
            return DateTime.Now;
        }

        /// <summary>
        /// Reads the channel id from configuration on every access: blank or whitespace gives -1,
        /// and a non-numeric value makes Convert.ToInt32 throw a FormatException.
        /// </summary>
        public int CubePwmsChannelId
        {
            get
            {
                var result = Framework.Manager.SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.CubePwmsChannelId);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    return Convert.ToInt32(result);
                }
                return -1;
            }
        }

        /// <summary>
        /// Read from configuration on each access; nothing is cached in this class.
        /// </summary>
        public string CubePwmsSecretKey
        {
            get
            {
                return Framework.Manager.SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.CubePwmsSecretKey);
            }
        }

        /// <summary>
        /// Serializes the whole request with Newtonsoft.Json into InternalRequest, which also
        /// stamps its time. SaveCommunicationLogsAndExceptionLogs writes nothing while
        /// InternalRequest is blank, so call this first.
        /// </summary>
        public virtual void FillInternalRequest(T request)
        {
            InternalRequest = Newtonsoft.Json.JsonConvert.SerializeObject(request);
        }

        /// <summary>
        /// Decides whether a host may serve this merchant under the bank configuration. It returns
        /// false for a host id of zero or less or an unknown host; otherwise the host's message
        /// format must match one of the merchant's channels and the bank's e-commerce (web) or POS
        /// flags. The final boolean parameter then narrows the result further.
        /// </summary>
        protected bool ValidateHostWithBankConfg(int hostId, bool isWebRequest, BankConfiguration bankConfiguration, Merchant currMerchant, bool isAllowSamsungPay = false)
        {
            bool IsMatchBankConfg = false;
            if (hostId > 0)
            {
                var currHost = MWServer.Instance.HostsFactory.GetHost(hostId);
                if (currHost != null)
                {
                    // The merchant's channel flags and account ids come from the
                    // FetchMerchantChannel operation and are what each format branch below tests.
                    var _fetchMerchantChannel = new FetchMerchantChannel();
                    var fetchMerchantChannelRes = _fetchMerchantChannel.ExecuteOperation(new Common.Message.Framework.core.FetchMerchantChannelReq()
                    {
                        Merchant = currMerchant
                    });
                    // Domestic-route gate: when both the bank and the merchant use the domestic
                    // route, only one message format passes. In the Test environment with the
                    // IsLibya resource equal to "true" (compared lower-cased) it is one format,
                    // elsewhere another; any other host format returns false at once.
                    if (bankConfiguration.DomesticRoute && fetchMerchantChannelRes.IsDomesticRoute)
                    {
                        if(PBL_App_GlobalResources.EnvironmentName == EnvironmentName.Test.ToString() && PBL_App_GlobalResources.IsLibya.ToLower() == "true")
                        {
                            if (currHost.MessageFormat != MessageFormat.NPG)
                            {
                                return IsMatchBankConfg;
                            }
                        }
                        else
                        {
                            if (currHost.MessageFormat != MessageFormat.ISO8583_93_Meeza)
                            {
                                return IsMatchBankConfg;
                            }
                        }
                    }


                    // Only the first branch whose format and merchant channel both match is used.
                    // Inside it, a web request needs IsEcommerce plus that channel's e-commerce
                    // flag, and a POS request needs IsPos plus the matching POS flag. A format
                    // that matches no branch leaves the result false.
                    if (currHost.MessageFormat == MessageFormat.ISO8583_93_Meeza && fetchMerchantChannelRes.IsMeeza)
                    {
                        if (isWebRequest && bankConfiguration.IsEcommerce && bankConfiguration.IsEcommerce_NPS)
                        {
                            IsMatchBankConfg = true;
                        }
                        else if (!isWebRequest && bankConfiguration.IsPos && bankConfiguration.IsPos_NPS)
                        {
                            IsMatchBankConfg = true;
                        }
                    }
                    else if (currHost.MessageFormat == MessageFormat.NPG && fetchMerchantChannelRes.IsNPG)
                    {
                        if (isWebRequest && bankConfiguration.IsEcommerce && bankConfiguration.IsEcommerce_NPG)
                        {
                            IsMatchBankConfg = true;
                        }
                    }
                    else if (currHost.MessageFormat == MessageFormat.MiGSISO8583 && fetchMerchantChannelRes.MiGSAccountId != null && fetchMerchantChannelRes.MiGSAccountId.Any())
                    {
                        if (isWebRequest && bankConfiguration.IsEcommerce && bankConfiguration.IsEcommerce_ICS && bankConfiguration.Ecommerce_ICS_IsMiGS)
                        {
                            IsMatchBankConfg = true;
                        }
                        else if (!isWebRequest && bankConfiguration.IsPos && bankConfiguration.IsPos_ICS && bankConfiguration.Pos_ICS_IsMiGS)
                        {
                            IsMatchBankConfg = true;
                        }
                    }
                    else if(currHost.MessageFormat == MessageFormat.MPGSISO8583 && fetchMerchantChannelRes.MPGSAccountId != null && fetchMerchantChannelRes.MPGSAccountId.Any())
                    {
                        if (isWebRequest && bankConfiguration.IsEcommerce && bankConfiguration.IsEcommerce_ICS && bankConfiguration.Ecommerce_ICS_IsMiGS)
                        {
                            IsMatchBankConfg = true;
                        }
                        else if (!isWebRequest && bankConfiguration.IsPos && bankConfiguration.IsPos_ICS && bankConfiguration.Pos_ICS_IsMiGS)
                        {
                            IsMatchBankConfg = true;
                        }
                    }
                    else if (currHost.MessageFormat == MessageFormat.Cybersource && fetchMerchantChannelRes.CyberSourceAccountId.Any())
                    {
                        if (isWebRequest && bankConfiguration.IsEcommerce && bankConfiguration.IsEcommerce_ICS && bankConfiguration.Ecommerce_ICS_IsMiGS)
                        {
                            IsMatchBankConfg = true;
                        }
                        else if (!isWebRequest && bankConfiguration.IsPos && bankConfiguration.IsPos_ICS && bankConfiguration.Pos_ICS_IsMiGS)
                        {
                            IsMatchBankConfg = true;
                        }
                    }
                    else if(currHost.MessageFormat == MessageFormat.Aman && fetchMerchantChannelRes.EPGAccountId != null)
                    {
                        if (isWebRequest && bankConfiguration.IsEcommerce && bankConfiguration.IsEcommerce_ICS && bankConfiguration.Ecommerce_ICS_IsMiGS)
                        {
                            IsMatchBankConfg = true;
                        }
                        else if (!isWebRequest && bankConfiguration.IsPos && bankConfiguration.IsPos_ICS && bankConfiguration.Pos_ICS_IsMiGS)
                        {
                            IsMatchBankConfg = true;
                        }
                    }
                    else if (currHost.MessageFormat == MessageFormat.ISO8583_93_Generic)
                    {
                        IsMatchBankConfg = true;
                    }

                    else if(currHost.MessageFormat == MessageFormat.BillPayment)
                    {
                        IsMatchBankConfg = true;
                    }

                    else if (currHost.MessageFormat == MessageFormat.System)
                    {
                        if (isWebRequest && bankConfiguration.IsEcommerce && bankConfiguration.IsEcommerce_ICS && bankConfiguration.Ecommerce_ICS_IsMiGS)
                        {
                            IsMatchBankConfg = true;
                        }
                    }
                    else if (currHost.MessageFormat == MessageFormat.ISO8583_87_Accenture || currHost.MessageFormat == MessageFormat.ISO8583_87 || currHost.MessageFormat == MessageFormat.ISO8583_93_ARGUS || currHost.MessageFormat == MessageFormat.MobileIntegration || currHost.MessageFormat == MessageFormat.NPGPAX)
                    {
                        if (isWebRequest && bankConfiguration.IsEcommerce && bankConfiguration.IsEcommerce_ICS)
                        {
                            IsMatchBankConfg = true;
                        }
                        else if (!isWebRequest && bankConfiguration.IsPos && bankConfiguration.IsPos_ICS)
                        {
                            IsMatchBankConfg = true;
                        }
                    }
                    else if((int)currHost.MessageFormat == 1017 && fetchMerchantChannelRes.IsUPG)
                    {
                        IsMatchBankConfg = true;
                    }



                    // When the final parameter is true, a POS request always ends false. A web
                    // request stays true only for the one host format whose two wallet API fields
                    // are both non-blank. Example: web request on a generic-format host gives true
                    // from the branch above, then false here.
                    if (IsMatchBankConfg && isAllowSamsungPay)
                    {
                        if (isWebRequest)
                        {
                            IsMatchBankConfg = currHost.MessageFormat == MessageFormat.Cybersource &&
                                               !string.IsNullOrWhiteSpace(currHost.SamsungPayAPI) &&
                                               !string.IsNullOrWhiteSpace(currHost.SamsungPaySDKJS);
                        }
                        else
                        {
                            IsMatchBankConfg = false;
                        }
                    }
                }
            }

            return IsMatchBankConfg;
        }

        /// <summary>
        /// Every language other than Arabic, including the enum default, gets the English culture.
        /// </summary>
        protected CultureInfo GetCulture(CUBELang lang)
        {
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
        /// With no language passed, the enum's default value is used, which GetCulture maps to
        /// English unless that default is Arabic.
        /// </summary>
        protected string GetErrorMessage(ErrorMessagesEnum messageKey, CUBELang lang = default)
        {
            return GetErrorMessage(messageKey.ToString(), lang);
        }

        /// <summary>
        /// Looks the key up in the error-message resources for the chosen culture; a missing or
        /// blank entry returns the key itself, so the caller always gets some text for a non-empty
        /// key.
        /// </summary>
        protected string GetErrorMessage(string messageKey, CUBELang lang)
        {
            CultureInfo ci = GetCulture(lang);
            var res = ErrorMessages.ResourceManager.GetObject(messageKey.ToString(), ci);
            if (res != null && !string.IsNullOrWhiteSpace(res.ToString()))
            {
                return res.ToString();
            }
            else
            {
                return messageKey.ToString();
            }
        }

        protected virtual bool CheckSystemMode { get; set; }

        /// <summary>
        /// Throws PBLBusinessException when the system is in maintenance. The global check comes
        /// first and does not depend on the merchant; a missing or unparsable setting counts as not
        /// in maintenance.
        /// </summary>
        public virtual void ValidateSystemMode(CUBELang lang, Merchant merchant)
        {
            //check for maintenance
            var maintenanceMode = SysConfigurationManager.GetMaintenanceMode();
            if (maintenanceMode != null && bool.TryParse(maintenanceMode.ParamValue, out bool isMaintenance) && isMaintenance)
            {
                throw new PBLBusinessException(GetErrorMessage(ErrorMessagesEnum.MaintenanceInProgress, lang));
            }

            // A null merchant skips the settlement check; otherwise the setting is read for its
            // bank, or bank 0 when BankId is null. The settlement error needs all of these: the
            // setting parses to true, IsRefund is true, and the merchant is an SVA account or the
            // bank has CheckBalanceForBACC enabled. Example: setting "true", refund, non-SVA
            // merchant, flag off means no throw.
            var settlementMode = merchant == null ? null : SysConfigurationManager.GetSettlementMode(merchant.BankId.GetValueOrDefault());
            //check for settlement maintenance
            if (settlementMode != null && bool.TryParse(settlementMode.ParamValue, out bool isSettlementMaintenance) && isSettlementMaintenance && IsRefund && (merchant != null && (merchant.IsSVAAccount || (!merchant.IsSVAAccount && SysConfigurationManager.GetConfParamBool(ConfParameterConstants.CheckBalanceForBACC, merchant.BankId)))))
            {
                throw new PBLBusinessException(GetErrorMessage(ErrorMessagesEnum.SettlementMaintenanceInProgress, lang));
            }
        }

        protected string GetNotificationMessage(NotificationMessagesEnum messageKey, CUBELang lang)
        {
            return GetNotificationMessage(messageKey.ToString(), lang);
        }

        /// <summary>
        /// Unlike GetErrorMessage, a missing or blank notification text returns an empty string, so
        /// callers must handle empty output.
        /// </summary>
        protected string GetNotificationMessage(string messageKey, CUBELang lang)
        {
            CultureInfo ci = GetCulture(lang);
            var res = NotificationMessages.ResourceManager.GetObject(messageKey.ToString(), ci);
            if (res != null && !string.IsNullOrWhiteSpace(res.ToString()))
            {
                return res.ToString();
            }
            else
            {
                return string.Empty;
            }
        }

        #region Approval Pipeline

        /// <summary>
        /// Builds the audit rows for a pipeline request. It diffs the baseline against the request,
        /// drops technical fields by path, removes blank changes by action, drops coordinate
        /// rounding noise and adds an access-list row. It then localizes names and values and
        /// appends deleted-document rows. With notAllowLocalization true, raw property paths are
        /// returned and no deleted-document rows are added.
        /// </summary>
        public List<Common.Message.ApprovalPipelineMessages.DataAudit> GetChangingForAudit(T requestPipline, bool notAllowLocalization = false, long? bankId = null)
        {
            // A missing baseline becomes an empty T, so for a newly created item every populated
            // field appears with an empty old value.
            T currentData = CurrentDataForAudit;
            if(currentData == null)
            {
                currentData = new T();
            }


            // MaxDifferences is raised to Int32.MaxValue so the comparison reports every differing
            // property instead of stopping after the library's default limit.
            CompareLogic compareLogic = new CompareLogic()
            {
                Config = new ComparisonConfig()
                {
                    MaxDifferences = Int32.MaxValue
                }
            };

            // Reset before localization fills it, so indexes from a previous call on the same
            // instance are not reused.
            MerchantDocumentsDeletedForAudit = new List<int>();
            // Object1 is the baseline and Object2 the request, which is why FieldOldValue is taken
            // from Object1Value and FieldNewValue from Object2Value below.
            ComparisonResult result = compareLogic.Compare(currentData, requestPipline);
            List<Common.Message.ApprovalPipelineMessages.DataAudit> dataAudit = new List<Common.Message.ApprovalPipelineMessages.DataAudit>();

            // The Dev list also drops IsForExport, Merchant.IsInvoiceCloud and several indexed
            // account sub-fields, but keeps ApprovalModuleAccessList differences. The other list
            // drops ApprovalModuleAccessList, which is reported separately further down.
            if (PBL_App_GlobalResources.EnvironmentName == EnvironmentName.Dev.ToString())
            {
                // Prefix filters drop a row only when its path starts with the list prefix and
                // also contains the suffix: "MerchantMDRListData[3].Id" is dropped while
                // "MerchantMDRListData[3].MDRValue" is kept. The library writes null values as the
                // text "(null)", which the Select maps to an empty string.
                dataAudit = result.Differences.Where(s => s.PropertyName != "IsForExport")
                                            .Where(s => s.PropertyName != "CurrentUserBankId")
                                            .Where(s => s.PropertyName != "SessionId")
                                            .Where(s => s.PropertyName != "RegisterUserByMobile")
                                            .Where(s => s.PropertyName != "PipelineParentId")
                                            .Where(s => s.PropertyName != "Password")
                                            .Where(s => s.PropertyName != "CurrentUserId")
                                            .Where(s => s.PropertyName != "AuditLogSessionId")
                                            .Where(s => s.PropertyName != "RequestIp")
                                            .Where(s => s.PropertyName != "UserId")
                                            .Where(s => s.PropertyName != "TokenizationAccount.Id")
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
                                            .Where(s => !s.PropertyName.StartsWith("MerchantMDRExceptional[") || !s.PropertyName.Contains("].MDRGuid"))
                                            .Where(s => !s.PropertyName.StartsWith("MerchantMDRExceptional[") || !s.PropertyName.Contains("].Id"))
                                            .Where(s => !s.PropertyName.StartsWith("MerchantMDRExceptional[") || !s.PropertyName.Contains("].CreateDate"))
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

                                            .Where(s => s.PropertyName != "MerchantmVisaAccount.BankId")
                                            .Where(s => s.PropertyName != "MerchantmVisaAccount.mVisaRange")
                                            .Where(s => s.PropertyName != "MerchantmVisaAccount.mVisaSequence")
                                            .Where(s => s.PropertyName != "MerchantmVisaAccount.MerchantRefId")
                                            .Where(s => s.PropertyName != "MerchantmVisaAccount.TerminalNodeId")
                                            .Where(s => s.PropertyName != "MerchantWalletAccount.Id")
                .Where(s => s.PropertyName != "Merchant.IsInvoiceCloud")
                .Where(s => s.PropertyName != "MerchantWalletAccount.IsParent")
                .Where(s => s.PropertyName != "Merchant.WalletAccountId")
                .Where(s => !s.PropertyName.StartsWith("MerchantMiGSAccount[") || !s.PropertyName.Contains("].BankHostId"))
                .Where(s => !s.PropertyName.StartsWith("MerchantMPGSAccount[") || !s.PropertyName.Contains("].BankHostId"))
                .Where(s => !s.PropertyName.StartsWith("MerchantMPGSAccount[") || !s.PropertyName.Contains("].HostRefId"))
                .Where(s => !s.PropertyName.StartsWith("MerchantMPGSAccount[") || !s.PropertyName.Contains("].BankId"))
                .Where(s => !s.PropertyName.StartsWith("MerchantMPGSAccount[") || !s.PropertyName.Contains("].HostName"))
                .Where(s => !s.PropertyName.StartsWith("MerchantMPGSAccount[") || !s.PropertyName.Contains("].MerchantRefId"))

                                            .Select(s => new Common.Message.ApprovalPipelineMessages.DataAudit
                                            {
                                                FieldName = s.PropertyName,
                                                FieldOldValue = (s.Object1Value != "(null)" ? s.Object1Value : string.Empty),
                                                FieldNewValue = (s.Object2Value != "(null)" ? s.Object2Value : string.Empty)
                                            })
                                            .ToList();
            }
            else
            {
                // Non-Dev filter list. It drops ApprovalModuleAccessList so that only the
                // membership-based row added below reports that list.
                dataAudit = result.Differences.Where(s => s.PropertyName != "ApprovalModuleAccessList")
                                            .Where(s => s.PropertyName != "CurrentUserBankId")
                                            .Where(s => s.PropertyName != "SessionId")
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
                                            .Where(s => !s.PropertyName.StartsWith("MerchantMDRExceptional[") || !s.PropertyName.Contains("].MDRGuid"))
                                            .Where(s => !s.PropertyName.StartsWith("MerchantMDRExceptional[") || !s.PropertyName.Contains("].IsSeasonalRule"))
                                            .Where(s => !s.PropertyName.StartsWith("MerchantMDRExceptional[") || !s.PropertyName.Contains("].IsAmountRule"))
                                            .Where(s => !s.PropertyName.StartsWith("MerchantMDRExceptional[") || !s.PropertyName.Contains("].IsMIDRule"))
                                            .Where(s => !s.PropertyName.StartsWith("MerchantMDRExceptional[") || !s.PropertyName.Contains("].IsMCCRule"))
                                            .Where(s => !s.PropertyName.StartsWith("MerchantMDRExceptional[") || !s.PropertyName.Contains("].RuleOrder"))
                                            .Where(s => !s.PropertyName.StartsWith("MerchantMDRExceptional[") || !s.PropertyName.Contains("].Id"))
                                            .Where(s => !s.PropertyName.StartsWith("MerchantMDRExceptional[") || !s.PropertyName.Contains("].CreateDate"))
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

                                            .Where(s => s.PropertyName != "MerchantmVisaAccount.BankId")
                                            .Where(s => s.PropertyName != "MerchantmVisaAccount.mVisaRange")
                                            .Where(s => s.PropertyName != "MerchantmVisaAccount.mVisaSequence")
                                            .Where(s => s.PropertyName != "MerchantmVisaAccount.MerchantRefId")
                                            .Where(s => s.PropertyName != "MerchantmVisaAccount.TerminalNodeId")
                                            .Where(s => s.PropertyName != "MerchantWalletAccount.Id")
                                            .Where(s => s.PropertyName != "MerchantWalletAccount.IsParent")


                .Where(s => s.PropertyName != "Merchant.WalletAccountId")
                .Where(s => s.PropertyName != "TokenizationAccount.Id")



                                            .Select(s => new Common.Message.ApprovalPipelineMessages.DataAudit
                                            {
                                                FieldName = s.PropertyName,
                                                FieldOldValue = (s.Object1Value != "(null)" ? s.Object1Value : string.Empty),
                                                FieldNewValue = (s.Object2Value != "(null)" ? s.Object2Value : string.Empty)
                                            })
                                            .ToList();
            }

            //Ignore If change from null or empty value to null
            if (dataAudit != null && dataAudit.Any())
            {
                // For Create, Update and Approve, a row survives only with a non-blank new value,
                // so clearing a field is not audited in those actions. Other actions keep a row
                // when either side is non-blank. Example: old "abc", new "" is dropped on Update
                // and kept on other actions.
                if (PipelineAction == PipelineActions.Create || PipelineAction == PipelineActions.Update || PipelineAction == PipelineActions.Approve)
                {
                    dataAudit = dataAudit.Where(s => !string.IsNullOrWhiteSpace(s.FieldNewValue)).ToList();
                }
                else
                {
                    dataAudit = dataAudit.Where(s => !string.IsNullOrWhiteSpace(s.FieldNewValue) || !string.IsNullOrWhiteSpace(s.FieldOldValue)).ToList();
                }

                // A latitude row is removed when both sides are set, the new value has at least 16
                // characters and the old text contains it. Example: old "30.04441960000001" and
                // new "30.0444196000000" (16 characters) count as no change.
                var latData = dataAudit.FirstOrDefault(s => s.FieldName == "Merchant.Lat");

                if (latData != null)
                {
                    if(!string.IsNullOrWhiteSpace(latData.FieldOldValue) && !string.IsNullOrWhiteSpace(latData.FieldNewValue))
                    {
                        if(latData.FieldNewValue.Length >= 16 && latData.FieldOldValue.Contains(latData.FieldNewValue))
                        {
                            dataAudit.Remove(latData);
                        }
                    }
                }

                // Same containment rule as for latitude, applied to the Merchant.Lang row.
                var langData = dataAudit.FirstOrDefault(s => s.FieldName == "Merchant.Lang");

                if (langData != null)
                {
                    if (!string.IsNullOrWhiteSpace(langData.FieldOldValue) && !string.IsNullOrWhiteSpace(langData.FieldNewValue))
                    {
                        if (langData.FieldNewValue.Length >= 16 && langData.FieldOldValue.Contains(langData.FieldNewValue))
                        {
                            dataAudit.Remove(langData);
                        }
                    }
                }

                //Add Change For ApprovalModuleAccessList According to Changes on List not Count
                if(ApprovalModuleAccessListForAudit != null || ApprovalModuleAccessListCurrentForAudit != null)
                {
                    // Starts as "changed", so differing counts or a null list always give a row.
                    // With equal counts, each new item must appear in the current list, and the
                    // loop stops at the first one that does not. Order is ignored: new [A,B]
                    // against current [B,A] gives no row. This block runs only when another
                    // difference survived the filters.
                    bool changeExist = true;
                    //same Count
                    if(ApprovalModuleAccessListForAudit != null && ApprovalModuleAccessListCurrentForAudit != null && ApprovalModuleAccessListForAudit.Count == ApprovalModuleAccessListCurrentForAudit.Count)
                    {
                        foreach(var item in ApprovalModuleAccessListForAudit)
                        {
                            changeExist = !ApprovalModuleAccessListCurrentForAudit.Any(s => s == item);
                            if (changeExist)
                            {
                                break;
                            }
                        }
                    }

                    //There is change
                    if (changeExist)
                    {
                        // Values are comma-joined, for example "A,B"; a null or empty list becomes
                        // an empty string.
                        string oldValue = string.Empty;
                        string newValue = string.Empty;
                        if (ApprovalModuleAccessListForAudit != null && ApprovalModuleAccessListForAudit.Any())
                        {
                            newValue = string.Join(",", ApprovalModuleAccessListForAudit.ToArray());
                        }

                        if (ApprovalModuleAccessListCurrentForAudit != null && ApprovalModuleAccessListCurrentForAudit.Any())
                        {
                            oldValue = string.Join(",", ApprovalModuleAccessListCurrentForAudit.ToArray());
                        }

                        dataAudit.Add(new Common.Message.ApprovalPipelineMessages.DataAudit
                        {
                            FieldNewValue = newValue,
                            FieldOldValue = oldValue,
                            FieldName = DataAuditFields.ApprovalModuleAccessList,
                        });
                    }
                }
            }

            // Returns the raw rows before localization, so MerchantDocumentsDeletedForAudit stays
            // empty and no deleted-document rows are added.
            if (notAllowLocalization)
            {
                return dataAudit;
            }

            // Localization rewrites the same row objects in place; for a Reject action it returns
            // a new empty list instead.
            var localizedDataAudit = LocalizationDataAudit(dataAudit, bankId);
            if (MerchantDocumentsDeletedForAudit != null && MerchantDocumentsDeletedForAudit.Any())
            {
                if (localizedDataAudit == null)
                {
                    localizedDataAudit = new List<Common.Message.ApprovalPipelineMessages.DataAudit>();
                }

                // The deleted-document indexes come from MerchantDocuments[...] paths, and the
                // documents are read back from the request cast to SaveMerchantReq.
                var saveMerchantReq = requestPipline as Common.Message.MerchantMessages.SaveMerchantReq;
                // Distinct ensures one row per document. Each row has the old FilePath, an empty
                // new value and a one-based number: index 0 is shown as "number 1".
                foreach (var documentIndex in MerchantDocumentsDeletedForAudit.Distinct())
                {
                    var deletedDocument = saveMerchantReq.MerchantDocuments[documentIndex];
                    if (deletedDocument != null)
                    {
                        localizedDataAudit.Add(new Common.Message.ApprovalPipelineMessages.DataAudit
                        {
                            FieldNewValue = string.Empty,
                            FieldOldValue = deletedDocument.FilePath,
                            FieldName = string.Format("Merchant Documents number {0}  File Name: [{1}] FilePath", (documentIndex + 1).ToString(), deletedDocument.FileName)
                        });
                    }
                }
            }

            return localizedDataAudit;
        }

        /// <summary>
        /// Rewrites audit rows in place for display and returns the same list; null or empty input
        /// is returned unchanged. A row whose raw path has a DataAuditFields resource gets the
        /// localized name and a value conversion chosen by that name. Other rows are matched by
        /// indexed-list prefix and given a composed label.
        /// </summary>
        private List<Common.Message.ApprovalPipelineMessages.DataAudit> LocalizationDataAudit(List<Common.Message.ApprovalPipelineMessages.DataAudit> model, long? bankId)
        {
            if(model == null || !model.Any())
            {
                return model;
            }

            //in case of merchant rejection
           if(PipelineAction == PipelineActions.Reject)
            {
                return new List<Common.Message.ApprovalPipelineMessages.DataAudit>();
            }

            // Amounts use 2 decimals unless a bank is given; then the bank's default-currency
            // setting is parsed with Convert.ToInt32, which throws on non-numeric text, and its
            // fraction is used.
            int decimalFraction = 2;
            if (bankId != null)
            {
                decimalFraction = CurrencyManagement.GetDecimalFraction(Convert.ToInt32(Framework.Manager.SysConfigurationManager.GetDefaultCurrency(bankId.Value).ParamValue));
            }

            // GetString returns null when no resource matches the raw path. The branches below
            // compare the localized text with DataAuditFields values, so the resource text itself,
            // not the raw path, selects the conversion.
            ResourceManager rm = new ResourceManager(typeof(DataAuditFields));
            foreach (var item in model)
            {
                string localized = rm.GetString(item.FieldName);

                if (localized != null)
                {
                    item.FieldName = localized;

                    // Shared parse target for every id branch; a failed TryParse leaves the value
                    // text unchanged.
                    long tempId = 0;

                    // Positive bank ids on either side become bank names; unknown banks, zero and
                    // non-numeric text stay as they are.
                    if (localized == DataAuditFields.BankId.ToString() || localized == DataAuditFields.Terminal_BankId.ToString())
                    {
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    Bank bankData = BankDBHelper.GetBank(tempId);
                                    if (bankData != null)
                                    {
                                        item.FieldNewValue = bankData.Name;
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
                                    Bank bankData = BankDBHelper.GetBank(tempId);
                                    if (bankData != null)
                                    {
                                        item.FieldOldValue = bankData.Name;
                                    }
                                }
                            }
                        }
                    }
                    else if (localized == DataAuditFields.Merchant_MerchantId.ToString())
                    {
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            item.FieldNewValue = Math.Floor(decimal.Parse(item.FieldNewValue)).ToString();
                        }

                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            item.FieldOldValue = Math.Floor(decimal.Parse(item.FieldOldValue)).ToString();
                        }
                    }
                    else if (localized == DataAuditFields.UserRole.ToString())
                    {
                        var rolesData = LookupDBHelper.GetLookup(LookupEntities.UserRoles);
                        if (rolesData != null && rolesData.Any())
                        {
                            if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                            {
                                var roleData = rolesData.FirstOrDefault(s => s.Value == item.FieldNewValue);
                                if (roleData != null)
                                {
                                    item.FieldNewValue = roleData.DisplayName;
                                }
                            }

                            if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                            {
                                var roleData = rolesData.FirstOrDefault(s => s.Value == item.FieldOldValue);
                                if (roleData != null)
                                {
                                    item.FieldOldValue = roleData.DisplayName;
                                }
                            }
                        }
                    }
                    else if (localized == DataAuditFields.Merchant_CountryId.ToString())
                    {
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var countryData = Manager.CacheManager.Instance.CountryList.FirstOrDefault(s => s.Id == tempId);

                                    if (countryData != null)
                                    {
                                        item.FieldNewValue = countryData.Name;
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
                                    var countryData = Manager.CacheManager.Instance.CountryList.FirstOrDefault(s => s.Id == tempId);

                                    if (countryData != null)
                                    {
                                        item.FieldOldValue = countryData.Name;
                                    }
                                }
                            }
                        }
                    }
                    else if (localized == DataAuditFields.Merchant_StateId.ToString())
                    {
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var stateData = Manager.CacheManager.Instance.StateList.FirstOrDefault(s => s.Id == tempId);
                                    if (stateData != null)
                                    {
                                        item.FieldNewValue = stateData.Name;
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
                                    var stateData = Manager.CacheManager.Instance.StateList.FirstOrDefault(s => s.Id == tempId);

                                    if (stateData != null)
                                    {
                                        item.FieldOldValue = stateData.Name;
                                    }
                                }
                            }
                        }
                    }
                    else if (localized == DataAuditFields.AmountTxn.ToString() || localized == DataAuditFields.MerchantTransactionLimit_MaxTxnLimit || localized == DataAuditFields.MerchantTransactionLimit_MonthlyLimitAmount || localized == DataAuditFields.MerchantTransactionLimit_DailyLimitAmount|| localized == DataAuditFields.MerchantTransactionLimit_MinTxnAmount)
                    {
                        decimal tempAmount = 0;

                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (decimal.TryParse(item.FieldNewValue, out tempAmount))
                            {
                                if (tempAmount > 0)
                                {
                                    item.FieldNewValue = AmountConverter.FormatAmount(tempAmount, decimalFraction);
                                }
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            if (decimal.TryParse(item.FieldOldValue, out tempAmount))
                            {
                                if (tempAmount > 0)
                                {
                                    item.FieldOldValue = AmountConverter.FormatAmount(tempAmount, decimalFraction);
                                }
                            }
                        }
                    }
                    else if(localized == DataAuditFields.MaxBalanceLimit.ToString())
                    {
                        decimal tempAmount = 0;

                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (decimal.TryParse(item.FieldNewValue, out tempAmount))
                            {
                                if (tempAmount > 0)
                                {
                                    item.FieldNewValue = AmountConverter.FormatAmount(tempAmount, decimalFraction);
                                }
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            if (decimal.TryParse(item.FieldOldValue, out tempAmount))
                            {
                                if (tempAmount > 0)
                                {
                                    item.FieldOldValue = AmountConverter.FormatAmount(tempAmount, decimalFraction);
                                }
                            }
                        }
                    }
                    else if (localized == DataAuditFields.TerminalNodeId.ToString() || localized == DataAuditFields.Terminal_DigQRNodeId.ToString())
                    {
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    Terminal terminal = TerminalDBHelper.GetTerminal((int)tempId);
                                    if (terminal != null)
                                    {
                                        item.FieldNewValue = string.Format("{0}-{1}", terminal.TerminalId, terminal.Name);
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
                                    Terminal terminal = TerminalDBHelper.GetTerminal((int)tempId);
                                    if (terminal != null)
                                    {
                                        item.FieldOldValue = string.Format("{0}-{1}", terminal.TerminalId, terminal.Name);
                                    }
                                }
                            }
                        }
                    }
                    else if (localized == DataAuditFields.MerchantRefId.ToString() || localized == DataAuditFields.PrimaryMerchantRefId.ToString() || localized == DataAuditFields.Merchant_MerchantParentId.ToString() || localized == DataAuditFields.Merchant_AggregatorId.ToString())
                    {
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    Merchant merchant = MerchantDBHelper.GetMerchant(tempId, false);
                                    if (merchant != null)
                                    {
                                        item.FieldNewValue = string.Format("{0}-{1}", merchant.MerchantId, merchant.MerchantName);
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
                                    Merchant merchant = MerchantDBHelper.GetMerchant(tempId, false);
                                    if (merchant != null)
                                    {
                                        item.FieldOldValue = string.Format("{0}-{1}", merchant.MerchantId, merchant.MerchantName);
                                    }
                                }
                            }
                        }
                    }
                    else if (localized == DataAuditFields.Merchant_CategoryCodeId.ToString())
                    {
                        int tempIdToInt = 0;
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (int.TryParse(item.FieldNewValue, out tempIdToInt))
                            {
                                var merchantCategoryCode = MerchantCategoryCodeDBHelper.GetMerchantCategoryCode(tempIdToInt);
                                if (merchantCategoryCode != null)
                                {
                                    item.FieldNewValue = string.Format("{0}-{1}", merchantCategoryCode.Id, merchantCategoryCode.CatName);
                                }
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            if (int.TryParse(item.FieldOldValue, out tempIdToInt))
                            {
                                var merchantCategoryCode = MerchantCategoryCodeDBHelper.GetMerchantCategoryCode(tempIdToInt);
                                if (merchantCategoryCode != null)
                                {
                                    item.FieldOldValue = string.Format("{0}-{1}", merchantCategoryCode.Id, merchantCategoryCode.CatName);
                                }
                            }
                        }
                    }
                    else if (localized == DataAuditFields.NotificationMethod.ToString() || localized == DataAuditFields.MerchantNotificationMethod.ToString())
                    {
                        NotificationMethods notificationType;
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (Enum.TryParse<NotificationMethods>(item.FieldNewValue, out notificationType))
                            {
                                item.FieldNewValue = notificationType.ToString();
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            if (Enum.TryParse<NotificationMethods>(item.FieldOldValue, out notificationType))
                            {
                                item.FieldOldValue = notificationType.ToString();
                            }
                        }
                    }
                    else if (localized == DataAuditFields.Terminal_TerminalTypeId.ToString())
                    {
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
                    else if (localized == DataAuditFields.MerchantBranchId.ToString())
                    {
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var merchant = MerchantBranchDBHelper.GetMerchantBranch(tempId);
                                    if (merchant != null)
                                    {
                                        item.FieldNewValue = merchant.MerchantName;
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
                                    var merchant = MerchantBranchDBHelper.GetMerchantBranch(tempId);
                                    if (merchant != null)
                                    {
                                        item.FieldOldValue = merchant.MerchantName;
                                    }
                                }
                            }
                        }
                    }
                    else if (localized == DataAuditFields.MerchantSettlementData_SettCurrency.ToString() || localized == DataAuditFields.CurrencyCode.ToString())
                    {
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var currencyData = Manager.CacheManager.Instance.CurrencyList.FirstOrDefault(s => s.Id == tempId);
                                    if (currencyData != null)
                                    {
                                        item.FieldNewValue = currencyData.Describtion;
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
                                    var currencyData = Manager.CacheManager.Instance.CurrencyList.FirstOrDefault(s => s.Id == tempId);
                                    if (currencyData != null)
                                    {
                                        item.FieldOldValue = currencyData.Describtion;
                                    }
                                }
                            }
                        }
                    }
                    else if (localized == DataAuditFields.Status.ToString())
                    {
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
                    else if (localized == DataAuditFields.MerchantWalletAccount_IdentificationType.ToString())
                    {
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                item.FieldNewValue = ((TahweelConstants.IdentificationType)tempId).ToString();
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            if (long.TryParse(item.FieldOldValue, out tempId))
                            {
                                item.FieldOldValue = ((TahweelConstants.IdentificationType)tempId).ToString();
                            }
                        }
                    }
                    else if (localized == DataAuditFields.MerchantWalletAccount_GovernorateId.ToString())
                    {
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var governorateData = Manager.CacheManager.Instance.GovernorateList.FirstOrDefault(s => s.Id == tempId);
                                    if (governorateData != null)
                                    {
                                        item.FieldNewValue = governorateData.Name;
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
                                    var governorateData = Manager.CacheManager.Instance.GovernorateList.FirstOrDefault(s => s.Id == tempId);
                                    if (governorateData != null)
                                    {
                                        item.FieldOldValue = governorateData.Name;
                                    }
                                }
                            }
                        }
                    }
                    else if (localized == DataAuditFields.MerchantWalletAccount_IssuancePlaceOfficeId.ToString())
                    {
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var issuancePlaceOfficeData = Manager.CacheManager.Instance.IssuancePlaceOfficeList.FirstOrDefault(s => s.Id == tempId);
                                    if (issuancePlaceOfficeData != null)
                                    {
                                        item.FieldNewValue = issuancePlaceOfficeData.Name;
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
                                    var issuancePlaceOfficeData = Manager.CacheManager.Instance.IssuancePlaceOfficeList.FirstOrDefault(s => s.Id == tempId);
                                    if (issuancePlaceOfficeData != null)
                                    {
                                        item.FieldOldValue = issuancePlaceOfficeData.Name;
                                    }
                                }
                            }
                        }
                    }
                    else if (localized == DataAuditFields.MerchantSettlementData_SettCountry.ToString())
                    {
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    var countryData = Manager.CacheManager.Instance.CountryList.FirstOrDefault(s => s.Id == tempId);
                                    if (countryData != null)
                                    {
                                        item.FieldNewValue = countryData.Name;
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
                                    var countryData = Manager.CacheManager.Instance.CountryList.FirstOrDefault(s => s.Id == tempId);
                                    if (countryData != null)
                                    {
                                        item.FieldOldValue = countryData.Name;
                                    }
                                }
                            }
                        }
                    }
                    else if (localized == DataAuditFields.MerchantSettlementData_SettlementAccountType.ToString())
                    {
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
                                    item.FieldOldValue = string.Empty;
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
                    else if (localized == DataAuditFields.TokenizationAccount_TokenizationType)
                    {
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            if (long.TryParse(item.FieldNewValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    item.FieldNewValue = ((TokenizationType)tempId).ToString();
                                }
                                else
                                {
                                    item.FieldOldValue = string.Empty;
                                }
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            if (long.TryParse(item.FieldOldValue, out tempId))
                            {
                                if (tempId > 0)
                                {
                                    item.FieldOldValue = ((TokenizationType)tempId).ToString();
                                }
                                else
                                {
                                    item.FieldOldValue = string.Empty;
                                }
                            }
                        }
                    }
                    else if (localized == DataAuditFields.MerchantmVisaAccount_AccountId.ToString() || localized == DataAuditFields.MerchantmVisaAccount_MerchantAccountId.ToString() || localized == DataAuditFields.MerchantSettlementData_SettBankAccNumber.ToString() || localized == DataAuditFields.MerchantMiGSAccount_AMAMerchantId.ToString() || localized == DataAuditFields.MerchantMiGSAccount_AMAUser.ToString() || localized == DataAuditFields.MerchantMiGSAccount_AMAPassword.ToString() || localized == DataAuditFields.MerchantMiGSAccount_AMAAccessCode.ToString() || localized == DataAuditFields.MerchantMiGSAccount_AMASecretHashKey.ToString() || localized == DataAuditFields.MerchantMPGSAccount_UserName.ToString() || localized == DataAuditFields.MerchantMPGSAccount_Password.ToString() || localized == DataAuditFields.MerchantMPGSAccount_URL.ToString() || localized == DataAuditFields.MerchantMPGSAccount_MerchantName.ToString() || localized == DataAuditFields.Merchant_MerchantSecureKey.ToString() || localized == DataAuditFields.CyberSourceAccount_KeyId.ToString() || localized == DataAuditFields.CyberSourceAccount_MerchantId.ToString() || localized == DataAuditFields.CyberSourceAccount_SecretKey.ToString())
                    {
                        bool isSecretField = localized == DataAuditFields.MerchantMiGSAccount_AMAPassword.ToString() || localized == DataAuditFields.MerchantMiGSAccount_AMAAccessCode.ToString() || localized == DataAuditFields.MerchantMiGSAccount_AMASecretHashKey.ToString() || localized == DataAuditFields.MerchantMPGSAccount_Password.ToString() || localized == DataAuditFields.Merchant_MerchantSecureKey.ToString() || localized == DataAuditFields.CyberSourceAccount_SecretKey.ToString();
                        if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                        {
                            item.FieldNewValue = isSecretField ? "********" : RC4DataEncryption.DecryptData(item.FieldNewValue);
                        }

                        if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                        {
                            item.FieldOldValue = isSecretField ? "********" : RC4DataEncryption.DecryptData(item.FieldOldValue);
                        }
                    }
                    else if (localized == DataAuditFields.Merchant_TermsAndConditions.ToString())
                    {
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
                    // Rows without a resource name. The path is split at the first '[' and the
                    // next ']', and the field is the text after "].", so "...[0].AMAUser" gives
                    // index "0" and field "AMAUser". This check and the chain below are separate
                    // ifs, so a row can pass through both.
                    if (item.FieldName.StartsWith("MerchantMiGSAccount["))
                    {
                        var startIndex = item.FieldName.IndexOf("[") + 1;
                        var endIndex = item.FieldName.IndexOf("]", startIndex);
                        var index = item.FieldName.Substring(startIndex, endIndex - startIndex);

                        var field = item.FieldName.Substring(endIndex + 2);

                        string[] fieldSensitive = { "AMAMerchantId", "AMAUser", "AMAPassword", "AMAAccessCode", "AMASecretHashKey" };

                        // For the listed sub-fields, the three secret ones are masked and the rest
                        // are RC4-decrypted; the field name keeps its raw path.
                        if (fieldSensitive.Contains(field))
                        {
                            bool isSecretField = field == "AMAPassword" || field == "AMAAccessCode" || field == "AMASecretHashKey";
                            if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                            {
                                item.FieldNewValue = isSecretField ? "********" : RC4DataEncryption.DecryptData(item.FieldNewValue);
                            }

                            if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                            {
                                item.FieldOldValue = isSecretField ? "********" : RC4DataEncryption.DecryptData(item.FieldOldValue);
                            }
                        }
                    }

                    // Starts a new if/else chain: this account list masks Password and decrypts
                    // the other listed sub-fields, and the raw path is kept as the name.
                    if (item.FieldName.StartsWith("MerchantMPGSAccount["))
                    {
                        var startIndex = item.FieldName.IndexOf("[") + 1;
                        var endIndex = item.FieldName.IndexOf("]", startIndex);
                        var index = item.FieldName.Substring(startIndex, endIndex - startIndex);

                        var field = item.FieldName.Substring(endIndex + 2);

                        string[] fieldSensitive = { "UserName", "Password", "URL", "MerchantName" };

                        if (fieldSensitive.Contains(field))
                        {
                            if (!string.IsNullOrWhiteSpace(item.FieldNewValue))
                            {
                                item.FieldNewValue = field == "Password" ? "********" : RC4DataEncryption.DecryptData(item.FieldNewValue);
                            }

                            if (!string.IsNullOrWhiteSpace(item.FieldOldValue))
                            {
                                item.FieldOldValue = field == "Password" ? "********" : RC4DataEncryption.DecryptData(item.FieldOldValue);
                            }
                        }
                    }
                    else if (item.FieldName.StartsWith("MerchantMDRExpTemplate["))
                    {
                        // Template rows: a bad index parses to 0, and the labels come from the
                        // template channel and terminal-type lists by index, with an empty label
                        // when out of range. For example a type "T", field "MDRValue" and channel
                        // "C" give "MDR Exp Template T  MDRValue for C Channel".
                        var startIndex = item.FieldName.IndexOf("[") + 1;
                        var endIndex = item.FieldName.IndexOf("]", startIndex);
                        var index = item.FieldName.Substring(startIndex, endIndex - startIndex);

                        var field = item.FieldName.Substring(endIndex + 2);

                        int tempListIndex = 0;
                        int.TryParse(index, out tempListIndex);

                        string channel = string.Empty;
                        if (MDRExceptionalListChannelTemplateForAudit != null && MDRExceptionalListChannelTemplateForAudit.Any())
                        {
                            try
                            {
                                channel = MDRExceptionalListChannelTemplateForAudit[tempListIndex];
                            }
                            catch (Exception)
                            {
                                channel = string.Empty;
                            }
                        }

                        string terminalTypeName = string.Empty;
                        if (MDRExceptionalListTerminalTypeTemplateForAudit != null && MDRExceptionalListTerminalTypeTemplateForAudit.Any())
                        {
                            try
                            {
                                terminalTypeName = MDRExceptionalListTerminalTypeTemplateForAudit[tempListIndex];
                            }
                            catch (Exception)
                            {
                                terminalTypeName = string.Empty;
                            }
                        }

                        item.FieldName = string.Format("MDR Exp Template {0}  {1} for {2} Channel", terminalTypeName, field, channel);


                        // RuleOrder values hold '|'-separated rule numbers, which GetRuleOrderName
                        // turns into names.
                        if (field == "RuleOrder")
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
                        // Exceptional rows get a one-based number, with MDRValue shown as Percent
                        // and MDRFlat as Flat. Example: "MerchantMDRExceptional[2].MDRFlat" with
                        // channel "C" and type "T" becomes "Merchant MDR Exceptional T number 3
                        // field Flat for C Channel".
                        var startIndex = item.FieldName.IndexOf("[") + 1;
                        var endIndex = item.FieldName.IndexOf("]", startIndex);
                        var index = item.FieldName.Substring(startIndex, endIndex - startIndex);

                        var field = item.FieldName.Substring(endIndex + 2);

                        int tempListIndex = 0;
                        int.TryParse(index, out tempListIndex);

                        string channel = string.Empty;
                        if (MDRExceptionalListChannelForAudit != null && MDRExceptionalListChannelForAudit.Any())
                        {
                            try
                            {
                                channel = MDRExceptionalListChannelForAudit[tempListIndex];
                            }
                            catch(Exception)
                            {
                                channel = string.Empty;
                            }
                        }

                        string terminalTypeName = string.Empty;
                        if (MDRExceptionalListTerminalTypeForAudit != null && MDRExceptionalListTerminalTypeForAudit.Any())
                        {
                            try
                            {
                                terminalTypeName = MDRExceptionalListTerminalTypeForAudit[tempListIndex];
                            }
                            catch (Exception)
                            {
                                terminalTypeName = string.Empty;
                            }
                        }

                        item.FieldName = string.Format("Merchant MDR Exceptional {3} number {0} field {1} for {2} Channel", tempListIndex + 1, field == "MDRValue" ? "Percent" : (field == "MDRFlat" ? "Flat" : field), channel, terminalTypeName);


                        if (field == "RuleOrder")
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
                        // MDR list rows follow a fixed layout of 16 entries, four per channel. The
                        // channel is chosen by blocks of four indexes and the card type by index
                        // modulo 4. Example: index 6 falls in the 4–7 block and 6 mod 4 = 2 picks
                        // the third type. Indexes above 15 leave both at their zero value.
                        var startIndex = item.FieldName.IndexOf("[") + 1;
                        var endIndex = item.FieldName.IndexOf("]", startIndex);
                        var index = item.FieldName.Substring(startIndex, endIndex - startIndex);

                        var field = item.FieldName.Substring(endIndex + 2);

                        int tempListIndex = 0;
                        int.TryParse(index, out tempListIndex);

                        TerminalTypes channel = 0;
                        if(tempListIndex >= 0 && tempListIndex <= 3)
                        {
                            channel = TerminalTypes.CUBEPAY;
                        }
                        else if(tempListIndex >= 4 && tempListIndex <= 7)
                        {
                            channel = TerminalTypes.SmartPOS;
                        }
                        else if(tempListIndex >= 8 && tempListIndex <= 11)
                        {
                            channel = TerminalTypes.MPOS;
                        }
                        else if (tempListIndex >= 12 && tempListIndex <= 15)
                        {
                            channel = TerminalTypes.WEBPay;
                        }

                        MDRTypes mDRTypes = 0;
                        switch (tempListIndex)
                        {
                            case 0:
                            case 4:
                            case 8:
                            case 12:
                                mDRTypes = MDRTypes.MPAN;
                                break;
                            case 1:
                            case 5:
                            case 9:
                            case 13:
                                mDRTypes = MDRTypes.Visa;
                                break;
                            case 2:
                            case 6:
                            case 10:
                            case 14:
                                mDRTypes = MDRTypes.MasterCard;
                                break;
                            case 3:
                            case 7:
                            case 11:
                            case 15:
                                mDRTypes = MDRTypes.Meeza;
                                break;
                        }


                        // The label puts the channel first and the card type in the "for ...
                        // Channel" slot.
                        item.FieldName = string.Format("Merchant MDR  {0} field {1} for {2} Channel", channel.ToString(), field == "MDRValue" ? "Percent" : (field == "MDRFlat" ? "Flat": field), mDRTypes.ToString());
                    }
                    else if (item.FieldName.StartsWith("MerchantDocuments["))
                    {
                        // Document rows take their file name from MerchantDocumentsListForAudit by
                        // index. An IsDeleted change records the zero-based index before the
                        // pre-increment makes the displayed number one-based, so the index can
                        // still be used against the request's document list.
                        var startIndex = item.FieldName.IndexOf("[") + 1;
                        var endIndex = item.FieldName.IndexOf("]", startIndex);
                        var index = item.FieldName.Substring(startIndex, endIndex - startIndex);

                        var field = item.FieldName.Substring(endIndex + 2);

                        int tempListIndex = 0;
                        int.TryParse(index, out tempListIndex);

                        string fileName = string.Empty;
                        if (MerchantDocumentsListForAudit != null && MerchantDocumentsListForAudit.Any())
                        {
                            try
                            {
                                fileName = string.Format("File Name: [{0}]" ,MerchantDocumentsListForAudit[tempListIndex]);
                            }
                            catch (Exception)
                            {
                                fileName = string.Empty;
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(field))
                        {
                            if (field == "IsDeleted")
                            {
                                MerchantDocumentsDeletedForAudit.Add(tempListIndex);
                            }
                        }

                        item.FieldName = string.Format("Merchant Documents number {0} {1} Field Name: {2}", ++tempListIndex, fileName, field);
                    }
                }
            }

            return model;
        }

        /// <summary>
        /// Turns '|'-separated numbers into rule names, each prefixed with "&gt;&gt;&gt;": "1|3|"
        /// gives "&gt;&gt;&gt;" plus rule 1's name, then "&gt;&gt;&gt;" plus rule 3's name. Empty
        /// parts are skipped, non-numeric parts make int.Parse throw, and undefined numbers print
        /// as digits.
        /// </summary>
        public string GetRuleOrderName(string value)
        {
            string returnValue = string.Empty;

            if (!string.IsNullOrWhiteSpace(value))
            {
                List<int> ruleValues = value.Split('|').Where(s => s != "").Select(int.Parse).ToList();
                if(ruleValues != null && ruleValues.Any())
                {
                    foreach(var ruleValue in ruleValues)
                    {
                        returnValue += ">>>" + ((MDRExpRules)ruleValue).ToString();
                    }
                }
            }

            return returnValue;
        }

        #endregion

        /// <summary>
        /// One static generator shared by every instance, seeded with the current millisecond
        /// (0–999); it supplies six-digit auth codes for cash transactions.
        /// </summary>
        private static Random random = new Random(DateTime.Now.Millisecond);

        /// <summary>
        /// stores new cash trx to database
        /// </summary>
        /// <param name="transactionType">default is CASH</param>
        /// <exception cref="PBLBusinessException">
        /// </exception>
        protected long StoreCashTransaction(long amountInPiasters,
           Merchant merchant,
           Terminal terminal,
           string receiptToken = null,
           string mobileNo = null,
           string extraInformation = null,
           string invoiceNumber = null,
           string systemTraceNr = null,
           string orderId = null,
           string email = null,
           string externalReceiptNo = null,
           TransactionTypeLookup transactionType = TransactionTypeLookup.CASH,
           string merchantReference = null,
           int currencyId = 818)
        {
            // Any type other than CASH must pass the shadow-balance limit check first, which
            // throws PBLBusinessException before anything is saved.
            if (transactionType != TransactionTypeLookup.CASH)
                ShadowBalanceCheckLimit(merchant, amountInPiasters.ToString(), null, null, terminal.TerminalId.ToString(), transactionType);
            // With no token supplied, a new GUID in "N" form is used: 32 hex digits without
            // hyphens.
            if (string.IsNullOrWhiteSpace(receiptToken))
            {
                receiptToken = Guid.NewGuid().ToString("N");
            }

            long transactionId;

            // The transaction is saved as approved. Its date uses the bank's offset time in the
            // Test environment and local time elsewhere. The auth code is zero-padded to six
            // digits, so 42 becomes "000042". Convert.ToInt16 throws an OverflowException for
            // currency ids above 32767.
            Transaction transaction = new Transaction
            {
                Date = PBL_App_GlobalResources.EnvironmentName == EnvironmentName.Test.ToString() ? GetDateTimeZone(null, merchant.BankId) : DateTime.Now,
                Amount = amountInPiasters,
                MerchantId = merchant.MerchantId,
                MerchantRefId = merchant.MerchantRefId,
                TerminalId = terminal.TerminalId,
                TerminalNodeId = terminal.NodeId,
                CurrencyId = Convert.ToInt16(currencyId),
                ResponseCode = (int)TransactionResult.Approved,
                Mobile = mobileNo,
                Email = email,
                OrderId = orderId,
                TxnTypeId = (int)transactionType,
                ReceiptToken = receiptToken,
                ExtraInformation = extraInformation,
                InvoiceNumber = invoiceNumber,
                AuthCode = random.Next(0, 1000000).ToString("D6"),
                URN = merchantReference
            };

            // The branch comes from the first terminal-merchant record for the terminal's node;
            // with no record the branch stays unset.
            var currentTerminalMerchant = TerminalMerchantDBHelper.GetTerminalMerchantByNodeId(terminal.NodeId).FirstOrDefault();
            if (currentTerminalMerchant != null)
                transaction.MerchantBranchId = currentTerminalMerchant.MerchantBranchId;

            // Without an external receipt number or trace number, both fall back to the auth code,
            // so all three fields can carry the same six digits.
            if (!string.IsNullOrWhiteSpace(externalReceiptNo))
            {
                transaction.ExternalReceiptNo = externalReceiptNo;
            }
            else
            {
                transaction.ExternalReceiptNo = transaction.AuthCode;
            }

            if (!string.IsNullOrWhiteSpace(systemTraceNr))
            {
                transaction.STAN = systemTraceNr;
            }
            else
            {
                transaction.STAN = transaction.AuthCode;
            }

            // The saved id is written back onto the transaction object before the balance update,
            // which receives that object.
            transactionId = transaction.ID = TransactionDBHelper.SaveTransaction(transaction);


            // The shadow balance is updated only after the save, so an exception here leaves the
            // transaction already stored.
            if (transactionType != TransactionTypeLookup.CASH)
                ShadowBalanceSuccess(merchant, amountInPiasters.ToString(), null, null, terminal.TerminalId.ToString(), transactionType, transaction, transactionId);
            return transactionId;
        }

        /// <summary>
        /// Runs the limit check with no fee or tip; a failed result becomes a PBLBusinessException
        /// carrying the validator's message.
        /// </summary>
        private void ShadowBalanceCheckLimit(Merchant transactionMerchant, string amountTrxn, string feeAmount, string tipAmount, string terminalId, TransactionTypeLookup txnTypeId)
        {
            ValidateShadowBalance validate = new ValidateShadowBalance();
            var validateRes = validate.ShadowBalanceCheckLimit(new Common.Message.BalanceManagement.ValidateShadowBalanceReq
            { CurrentMerchant = transactionMerchant, TxnAmount = amountTrxn, FeeAmount = feeAmount, TipAmount = tipAmount, TerminalId = terminalId, TxnTypeId = (int)txnTypeId });
            if (!validateRes.Success)
            {
                throw new PBLBusinessException(validateRes.ErrorMessage);
            }
        }

        /// <summary>
        /// Records a successful non-cash transaction against the shadow balance. The MDR value is
        /// fetched by transaction id, and blank amount, tip and fee strings are read as 0. The net
        /// settlement is computed from amount, tip, fee, acquirer fees and MDR for the merchant's
        /// bank, or bank 0 when it has none.
        /// </summary>
        private void ShadowBalanceSuccess(Merchant transactionMerchant, string amountTrxn, string feeAmount, string tipAmount, string terminalId, TransactionTypeLookup txnTypeId, Transaction currentTransaction, long braroNiaRefNo)
        {
            ValidateShadowBalance validate = new ValidateShadowBalance();
            AMSService amsAdapter = new AMSService();
            var mdrVal = amsAdapter.GetMDRValue(braroNiaRefNo);
            var netAmount = Manager.TransactionManager.CalcNetSettlement((int)txnTypeId, Convert.ToDecimal(string.IsNullOrEmpty(amountTrxn) ? "0" : amountTrxn), Convert.ToDecimal(string.IsNullOrEmpty(tipAmount) ? "0" : tipAmount), Convert.ToDecimal(string.IsNullOrEmpty(feeAmount) ? "0" : feeAmount),
                amsAdapter.GetAcquirerFees(Convert.ToDecimal(string.IsNullOrEmpty(amountTrxn) ? "0" : amountTrxn), transactionMerchant.MerchantRefId, transactionMerchant.BankId, (int)txnTypeId, (int?)currentTransaction.CurrencyId),
                mdrVal, transactionMerchant.BankId.GetValueOrDefault());
            var validateRes = validate.ShadowBalanceSuccess(new Common.Message.BalanceManagement.ValidateShadowBalanceReq
            { CurrentMerchant = transactionMerchant, FeeAmount = feeAmount, TxnAmount = amountTrxn, TrxnId = braroNiaRefNo, TerminalId = terminalId, TxnTypeId = (int)txnTypeId, TipAmount = tipAmount, NetAmount = netAmount, MDRValue = mdrVal, Transaction = currentTransaction, CurrencyId = (int?)currentTransaction.CurrencyId }, false);
        }

        /// <summary>
        /// Queues the mail as a Hangfire background job and returns at once. Attachments are
        /// serialized to JSON because job arguments are stored serialized; SendEmailWithAttachment
        /// rebuilds them when the job runs.
        /// </summary>
        public static void SendEmailAsync(string emailTo, string subject, string messageBody, bool isBodyHtml = true, List<MailDocument> attachments = null, string fromAddress = null, long? bankId = null, LinkedResource linkedResource = null, bool addFooterText = true, Common.Message.BankNotificationManagement.BankNotificationModel bankNotificationModel = null, bool hideDcc = false)
        {
            string serializedContents = Newtonsoft.Json.JsonConvert.SerializeObject(attachments);
            BackgroundJob.Enqueue(() => SendEmailWithAttachment(emailTo, subject, messageBody, isBodyHtml, serializedContents, fromAddress, bankId, linkedResource, addFooterText, bankNotificationModel));
        }

        /// <summary>
        /// Sends one mail and returns true or false; every exception, including validation errors
        /// thrown inside, is logged and becomes false. If the bank has a positive notification host
        /// and SMTP sending is not allowed, only the host path is tried; otherwise SMTP settings
        /// are read per bank.
        /// </summary>
        public static bool SendEmail(string emailTo, string subject, string messageBody, bool isBodyHtml = true, List<Attachment> attachments = null, string fromAddress = null, long? bankId = null, LinkedResource linkedResource = null, bool addFooterText = true, Common.Message.BankNotificationManagement.BankNotificationModel bankNotificationModel = null)
        {
            bool Success;
            try
            {
                // A null bankId reads the configuration of bank 0.
                var bankConfig = CacheManager.Instance.GetBankConfiguration(bankId ?? 0);
                if (bankConfig != null && bankConfig.HostRefIdForNotification > 0 && !bankConfig.AllowSendEmailUsingSMTP)
                {
                    // The host path needs both a notification model and a bank id, and the host
                    // must use one specific message format; any other case falls through to return
                    // false without trying SMTP.
                    if (bankNotificationModel != null && bankId != null)
                    {
                        var currHost = MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(s => s.HostRefId == bankConfig.HostRefIdForNotification.Value);
                        if (currHost != null && currHost.MessageFormat == MessageFormat.FABECommerce)
                        {
                            // TranCode "27" is sent as given. The amount goes through
                            // Convert.ToDecimal, so non-numeric text throws and the method returns
                            // false. A DateTime.MinValue transaction time is sent as null, any
                            // other as "dd-MM-yyyy HH:mm:ss".
                            var bankNotificationByHost = new Common.Message.IntegrationMessages.BankNotificationManagement.SharedReq
                            {
                                TranCode = "27",
                                TransactionAmount = !string.IsNullOrWhiteSpace(bankNotificationModel.TransactionAmount) ? Convert.ToDecimal(bankNotificationModel?.TransactionAmount).ToString() : "0",
                                MerchantName = bankNotificationModel.MerchantName,
                                MerchantId = bankNotificationModel.MerchantId,
                                TerminalId = bankNotificationModel.TerminalId,
                                AccessKey = Common.Constants.AccessKey.Email,
                                SrcAccount = emailTo,
                                Message = messageBody,
                                Action = bankNotificationModel.Action,
                                HostRefId = bankNotificationModel.HostRefId,
                                ExternalReceiptNo = bankNotificationModel.ExternalReceiptNo,
                                TransactionId = bankNotificationModel.TransactionId,
                                MaskCard = bankNotificationModel.MaskCard,
                                CardHolderName = bankNotificationModel.CardHolderName,
                                TransactionDateTime = bankNotificationModel.TransactionDateTime != DateTime.MinValue ? bankNotificationModel.TransactionDateTime.ToString("dd-MM-yyyy HH:mm:ss") : null,
                                PayLinkUrl = bankNotificationModel.PayLinkUrl,
                                UserName = bankNotificationModel.UserName,
                                Password = bankNotificationModel.Password,
                                SupportTicketMessage = bankNotificationModel.SupportTicketMessage,
                                PayerName = bankNotificationModel.PayerName,
                                MerchantMessage = bankNotificationModel.MerchantMessage,
                                GeneratedOTP = bankNotificationModel.GeneratedOtp
                            };
                            // The payload travels in AdditionalData; an empty
                            // ExecuteTransactionReq is passed to ConvertToExternalRequest
                            // alongside it.
                            var IntegrationAdapter = MessagesAdapter.CreateAdapter(currHost.MessageType, currHost.MessageFormat);
                            IntegrationAdapter.AdditionalData = bankNotificationByHost;
                            var msgToSent = IntegrationAdapter.ConvertToExternalRequest(new Common.Message.CubeMessages.ExecuteTransactionReq(), currHost.MessageFormat);
                            var externalSetting = new HBLConfigurations
                            {
                                MerchantRefId = bankNotificationModel?.MerchantRefId,
                                TerminalNodeId = bankNotificationModel?.TerminalNodeId
                            };
                            var response = currHost.SendMessage(msgToSent, externalSetting);
                            if (response != null)
                            {
                                // The reply is cast to the bank-notification response type;
                                // success means its ResponseCode is exactly "0". A reply of
                                // another type throws an InvalidCastException, which the catch
                                // turns into false.
                                var responseMwServer = (Common.Message.IntegrationMessages.BankNotificationManagement.SendBankNotificationRes)response;
                                Success = responseMwServer != null && responseMwServer.Response != null && responseMwServer.Response.ResponseCode == "0";
                                return Success;
                            }
                        }
                    }
                    // Any other case on this path reports failure without trying SMTP.
                    Success = false;
                    return Success;
                }
                string smtpHost = string.Empty;
                smtpHost = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.SendEmailSMTPHost, bankId);
                // Convert.ToInt32 turns a null port setting into 0 and throws on non-numeric text;
                // the throw is caught and the method returns false.
                int port = Convert.ToInt32(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.SendEmailSMTPPort, bankId));
                SmtpClient client = new SmtpClient(smtpHost, port);
                string smtpUserName = string.Empty;
                string smtpPassword = string.Empty;
                string enableSSL = string.Empty;

                smtpUserName = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.SendEmailsmtpUserName, bankId);
                smtpPassword = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.SendEmailsmtpPassword, bankId);
                enableSSL = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.SendEmailWithEnableSSL, bankId);

                // Credentials and SSL are set only when a user name is configured;
                // Convert.ToBoolean reads a null SSL setting as false and throws on text other
                // than true or false.
                if (!string.IsNullOrEmpty(smtpUserName))
                {
                    NetworkCredential SMTPUserInfo = new NetworkCredential(smtpUserName, smtpPassword);
                    client.Credentials = SMTPUserInfo;
                    client.EnableSsl = Convert.ToBoolean(enableSSL);
                }

                // The sender falls back from the caller's address to the bank's FromAddress
                // setting, then to MailFrom.
                if (string.IsNullOrEmpty(fromAddress))
                    fromAddress = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.FromAddress, bankId);

                if (string.IsNullOrEmpty(fromAddress))
                    fromAddress = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.MailFrom, bankId);

                // Blank recipients or body throw PBLSystemException, which the catch below logs
                // and turns into false.
                if (string.IsNullOrEmpty(emailTo) || string.IsNullOrEmpty(emailTo.Trim()))
                {
                    throw new PBLSystemException(Common.Constants.MwServerConstants.EmailToMissing);
                }

                if (string.IsNullOrEmpty(messageBody) || string.IsNullOrEmpty(messageBody.Trim()))
                {
                    throw new PBLSystemException(Common.Constants.MwServerConstants.MessageBodyMissing);
                }

                // The footer is chosen by comparing the MailPoweredBy resource case-insensitively
                // with two enum names, otherwise a generic "Powered by" line is used. The footer
                // is HTML even when isBodyHtml is false.
                if (addFooterText)
                {
                    if (PBL_App_GlobalResources.MailPoweredBy.ToLower() == PoweredBy.BraroNia.ToString().ToLower())
                    {
                        messageBody += "<br/>Thank you for using BraroNia Payment Services<br/><a href='http://braronia.example/'>BraroNia.example</a><br/>";
                    }
                    else if ((PBL_App_GlobalResources.MailPoweredBy.ToLower() == PoweredBy.ZALVOZO.ToString().ToLower()))
                    {
                        messageBody += "<br/><br/>ZALVOZOPay © Example Bank.<br/> This service is Powered by <a href='http://braronia.example/'>BraroNia.example</a><br/>";
                    }
                    else
                    {
                        messageBody += "<br/>Thanks,<br/><br/> Powered by " + PBL_App_GlobalResources.MailPoweredBy;
                    }

                }

                // Recipients are ';'-separated: "a@x;b@y;;c@z" sends To a@x and CCs b@y and c@z,
                // because empty entries are dropped. A whitespace-only entry is not dropped.
                var arrEmails = emailTo.Split(
                    new[] { ";" },
                    StringSplitOptions.RemoveEmptyEntries
                );

                MailMessage msg = new MailMessage(fromAddress, arrEmails[0], subject, messageBody);
                msg.IsBodyHtml = isBodyHtml;


                if (arrEmails.Length > 1)
                {
                    for (int i = 1; i < arrEmails.Length; i++)
                    {
                        msg.CC.Add(arrEmails[i]);
                    }
                }

                if (attachments != null && attachments.Any())
                {
                    msg.Attachments.AddRange(attachments);
                }

                // The HTML alternate view is built from the body after the footer was added, and
                // carries the linked resource, for example an inline image.
                if (linkedResource != null)
                {
                    AlternateView avHtml = AlternateView.CreateAlternateViewFromString(messageBody, null, System.Net.Mime.MediaTypeNames.Text.Html);
                    avHtml.LinkedResources.Add(linkedResource);
                    msg.AlternateViews.Add(avHtml);
                }

                // Sends synchronously; an SMTP failure is caught below and gives false.
                client.Send(msg);

                Success = true;
            }
            catch (Exception ex)
            {
                // For a single address, the logged message ends with the recipient's domain, the
                // text after '@'.
                string message = ex.Message;
                if (!string.IsNullOrWhiteSpace(emailTo) && emailTo.Contains("@"))
                    message += " -- Domain: " + emailTo.Split('@')[1];
                Framework.Manager.LogManager.LogException(message, ex);
                Success = false;
            }
            return Success;
        }

        /// <summary>
        /// The Hangfire job target, so it must stay public and static. It rebuilds attachments from
        /// JSON, each as an octet-stream attachment carrying its original file name. A JSON "null"
        /// gives no attachments, and SendEmail's result is discarded, so failures only show in its
        /// log.
        /// </summary>
        public static void SendEmailWithAttachment(string emailTo, string subject, string messageBody, bool isBodyHtml = true, string serializedContents = null, string fromAddress = null, long? bankId = null, LinkedResource linkedResource = null, bool addFooterText = true, Common.Message.BankNotificationManagement.BankNotificationModel bankNotificationModel = null)
        {
            List<Attachment> attachments = new List<Attachment>();

            var serializedContantsObj = Newtonsoft.Json.JsonConvert.DeserializeObject<List<MailDocument>>(serializedContents);
            if (serializedContantsObj != null && serializedContantsObj.Any())
            {
                foreach (var item in serializedContantsObj)
                {
                    Attachment currAttachment = new Attachment(item.File, System.Net.Mime.MediaTypeNames.Application.Octet);
                    ContentDisposition disposition = currAttachment.ContentDisposition;
                    disposition.FileName = item.FileName;
                    attachments.Add(currAttachment);
                }
            }

            SendEmail(emailTo, subject, messageBody, isBodyHtml, attachments, fromAddress, bankId, linkedResource, addFooterText, bankNotificationModel);

        }

        /// <summary>
        /// The SMS provider is static and shared by all threads; SendSms replaces it under _smsLock
        /// before each send.
        /// </summary>
        private static Framework.Interfaces.ISms _instance = null;

        /// <summary>
        /// When true, ActiveSMSApi reads the bank-level setting for BankId instead of the global
        /// one.
        /// </summary>
        private static bool _willSendFromBankApi = false;

        /// <summary>
        /// Serializes SendSms so that _instance, BankId and _willSendFromBankApi belong to one call
        /// while it sends.
        /// </summary>
        private static readonly object _smsLock = new object();

        /// <summary>
        /// Sets the provider directly by enum value; two members and the default map to the same
        /// manager class. SendSms clears _instance first, so an activated provider lasts only until
        /// the next SendSms.
        /// </summary>
        public static void ActivateSmsApi(SMSAPIType apiToActivate)
        {
            switch (apiToActivate)
            {
                case SMSAPIType.IVas:
                    _instance = new IvasSmsManager(); break;
                case SMSAPIType.Twilio:
                    _instance = new TwilioSmsManager(); break;
                case SMSAPIType.Vodafone:
                    _instance = new IvasSmsManager(); break;
                case SMSAPIType.Smart:
                    _instance = new SmartSMSGatewayManager(); break;
                case SMSAPIType.BankNotification:
                    _instance = new Framework.Core.SMS.BankNotificationSMSManager(); break;
                case SMSAPIType.GDSC:
                    _instance = new Framework.Core.SMS.BankNotificationSMSManager(); break;
                default: _instance = new IvasSmsManager(); break;
            }
        }

        /// <summary>
        /// Clearing the provider makes the next Instance access rebuild it from configuration.
        /// </summary>
        public static void ResetSmsApi()
        {
            _instance = null;
        }

        /// <summary>
        /// Builds the provider from ActiveSMSApi, compared case-insensitively, when none is set;
        /// blank or unrecognized text falls back to one fixed manager. On every access, if BankId
        /// is set and the bank's notification host uses either of two formats, the provider becomes
        /// BankNotificationSMSManager whatever the setting says.
        /// </summary>
        private static Framework.Interfaces.ISms Instance
        {
            get
            {
                //this is the default value incase its not defined in the DB
                if (_instance == null)
                {
                    if (!string.IsNullOrWhiteSpace(ActiveSMSApi))
                    {
                        if (SMSAPIType.IVas.ToString().Equals(ActiveSMSApi, StringComparison.InvariantCultureIgnoreCase))
                        {
                            _instance = new IvasSmsManager();
                        }
                        else if (SMSAPIType.Twilio.ToString().Equals(ActiveSMSApi, StringComparison.InvariantCultureIgnoreCase))
                        {
                            _instance = new TwilioSmsManager();
                        }
                        else if (SMSAPIType.UPG.ToString().Equals(ActiveSMSApi, StringComparison.InvariantCultureIgnoreCase))
                        {
                            _instance = new UpgSmsManager();
                        }
                        else if (SMSAPIType.Smart.ToString().Equals(ActiveSMSApi, StringComparison.InvariantCultureIgnoreCase))
                        {
                            _instance = new SmartSMSGatewayManager();
                        }
                        else if (SMSAPIType.BankNotification.ToString().Equals(ActiveSMSApi, StringComparison.InvariantCultureIgnoreCase)
                            || SMSAPIType.GDSC.ToString().Equals(ActiveSMSApi, StringComparison.InvariantCultureIgnoreCase))
                        {
                            _instance = new Framework.Core.SMS.BankNotificationSMSManager();
                        }
                        else if (SMSAPIType.NPG.ToString().Equals(ActiveSMSApi, StringComparison.InvariantCultureIgnoreCase))
                        {
                            _instance = new NPGSMSManager();
                        }
                        else
                        {
                            _instance = new VodafoneSmsManager();
                        }
                    }
                    else
                    {
                        _instance = new VodafoneSmsManager();
                    }
                }

                if (BankId.HasValue)
                {
                    var bankConf = CacheManager.Instance.GetBankConfiguration(BankId.GetValueOrDefault());
                    if (bankConf != null && bankConf.HostRefIdForNotification != null)
                    {
                        var currHost = MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(s => s.HostRefId == bankConf.HostRefIdForNotification.GetValueOrDefault());
                        if (currHost != null && (currHost.MessageFormat == MessageFormat.FABECommerce || currHost.MessageFormat == MessageFormat.AlvavexINECommerce))
                        {
                            _instance = new Framework.Core.SMS.BankNotificationSMSManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Decides whether the bank-level SMS setting applies. It returns true when the bank has a
        /// positive notification host and its setting is BankNotification. Otherwise it returns
        /// false only when the setting equals the name of the enum's default member; any other
        /// value, including null or blank, returns true.
        /// </summary>
        public static bool WillSendFromBankApi(long? bankId)
        {
            var result = Framework.Manager.SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.ActiveSMSApi, bankId);
            if (bankId != null)
            {
                var bankConf = CacheManager.Instance.GetBankConfiguration(bankId.GetValueOrDefault());
                if (bankConf != null && bankConf.HostRefIdForNotification.GetValueOrDefault() > 0)
                {
                    if (SMSAPIType.BankNotification.ToString().Equals(result, StringComparison.InvariantCultureIgnoreCase))
                        return true;
                }
            }
            if (default(SMSAPIType).ToString().Equals(result, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Static and shared: SendSms sets it under the lock, and Instance and ActiveSMSApi read
        /// it.
        /// </summary>
        private static long? BankId { get; set; }
        /// <summary>
        /// The bank-level setting for BankId when the flag is set, otherwise the global setting.
        /// </summary>
        private static string ActiveSMSApi
        {
            get
            {
                return (_willSendFromBankApi ? Framework.Manager.SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.ActiveSMSApi, BankId) : Framework.Manager.SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.ActiveSMSApi));
            }
        }

        /// <summary>
        /// Under the lock it clears the provider, records the bank, decides bank-level versus
        /// global config and builds the provider, then sends. The send itself runs inside the lock,
        /// so SMS sends in this process go one at a time. Exceptions are logged and rethrown to the
        /// caller.
        /// </summary>
        public static bool SendSms(string toMobileNumber, string smsMessage, string logMessage, long communicationLogId = 0, long? bankId = null, Common.Message.BankNotificationManagement.BankNotificationModel bankNotificationModel = null)
        {
            try
            {
                lock (_smsLock)
                {
                    _instance = null;
                    BankId = bankId;
                    _willSendFromBankApi = WillSendFromBankApi(bankId);
                    return Instance.SendSms(toMobileNumber, smsMessage, logMessage, communicationLogId, bankId, bankNotificationModel);
                }
            }
            catch (Exception ex)
            {
                Framework.Manager.LogManager.LogException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Queues SendSms as a Hangfire job with the given arguments and returns at once; when the
        /// job runs, SendSms sets BankId again itself.
        /// </summary>
        public static void SendSmsAsync(string toMobileNumber, string smsMessage, string logMessage, long communicationLogId = 0, long? bankId = null, Common.Message.BankNotificationManagement.BankNotificationModel bankNotificationModel = null)
        {
            BankId = bankId;
            BackgroundJob.Enqueue(() => SendSms(toMobileNumber, smsMessage, logMessage, communicationLogId, bankId, bankNotificationModel));
        }

        /// <summary>
        /// Sends a transaction notification (TranCode "28") through the bank's notification host,
        /// only when the merchant is set, the bank has a positive notification host id and the host
        /// uses one specific format. The reply is not read, and nothing happens otherwise.
        /// </summary>
        public static void SendTransactionBankNotification(Merchant merchant, Terminal terminal, string txnAmount, string externalReceiptNo, string action)
        {
            if (merchant != null)
            {
                var bankConfig = CacheManager.Instance.GetBankConfiguration(merchant.BankId.GetValueOrDefault());
                if (bankConfig != null && bankConfig.HostRefIdForNotification.GetValueOrDefault() > 0)
                {
                    var currHost = MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(s => s.HostRefId == bankConfig.HostRefIdForNotification.Value);
                    if (currHost != null && currHost.MessageFormat == MessageFormat.FABECommerce)
                    {
                        var bankNotification = new Common.Message.IntegrationMessages.BankNotificationManagement.SharedReq
                        {
                            TranCode = "28",
                            TransactionAmount = txnAmount,
                            MerchantName = merchant != null ? merchant.MerchantName : null,
                            MerchantId = merchant != null ? merchant.MerchantId.ToString() : null,
                            TerminalId = terminal != null ? terminal.TerminalId.ToString() : null,
                            ExternalReceiptNo = externalReceiptNo,
                            Action = action
                        };
                        var IntegrationAdapter = MessagesAdapter.CreateAdapter(currHost.MessageType, currHost.MessageFormat);
                        IntegrationAdapter.AdditionalData = bankNotification;
                        var msgToSent = IntegrationAdapter.ConvertToExternalRequest(new Common.Message.CubeMessages.ExecuteTransactionReq(), currHost.MessageFormat);
                        var externalSetting = new HBLConfigurations
                        {
                            MerchantRefId = merchant != null ? merchant.MerchantRefId.ToString() : null,
                            TerminalNodeId = terminal != null ? terminal.NodeId.ToString() : null
                        };
                        var response = currHost.SendMessage(msgToSent, externalSetting);
                    }
                }
            }
        }

        #region MerchantLogs
        /// <summary>
        /// Writes one encrypted communication-log row and returns its id, or 0 when InternalRequest
        /// is blank, obj is null or logging throws. Each non-blank payload is RC5-encrypted; the
        /// third and fourth positional arguments carry the external request and external response.
        /// The service name defaults to the encrypted type name of the derived operation, and each
        /// timestamp is sent only with its payload.
        /// </summary>
        protected void SaveCommunicationLogsAndExceptionLogs(Common.DbPropertyLayer.CommunicationLog obj, out long communicationLogId, int? pwmsId = null)
        {
            communicationLogId = 0;
            long curCommunicationLogId = 0;
            try
            {
                if (!string.IsNullOrWhiteSpace(InternalRequest) && obj != null)
                {
                    string encryptedInternalRequest = !string.IsNullOrWhiteSpace(InternalRequest) ? RC5DataEncryption.EncryptData(InternalRequest) : null;
                    string encryptedExternalRequest = !string.IsNullOrWhiteSpace(ExternalRequest) ? RC5DataEncryption.EncryptData(ExternalRequest) : null;
                    string encryptedInternalResponse = !string.IsNullOrWhiteSpace(InternalResponse) ? RC5DataEncryption.EncryptData(InternalResponse) : null;
                    string encryptedAdditionalExternalResponse = encryptedExternalRequest;
                    string encryptedAdditionalExternalResponse1 = !string.IsNullOrWhiteSpace(ExternalResponse) ? RC5DataEncryption.EncryptData(ExternalResponse) : null;

                    communicationLogId = Framework.Manager.LogManager.LogCommunicationMessage(
                         encryptedInternalRequest,
                         encryptedInternalResponse, encryptedAdditionalExternalResponse, encryptedAdditionalExternalResponse1,
                         batchId: obj.BatchId.GetValueOrDefault(),
                         terminalNodeId: obj.TerminalNodeId,
                         merchantRefId: obj.MerchantRefId,
                         transactionLogId: obj.TransactionLogId.GetValueOrDefault(),
                         messageTypeId: MessageTypeId,
                         messageFormatId: MessageFormatId,
                         requestDate: obj.RequestDateTime,
                         responseDate: 0,
                         serviceName: string.IsNullOrWhiteSpace(obj.ServiceName) ? RC5DataEncryption.EncryptData(this.GetType().Name) : obj.ServiceName,
                         intRequestDateTime: string.IsNullOrWhiteSpace(InternalRequest) ? null : InternalRequestLogDateTime,
                         intResponseDateTime: string.IsNullOrWhiteSpace(InternalResponse) ? null : InternalResponseLogDateTime,
                         extRequestDateTime: string.IsNullOrWhiteSpace(ExternalRequest) ? null : ExternalRequestLogDateTime,
                         extResponseDateTime: string.IsNullOrWhiteSpace(ExternalResponse) ? null : ExternalResponseLogDateTime,
                         pwmsId: pwmsId);
                    // Copied into a local because C# lambdas cannot capture out parameters.
                    curCommunicationLogId = communicationLogId;

                    // Exception and extra-exchange logging runs on a pool thread and is not
                    // awaited, so this method returns first. The properties passed inside the
                    // lambda are read when the task runs, not when it is queued.
                    Task.Run(() =>
                    {
                        LogException(this.GetType().Name, ListExceptionDetails, obj, pwmsId, curCommunicationLogId, clientIpAddress, AdditionalExternalRequest, AdditionalExternalRequestLogDateTime, AdditionalExternalResponse, AdditionalExternalResponseLogDateTime, MessageTypeId, MessageFormatId);
                    });
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Logs each collected exception against the communication log id and client address, using
        /// the message overload when a message is present. If an additional external request
        /// exists, it is logged with its response as a separate encrypted row with no internal
        /// fields and the current time. Errors here are logged, not thrown.
        /// </summary>
        public void LogException(string serviceName, List<ExceptionDetails> listExceptionDetails, Common.DbPropertyLayer.CommunicationLog obj, int? pwmsId, long curCommunicationLogId,
            string clientIpAddress, string AdditionalExternalRequest, string AdditionalExternalRequestLogDateTime, string AdditionalExternalResponse, string AdditionalExternalResponseLogDateTime, int MessageTypeId, int MessageFormatId)
        {
            try
            {
                if (listExceptionDetails?.Any() == true)
                {
                    foreach (var item in listExceptionDetails)
                    {
                        if (!string.IsNullOrWhiteSpace(item.Message))
                        {
                            Framework.Manager.LogManager.LogException(item.Message, item.Exception, curCommunicationLogId, clientIpAddress);
                        }
                        else
                        {
                            Framework.Manager.LogManager.LogException(item.Exception, curCommunicationLogId, clientIpAddress);
                        }
                    }
                }
                if (!string.IsNullOrWhiteSpace(AdditionalExternalRequest))
                {
                    string encryptedAdditionalExternalRequest = !string.IsNullOrWhiteSpace(AdditionalExternalRequest) ? RC5DataEncryption.EncryptData(AdditionalExternalRequest) : null;
                    string encryptedAdditionalExternalResponse = !string.IsNullOrWhiteSpace(AdditionalExternalResponse) ? RC5DataEncryption.EncryptData(AdditionalExternalResponse) : null;
                    Framework.Manager.LogManager.LogCommunicationMessage(
                         intRequest: null,
                         intResponse: null,
                         extRequest: encryptedAdditionalExternalRequest,
                         extResponse: encryptedAdditionalExternalResponse,
                         batchId: obj.BatchId.GetValueOrDefault(),
                         terminalNodeId: obj.TerminalNodeId,
                         merchantRefId: obj.MerchantRefId,
                         transactionLogId: obj.TransactionLogId.GetValueOrDefault(),
                         messageTypeId: MessageTypeId,
                         messageFormatId: MessageFormatId,
                         requestDate: DateTime.Now.ToString(),
                         responseDate: 0,
                         serviceName: RC5DataEncryption.EncryptData(serviceName),
                         intRequestDateTime: null,
                         intResponseDateTime: null,
                         extRequestDateTime: string.IsNullOrWhiteSpace(AdditionalExternalRequest) ? null : AdditionalExternalRequestLogDateTime,
                         extResponseDateTime: string.IsNullOrWhiteSpace(AdditionalExternalResponse) ? null : AdditionalExternalResponseLogDateTime,
                         pwmsId: pwmsId);
                }
            }
            catch (Exception ex)
            {
                Framework.Manager.LogManager.LogException(ex);
            }
        }

        #endregion
    }
}
