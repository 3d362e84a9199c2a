/*
 * Runs each pay-link request through a fixed pipeline and turns most failures into an unsuccessful
 * response object. ExecuteOperation picks the culture from Accept-Language, checks required fields
 * and replays, then BeforeExecute authenticates the caller and loads merchant, terminal and bank
 * configuration into shared fields. Execute sends the request to one host hook chosen by flags and
 * the merchant, then runs the subclass's ExecuteInternal. Subclasses supply the hooks and flags,
 * while the base keeps auth type, merchant, terminal and four timestamped log strings in fields
 * filled during the request. Communication logs are stored encrypted, and their returned id is
 * attached to later exception logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net;
using System.Text;

using Framework.Manager;

using PBL.Adapters;
using PBL.Security;
using PBL.ISOEngine;
using PBL.ProcessManager;
using PBL.HostsCommunicatorEngine;
using PBL.DBHelper;
using PBL.Utilities;

using Common.DbPropertyLayer;
using Common.Constants;
using Common.Exceptions;
using Common.Message;
using System.ServiceModel.Web;
using System.Web;
using Newtonsoft.Json;
using Common.Constants.Resources;
using Common.Message.CubeMessages.PayLink;
using Common.Message.Framework.core;
using Common.Message.IntegrationMessages.ThreeDSServer;
using Microsoft.Security.Application;

namespace Framework.Core
{
    /// <summary>
    /// R needs a public parameterless constructor because ExecuteOperation creates the response
    /// itself, before anything can fail, so even failures return a typed R.
    /// </summary>
    public abstract class PayLinkOperationBase<T, R> : PBLOperationBase<T, R>
        where T : PayLinkRequestBase, new()
        where R : PayLinkResponseBase, new()
    {
        /// <summary>
        /// Starts at 0 and is replaced with the id that LogManager returns each time
        /// LogCommunicationMessage writes a row. Exception logs and FillAdapterData read it, so
        /// they see 0 until the first write.
        /// </summary>
        protected long CurrCommunicationLog = 0;
        protected Exception validationEx = null;
        protected Merchant requestMerchant = null;
        protected Terminal requestTerminal = null;
        protected BankConfiguration requestBankConfiguration = null;
        /// <summary>
        /// Collects the names of missing fields from ValidateRequest and from CheckRequiredFields
        /// overrides. Any entry makes ValidateRequest throw one combined error.
        /// </summary>
        protected List<string> errors = new List<string>();
        protected FetchMerchantChannelRes merchantChannel = null;
        /// <summary>
        /// Filled through the out parameter of ValidateTerminalWithMerchant. It stays null if that
        /// method throws before its last checks pass.
        /// </summary>
        protected long? bankId = null;
        private string _InternalRequest;
        private string _InternalResponse;
        private string _ExternalRequest;
        private string _ExternalResponse;

        /// <summary>
        /// Hooks for subclasses with empty bodies. Execute calls exactly one of the MoMoPay, UPG or
        /// PWMS host hooks, and then always calls the INVC hook.
        /// </summary>
        protected virtual void FillIsRefund(T requestParameter) { }
        protected virtual void CallPWMSHost(T requestParameter, R responseParameter) { }
        protected virtual void CallUPGHost(T requestParameter, R responseParameter) { }
        protected virtual void CallINVCHost(T requestParameter, R responseParameter) { }
        protected virtual void CallMoMoPayCHost(T requestParameter, R responseParameter) { }

        protected virtual void CheckRequiredFields(T requestParameter) { }
        protected virtual void ExecuteInternal(T requestParameter, R responseParameter) { }
        protected virtual void BeforeSendResponse(T requestParameter, R responseParameter) { }

        /// <summary>
        /// Returns extra fields to add to the secure hash string. Null means only the base fields
        /// are used. The returned dictionary must not already hold the terminal, merchant or
        /// date-time keys, because ValidateRequestSecureHash adds them with Add, which throws on a
        /// duplicate key.
        /// </summary>
        protected virtual Dictionary<string, string> GetSecureHashData(T requestParameter)
        {
            return null;
        }

        /// <summary>
        /// Assigning through the InternalRequest property also stamps InternalRequestLogDateTime,
        /// so calling this marks the time the request was captured.
        /// </summary>
        protected virtual string GetRequestForLog(T requestParameter)
        {
            InternalRequest = JsonConvert.SerializeObject(requestParameter);
            return InternalRequest;
        }

        /// <summary>
        /// Like GetRequestForLog, this stamps InternalResponseLogDateTime as a side effect of the
        /// assignment.
        /// </summary>
        protected virtual string GetResponseForLog(R responseParameter)
        {
            InternalResponse = JsonConvert.SerializeObject(responseParameter);
            return InternalResponse;
        }

        /// <summary>
        /// When false, internal request and response text is never logged, and a communication log
        /// row is written only if ExternalRequest has been set.
        /// </summary>
        protected virtual bool LogRequest => true;
        protected PayLinkOperationBase()
        { }
        protected virtual bool CheckDigitalQrTerminal { get; set; }
        protected virtual bool IsNotRequiredDigitalQrTerminal { get; set; }
        protected virtual bool ValidatePWMS { get; set; }
        protected AuthType RequestAuthType { get; set; }
        public virtual bool AllowAnonymous { get; set; }
        public virtual bool OnlyFromClientId { get; set; }
        public virtual bool AllowCallUPG { get; set; }
        public virtual bool AllowCallMoMoPay { get; set; }
        protected CUBELang RequestLanguage { get; set; }
        protected UserProfile RequestUser { get; set; }
        /// <summary>
        /// Each of these four setters records the local time (12-hour clock with milliseconds and
        /// AM/PM) at the moment the value is assigned. LogCommunicationMessage writes these times
        /// next to the encrypted payloads.
        /// </summary>
        protected virtual string InternalRequest { get { return _InternalRequest; } set { InternalRequestLogDateTime = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt"); _InternalRequest = value; } }
        protected virtual string InternalResponse { get { return _InternalResponse; } set { InternalResponseLogDateTime = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt"); _InternalResponse = value; } }
        protected virtual string ExternalRequest { get { return _ExternalRequest; } set { ExternalRequestLogDateTime = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt"); _ExternalRequest = value; } }
        protected virtual string ExternalResponse { get { return _ExternalResponse; } set { ExternalResponseLogDateTime = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt"); _ExternalResponse = value; } }
        protected virtual string InternalRequestLogDateTime { get; set; }
        protected virtual string InternalResponseLogDateTime { get; set; }
        protected virtual string ExternalRequestLogDateTime { get; set; }
        protected virtual string ExternalResponseLogDateTime { get; set; }
        protected virtual int? CommunicationLogTerminalNodeId { get; set; }
        protected int MessageTypeId { get; set; }
        protected int MessageFormatId { get; set; }
        protected long TransactionLogId { get; set; }
        protected int? PWMSTxnId { get; set; }

        /// <summary>
        /// A null request fails at once. Otherwise missing fields are collected first, so the
        /// caller gets one message naming every blank field instead of only the first.
        /// </summary>
        protected override void ValidateRequest(T requestParameter)
        {
            if (requestParameter == null)
            {
                throw new PBLSystemException(MwServerConstants.InvalidRequest);
            }

            if (string.IsNullOrWhiteSpace(requestParameter.MerchantId))
            {
                errors.Add(MwServerConstants.MerchantId);
            }

            if (string.IsNullOrWhiteSpace(requestParameter.TerminalId))
            {
                errors.Add(MwServerConstants.TerminalId);
            }

            if (string.IsNullOrWhiteSpace(requestParameter.DateTimeLocalTrxn))
            {
                errors.Add(MwServerConstants.DateTimeLocalTrxn);
            }

            CheckRequiredFields(requestParameter);

            // Example: if errors holds "A" and "B", the builder holds ",A,B", and Trim(',') turns
            // it into "A,B" for the format string.
            if (errors.Any())
            {
                StringBuilder ErrorMessage = new StringBuilder();
                foreach (string error in errors)
                {
                    ErrorMessage.Append("," + error);
                }

                throw new PBLSystemException(string.Format(MwServerConstants.RequestFieldsRequiredError, ErrorMessage.ToString().Trim(',')));
            }

            // Runs only after the required-field check passes, so TerminalId and DateTimeLocalTrxn
            // are non-blank when the replay lookup happens.
            ValidateRequestReplay(requestParameter.TerminalId, requestParameter.DateTimeLocalTrxn, CurrCommunicationLog);
        }

        /// <summary>
        /// The order matters. The request is captured first so later failures still have something
        /// to log. Authentication sets RequestAuthType and RequestUser, which
        /// ValidateTerminalWithMerchant reads. The system mode check needs the requestMerchant
        /// loaded by the terminal check.
        /// </summary>
        protected override void BeforeExecute(T requestParameter, R responseParameter)
        {
            if (LogRequest)
            {
                FillInternalRequest(requestParameter);
            }

            if (!AllowAnonymous)
            {
                CheckRequestAuth(requestParameter);
            }

            // Anonymous operations skip authentication but still go through this lookup, so
            // merchant, terminal and bank configuration are always loaded before Execute.
            ValidateTerminalWithMerchant(requestParameter, out bankId);

            FillIsRefund(requestParameter);

            GetSystemMode();
        }

        protected void GetSystemMode()
        {
            if (CheckSystemMode)
            {
                ValidateSystemMode(RequestLanguage, requestMerchant);
            }
        }

        /// <summary>
        /// MoMoPay wins whenever AllowCallMoMoPay is set. UPG needs both the flag and a UPG
        /// merchant. Every other case goes to PWMS. requestMerchant is non-null here because
        /// ValidateTerminalWithMerchant throws when it cannot load it.
        /// </summary>
        protected override void Execute(T requestParameter, R responseParameter)
        {
            if (AllowCallMoMoPay)
                CallMoMoPayCHost(requestParameter, responseParameter);
            else if (AllowCallUPG && requestMerchant.IsUPG)
                CallUPGHost(requestParameter, responseParameter);
            else
                CallPWMSHost(requestParameter, responseParameter);

            CallINVCHost(requestParameter, responseParameter);

            ExecuteInternal(requestParameter, responseParameter);
            // This log is written only on the success path. Failures are logged from the catch
            // blocks in ExecuteOperation.
            LogCommunicationMessage(requestParameter, responseParameter);
        }

        public override R ExecuteOperation(T request)
        {
            R response = new R();

            try
            {
                // Language comes from the header only for non-anonymous calls. Anonymous calls
                // keep whatever RequestLanguage already holds. The comparison is exact, so "ar"
                // selects Arabic, while "ar-EG", "AR" or a missing header all select English.
                if (!AllowAnonymous)
                {
                    HttpContext.Current.Response.AppendHeader("Cache-Control", "no-cache");
                    HttpContext.Current.Response.CacheControl = "No-Cache";
                    RequestLanguage = string.IsNullOrWhiteSpace(HttpContext.Current.Request.Headers[MwServerConstants.AcceptLanguageHeader]) || HttpContext.Current.Request.Headers[MwServerConstants.AcceptLanguageHeader] != CUBELang.ar.ToString()
                                    ? CUBELang.en : CUBELang.ar;
                }

                // The thread culture set here affects later string formatting and the key ordering
                // in ComposeData.
                System.Threading.Thread.CurrentThread.CurrentCulture = GetCulture(RequestLanguage);
                ValidateRequest(request);
                ValidateRequestParam(request);
                BeforeExecute(request, response);
                Execute(request, response);
                AfterExecute(request, response);
            }
            catch (PBLNotAuthorizedException notAuthEx)
            {
                response.Success = false;

                if (string.IsNullOrWhiteSpace(notAuthEx.Message))
                    response.Message = HttpStatusCode.Unauthorized.ToString();
                else
                {
                    response.Message = notAuthEx.Message;
                }

                LogCommunicationMessage(request, response);

                LogManager.LogException(notAuthEx, CurrCommunicationLog, clientIpAddress);

                throw new WebFaultException<R>(response, HttpStatusCode.Unauthorized);
            }
            catch (Exception ex)
            {
                response.Success = false;
                // Only exceptions whose direct base type is PBLException pass their own message to
                // the caller. Any other exception gets a localized generic text, and one whose
                // message equals the invalid-request constant gets the invalid-data text instead.
                response.Message = ex.GetType().BaseType == typeof(PBLException) ? ex.Message :
                    GetErrorMessage(ex.Message.Equals(MwServerConstants.InvalidRequest) ? ErrorMessagesEnum.InvalidRequestData : ErrorMessagesEnum.SomeErrorOccurred);
                LogCommunicationMessage(request, response);
                long logId = LogManager.LogException(ex, CurrCommunicationLog, clientIpAddress);
                // The ticket prefix lets a caller quote the exception log id. It is added only
                // when that id is positive and the call is not anonymous.
                if (logId > 0 && !AllowAnonymous)
                {
                    response.Message = string.Format(MwServerConstants.ErrorTicketFormat, logId) + ":" + response.Message;
                }

                // This second write passes the encrypted error response together with the
                // communication log id just set by LogCommunicationMessage. All other fields are
                // left empty.
                if ((LogRequest && !string.IsNullOrWhiteSpace(InternalRequest)) || !string.IsNullOrWhiteSpace(ExternalRequest))
                {
                    string TransactionResponse = RC5DataEncryption.EncryptData(JsonConvert.SerializeObject(response));
                    LogManager.LogCommunicationMessage(null, TransactionResponse, null, null, 0, null, null, null, null, 0, null, CurrCommunicationLog, null, null, null, null, null, null);
                }
            }

            // Runs after success and after non-authorization failures. Its exceptions are logged
            // and swallowed, so the response built so far is still returned.
            try
            {
                BeforeSendResponse(request, response);
            }
            catch (Exception ex)
            {
                LogManager.LogException(ex, CurrCommunicationLog, clientIpAddress);
            }

            return response;
        }

        /// <summary>
        /// A non-numeric terminal id is not rejected here. TryParse leaves termId at 0, so the
        /// replay lookup runs for terminal 0. A request whose terminal and local date-time match an
        /// earlier log is refused as already executed.
        /// </summary>
        protected bool ValidateRequestReplay(string terminalId, string requestDateTime, long communicationLogId)
        {
            decimal.TryParse(terminalId, out decimal termId);

            bool isReplay = CommunicationLogDBHelper.CheckRequestReplay(termId, requestDateTime);
            if (isReplay)
            {
                throw new PBLBusinessException(MwServerConstants.RequestAlreadyExecuted);
            }

            return true;
        }

        /// <summary>
        /// Compares the caller's credentials against RequestAuthType, which CheckRequestAuth sets.
        /// Bearer-token calls are checked with the identity service, and every other type
        /// recomputes the secure hash from sorted request fields with the chosen key.
        /// </summary>
        public void ValidateRequestSecureHash(T request, string token, long communicationLogId, string authHeader = null)
        {
            if (RequestAuthType == AuthType.APIKey)
            {
                bool checkToken = false;
                // A bearer token is sent for checking only for a numeric merchant id whose
                // merchant exists, is not deleted, has active terminals and is MoMoPay with an
                // account. Any other merchant leaves checkToken false and is rejected.
                if (long.TryParse(request.MerchantId, out long merchantId))
                {
                    var merchant = MerchantDBHelper.GetMerchantByMerchantId(merchantId, false);
                    if (merchant != null && !merchant.IsDeleted && merchant.IsTerminalsActive && merchant.IsMoMoPay && merchant.MomoPayAccountId != null)
                    {
                        var req = new Common.Message.IntegrationMessages.Identity.CheckTokenRequest() { AuthToken = authHeader };
                        var res = PBL.HostsCommunicatorEngine.IdentityCommunicator.Instance.SendRequest<Common.Message.CubeMessages.PayLink.CheckTokenRes>(req, IdentityCommunicatorActions.CheckToken, RequestLanguage);
                        // A token counts as valid only if the identity service reports it valid
                        // and returns the same merchant and terminal ids as the request.
                        checkToken = res != null && res.Success && res.IsValid && res.MerchantId == request.MerchantId && res.TerminalId == request.TerminalId;
                    }
                }

                if (!checkToken)
                {
                    throw new PBLNotAuthorizedException(MwServerConstants.Unauthorized);
                }
            }
            else
            {
                // The hashed fields are the subclass's extras plus terminal, merchant and local
                // date-time. For channel auth, the channel's secret replaces the token argument
                // and ClientId is also hashed.
                var requestParameters = GetSecureHashData(request) ?? new Dictionary<string, string>();

                requestParameters.Add(MwServerConstants.TerminalId, request.TerminalId);
                requestParameters.Add(MwServerConstants.MerchantId, request.MerchantId);
                requestParameters.Add(MwServerConstants.DateTimeLocalTrxn, request.DateTimeLocalTrxn);

                if (RequestAuthType == AuthType.ChannelId)
                {
                    Channel channel = ChannelDBHelper.GetChannel(request.ClientId);
                    if (channel == null)
                    {
                        throw new PBLSystemException(MwServerConstants.InvalidChannel);
                    }

                    token = channel.SecretKey;
                    requestParameters.Add(MwServerConstants.ClientId, request.ClientId.ToString());
                }

                string data = ComposeData(requestParameters);
                string expectedSecureHash;

                // Any failure while computing the hash is logged and reported as a generic
                // secure-hash system error instead of the raw exception.
                try
                {
                    expectedSecureHash = SecureHash.GenerateSecureHash(data, token);
                }
                catch (Exception ex)
                {
                    LogManager.LogException(ex, communicationLogId, clientIpAddress);
                    throw new PBLSystemException(MwServerConstants.SecureHashError);
                }

                // The comparison ignores case, so a hex digest in either upper or lower case
                // matches.
                if (!request.SecureHash.ToUpper().Equals(expectedSecureHash.ToUpper()))
                    throw new PBLNotAuthorizedException(MwServerConstants.Unauthorized);
            }

            // This runs after either branch has passed, so an operation limited to client ids
            // rejects even a correct hash or token that was not channel-authenticated.
            if (OnlyFromClientId && RequestAuthType != AuthType.ChannelId)
            {
                throw new PBLNotAuthorizedException(MwServerConstants.Unauthorized);
            }
        }

        /// <summary>
        /// Builds key=value pairs sorted by key and joined with '&amp;'. Example: {"b":"2","a":"1"}
        /// gives "a=1&amp;b=2". The string sort uses the current culture. Values are not escaped,
        /// so a value containing '&amp;' or '=' goes in as written. A null dictionary gives an
        /// empty string.
        /// </summary>
        private string ComposeData(Dictionary<string, string> requestParameters)
        {
            return requestParameters == null ? string.Empty :
                        requestParameters.OrderBy(pair => pair.Key)
                         .ToDictionary(pair => pair.Key, pair => pair.Value)
                        .Aggregate(string.Empty, (current, item) =>
                            current + (string.Format("{0}={1}&", item.Key, item.Value))).Trim('&');
        }

        /// <summary>
        /// Convert.ToDecimal throws on non-numeric ids and returns 0 for null ones. Each lookup
        /// runs only when its field is still null, so a subclass can pre-load requestMerchant or
        /// requestTerminal. Every failed check throws, so a true result means merchant, terminal,
        /// bank configuration and bankId are all set.
        /// </summary>
        protected bool ValidateTerminalWithMerchant(T transaction, out long? bankId)
        {
            bankId = null;
            var tid = Convert.ToDecimal(transaction.TerminalId);
            var mid = Convert.ToDecimal(transaction.MerchantId);

            // Only in the UAT environment can the incoming merchant id be resolved as a UPG
            // merchant id.
            if (PBL_App_GlobalResources.EnvironmentName == EnvironmentName.UAT.ToString()
                && requestMerchant == null)
            {
                var mer = UPGAccountDataDBHelper.GetMerchantByUPGMerchantId(transaction.MerchantId);
                if (mer != null)
                {
                    requestMerchant = mer;
                }
            }

            // For a UAT UPG merchant, the request's ids are replaced with the merchant's own id
            // and its first terminal of the matching type. A PayByCardReq looks for a payment-link
            // terminal, and any other request looks for a digital QR terminal.
            if (requestMerchant != null && requestMerchant.IsUPG && PBL_App_GlobalResources.EnvironmentName == EnvironmentName.UAT.ToString())
            {
                TerminalTypes terminalType = transaction is PayByCardReq ? TerminalTypes.UPGPaymentLink : TerminalTypes.UPGDigitalQR;
                var termnals = TerminalDBHelper.GetAllTerminalsByMerchantAndTerminalTypeName(requestMerchant.MerchantRefId, terminalType);
                if (termnals == null || termnals.Count == 0)
                {
                    // Take the opposite terminal type. i.e if requested for paylink, get indoqr. if requested for indoqr, get paylink terminal.
                    terminalType = terminalType == TerminalTypes.UPGPaymentLink ? TerminalTypes.UPGDigitalQR : TerminalTypes.UPGPaymentLink;
                    termnals = TerminalDBHelper.GetAllTerminalsByMerchantAndTerminalTypeName(requestMerchant.MerchantRefId, terminalType);
                }

                tid = termnals.FirstOrDefault().TerminalId;
                mid = requestMerchant.MerchantId;
            }

            if (requestMerchant == null)
                requestMerchant = MerchantDBHelper.GetMerchantByMerchantId(mid, false);

            if (requestMerchant == null)
            {
                throw new PBLBusinessException(MwServerConstants.MerchantNotExistsError);
            }

            var fetchMerchantChannel = new FetchMerchantChannel();
            // The channel result is kept in merchantChannel because CheckDigitalQRTerminal reads
            // its Meeza digital and mVisa flags.
            merchantChannel = fetchMerchantChannel.ExecuteOperation(new FetchMerchantChannelReq { Merchant = requestMerchant });

            if (requestTerminal == null)
                requestTerminal = TerminalDBHelper.GetTerminalByTerminalId(tid);

            if (requestTerminal == null)
            {
                throw new PBLBusinessException(MwServerConstants.TerminalNotExistsError);
            }

            // Records the terminal node so the communication log is tied to this terminal.
            CommunicationLogTerminalNodeId = requestTerminal.NodeId;
            requestBankConfiguration = CacheManager.Instance.GetBankConfiguration(requestMerchant.BankId.Value);
            if (requestBankConfiguration == null)
                throw new PBLBusinessException(MwServerConstants.BankConfigurationMissing);


            // The terminal must be linked to this merchant as its primary merchant. A missing link
            // or a secondary link is treated as terminal-not-merchant.
            TerminalMerchant terminalMerchant = TerminalMerchantDBHelper.GetTerminalMerchantByNodeId(requestTerminal.NodeId, requestMerchant.MerchantRefId);
            if (terminalMerchant == null || !terminalMerchant.IsPrimary)
            {
                throw new PBLBusinessException(MwServerConstants.TerminalNotMerchant);
            }

            // Session-token users are limited to their own scope. Merchant and POS merchant users
            // must belong to this merchant, and POS users must be bound to this terminal node.
            if (RequestAuthType == AuthType.CBOSessionTokenAuthorization)
            {
                if ((RequestUser.UserType == SystemUserType.MerchantUser.ToString() ||
                            RequestUser.UserType == SystemUserType.POSMerchantAdmin.ToString() || RequestUser.UserType == SystemUserType.POSMerchantUser.ToString())
                        && RequestUser.MerchantRefId != requestMerchant.MerchantRefId)
                {
                    throw new PBLNotAuthorizedException(MwServerConstants.Unauthorized);
                }

                if (RequestUser.UserType == SystemUserType.POSUser.ToString() && RequestUser.TerminalNodeId != requestTerminal.NodeId)
                {
                    throw new PBLNotAuthorizedException(MwServerConstants.Unauthorized);
                }

                // The request language is saved to the user profile only when it differs, which
                // avoids a write on every call.
                if (RequestUser.Lang != RequestLanguage.ToString())
                {
                    RequestUser.Lang = RequestLanguage.ToString();
                    UserProfileDBHelper.SaveUserProfile(RequestUser);
                }
            }

            if (requestMerchant.BankId == null)
            {
                throw new PBLBusinessException(MwServerConstants.InvalidMerchantBank);
            }

            // Mobile SDK requests are checked only when the IsCheckMobileSDK setting is on, and
            // then both the bank configuration and the merchant must allow the SDK.
            if (transaction.IsMobileSDK)
            {
                var isCheckMobileSDK = SysConfigurationManager.GetConfParamBool(ConfParameterConstants.IsCheckMobileSDK);

                if (isCheckMobileSDK)
                {
                    if (!requestBankConfiguration.IsMobileSDK || !requestMerchant.IsMobileSDK)
                    {
                        throw new PBLNotAuthorizedException(MwServerConstants.MobileSDKNotAllowed);
                    }
                }
            }

            bankId = requestMerchant.BankId;

            // This runs last because it may replace requestTerminal with the linked digital QR
            // terminal, after the terminal has already been checked against the merchant and the
            // user.
            CheckDigitalQRTerminal();

            return true;
        }

        /// <summary>
        /// Does nothing unless CheckDigitalQrTerminal is set. Without UPG calls, the bank must
        /// enable digital QR with Tahweel or mVisa and the terminal must support one of them,
        /// unless the merchant is MoMoPay with an account or the digital QR terminal is optional.
        /// With UPG calls, the merchant must be MoMoPay with an account, or a UPG merchant whose
        /// channel enables Meeza digital or mVisa.
        /// </summary>
        protected void CheckDigitalQRTerminal()
        {
            if (CheckDigitalQrTerminal)
            {
                if (!AllowCallUPG)
                {
                    if ((!requestBankConfiguration.IsDigQR || (!requestBankConfiguration.DigQR_IsTahweel && !requestBankConfiguration.DigQR_IsmVisa)
                         || (!requestTerminal.IsTahweel && !requestTerminal.IsMVisa)) && (!requestMerchant.IsMoMoPay || requestMerchant.MomoPayAccountId == null))
                    {
                        if (!IsNotRequiredDigitalQrTerminal)
                        {
                            throw new PBLBusinessException(MwServerConstants.InvalidTerminalChannel);
                        }
                    }
                }
                else
                {
                    if ((!requestMerchant.IsMoMoPay || requestMerchant.MomoPayAccountId == null) && (!requestMerchant.IsUPG || !AllowCallUPG || (!merchantChannel.IsMeezaDigitalEnabled && !merchantChannel.IsmVisaEnabled)))
                    {
                        throw new PBLBusinessException(MwServerConstants.InvalidTerminalChannel);
                    }
                }
                // For a standard terminal of a non-UPG, non-MoMoPay merchant, the request moves to
                // the linked digital QR terminal. Trace: no link and optional, so the original
                // terminal is kept. No link and required, so it is set to null and rejected. A
                // link that resolves to nothing is also rejected.
                if (requestTerminal.TerminalTypeId != (int)TerminalTypes.UPGDigitalQR && !requestMerchant.IsUPG && !AllowCallUPG && !requestMerchant.IsMoMoPay)
                {
                    bool requestTerminalHasDigQRNodeId = requestTerminal.DigQRNodeId != null;

                    if (requestTerminal.DigQRNodeId != null)
                    {
                        requestTerminal = TerminalDBHelper.GetTerminal(requestTerminal.DigQRNodeId.GetValueOrDefault());
                    }

                    if (!IsNotRequiredDigitalQrTerminal && !requestTerminalHasDigQRNodeId)
                    {
                        requestTerminal = null;
                    }

                    if (requestTerminal == null)
                    {
                        throw new PBLSystemException(MwServerConstants.InvalidDigiQrTerminal);
                    }
                }
            }
        }

        public override void FillInternalRequest(T requestParameter)
        {
            InternalRequest = GetRequestForLog(requestParameter);
        }

        /// <summary>
        /// Writes a row only if there is internal text to log or an external request exists. Each
        /// payload is encrypted before storage, and CurrCommunicationLog is overwritten with the
        /// new row id. Calling GetResponseForLog here also stamps the internal response time.
        /// </summary>
        protected void LogCommunicationMessage(T request, R response)
        {
            if ((LogRequest && !string.IsNullOrWhiteSpace(InternalRequest)) || !string.IsNullOrWhiteSpace(ExternalRequest))
            {
                string InternalResponse = GetResponseForLog(response);

                CurrCommunicationLog = LogManager.LogCommunicationMessage(LogRequest && !string.IsNullOrWhiteSpace(InternalRequest) ? RC5DataEncryption.EncryptData(InternalRequest) : null,
                    LogRequest && !string.IsNullOrWhiteSpace(InternalResponse) ? RC5DataEncryption.EncryptData(InternalResponse) : null,
                    !string.IsNullOrWhiteSpace(ExternalRequest) ? RC5DataEncryption.EncryptData(ExternalRequest) : null,
                    !string.IsNullOrWhiteSpace(ExternalResponse) ? RC5DataEncryption.EncryptData(ExternalResponse) : null,
                    TransactionLogId,
                    CommunicationLogTerminalNodeId,
                    requestMerchant?.MerchantRefId,
                    MessageTypeId,
                    MessageFormatId,
                    0,
                    request.DateTimeLocalTrxn,
                    0,
                    RC5DataEncryption.EncryptData(GetType().Name),
                    InternalRequestLogDateTime,
                    InternalResponseLogDateTime,
                    ExternalRequestLogDateTime,
                    ExternalResponseLogDateTime,
                    PWMSTxnId);
            }
        }

        /// <summary>
        /// Picks the auth type and the secret key. A "Bearer " header means an API key with no
        /// secret. Any other header is a session token tied to a user, whose stored secure-hash key
        /// is used. No header with ClientId above 0 means channel auth, with the key taken later
        /// from the channel. Otherwise the merchant's stored key is decrypted. The secure hash is
        /// checked only when the SecureHashEnabled setting is on.
        /// </summary>
        public virtual void CheckRequestAuth(T request)
        {
            string authHeader = HttpContext.Current.Request.Headers[MwServerConstants.AuthorizationHeader];
            string secretKey = null;
            if (!string.IsNullOrWhiteSpace(authHeader))
            {
                if (authHeader.StartsWith("Bearer ", StringComparison.InvariantCultureIgnoreCase))
                {
                    RequestAuthType = AuthType.APIKey;
                }
                else
                {
                    // A header that matches no user is reported as a login from another session,
                    // not as a plain unauthorized error.
                    RequestUser = UserProfileDBHelper.GetUserProfileByApiAuthToken(authHeader);
                    if (RequestUser == null)
                        throw new PBLNotAuthorizedException(MwServerConstants.AnotherSessionLogin);

                    secretKey = UserProfileDBHelper.GetSecureHashKeyByUserId(RequestUser.UserId);

                    if (string.IsNullOrWhiteSpace(secretKey))
                    {
                        throw new PBLNotAuthorizedException(MwServerConstants.InvalidSecureHashKey);
                    }

                    // This check also extends or clears the token, so a successful call moves the
                    // session expiry forward.
                    if (!ValidateTokenExpiration(authHeader, secretKey))
                        throw new PBLNotAuthorizedException(MwServerConstants.SessionTokenExpired);

                    RequestAuthType = AuthType.CBOSessionTokenAuthorization;
                }
            }
            else if (request.ClientId > 0)
            {
                RequestAuthType = AuthType.ChannelId;
            }
            else
            {
                RequestAuthType = AuthType.MKey;

                Merchant requestedMerchant = null;
                if (long.TryParse(request.MerchantId, out long merchantId))
                {
                    requestedMerchant = MerchantDBHelper.GetMerchantByMerchantId(merchantId, false);
                }

                if (requestedMerchant == null || string.IsNullOrWhiteSpace(requestedMerchant.MerchantSecureKey))
                {
                    throw new PBLNotAuthorizedException(MwServerConstants.Unauthorized);
                }

                secretKey = RC4DataEncryption.DecryptData(requestedMerchant.MerchantSecureKey);
            }

            if (SysConfigurationManager.GetConfParamBool(ConfParameterConstants.SecureHashEnabled))
            {
                // A blank hash is rejected for every type except the API key, because bearer
                // tokens are checked with the identity service instead.
                if (string.IsNullOrWhiteSpace(request.SecureHash) && RequestAuthType != AuthType.APIKey)
                    throw new PBLNotAuthorizedException(MwServerConstants.SecureHashEmpty);

                ValidateRequestSecureHash(request, secretKey, CurrCommunicationLog, authHeader);
            }
        }

        /// <summary>
        /// If the token has not expired, its expiry slides to now plus TokenExpirationTimeLimit
        /// minutes, or 30 when the setting is missing. For example, a call at 10:00 with no setting
        /// moves expiry to 10:30. If it has expired, the stored token, expiry and key are cleared
        /// and false is returned. A non-numeric setting makes int.Parse throw.
        /// </summary>
        private bool ValidateTokenExpiration(string authHeader, string secretKey)
        {
            if (UserProfileDBHelper.IsUserApiTokenExpired(RequestUser.UserId, DateTime.Now) == false)
            {
                var expiresAt = DateTime.Now.AddMinutes(int.Parse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.TokenExpirationTimeLimit) ?? "30"));
                UserProfileDBHelper.UserApiLogin(RequestUser.UserId, authHeader, expiresAt, secretKey);
                return true;
            }
            else
            {
                UserProfileDBHelper.UserApiLogin(RequestUser.UserId, null, null, null);
                return false;
            }
        }

        /// <summary>
        /// Only ar maps to the Arabic culture. Every other language value falls back to English.
        /// </summary>
        protected System.Globalization.CultureInfo GetCulture(CUBELang lang)
        {
            if (lang == CUBELang.ar)
            {
                return new System.Globalization.CultureInfo(MwServerConstants.ArCulture);
            }

            return new System.Globalization.CultureInfo(MwServerConstants.EnCulture);
        }

        protected string GetErrorMessage(ErrorMessagesEnum messageKey)
        {
            return GetErrorMessage(messageKey, RequestLanguage);
        }

        /// <summary>
        /// Looks the enum name up in the ErrorMessages resources for the chosen culture. A missing
        /// or blank entry returns the enum name itself, so the caller always gets some text.
        /// </summary>
        protected string GetErrorMessage(ErrorMessagesEnum messageKey, CUBELang lang)
        {
            System.Globalization.CultureInfo culture = GetCulture(lang);

            var message = ErrorMessages.ResourceManager.GetObject(messageKey.ToString(), culture);

            if (message != null && !string.IsNullOrWhiteSpace(message.ToString()))
            {
                return message.ToString();
            }

            return messageKey.ToString();
        }

        /// <summary>
        /// Copies request state into the adapter, so it needs ValidateTerminalWithMerchant to have
        /// run. CommunicationLogId is whatever was last logged, which is 0 before the first log
        /// write. The merchant channel is fetched again instead of reusing the merchantChannel
        /// field.
        /// </summary>
        public void FillAdapterData(T request, MessagesAdapter adapt, HostsCommunicator dstHost)
        {
            adapt.CommunicationLogId = CurrCommunicationLog;
            adapt.Host = dstHost;
            adapt.TransactionMerchant = requestMerchant;
            adapt.TransactionTerminal = requestTerminal;
            FetchMerchantChannel fetchMerchantChannel = new FetchMerchantChannel();
            adapt.MerchantChannel = fetchMerchantChannel.ExecuteOperation(new FetchMerchantChannelReq { Merchant = requestMerchant });
            adapt.StoreId = dstHost.StoreId;
        }

        /// <summary>
        /// Registers a 3DS transaction. The request is hashed over merchant id and local date-time
        /// only, using the fixed 3DS key, and threeDSTrxn's own hash travels separately. It throws
        /// "3DS Server Error", with the server message appended when present, if there is no reply
        /// or the reply is unsuccessful. A successful reply with a TxnId of 0 or less returns 0.
        /// </summary>
        public long Create3DSTxn(T requestParameter, ThreeDSTrxn threeDSTrxn, Guid txnGuid, ThreeDSTxnStatus threeDSTxnStatus = ThreeDSTxnStatus.Created)
        {
            long tid = 0;
            // The caller's threeDSTrxn is changed. It gets the status and the plain request JSON
            // here, and that JSON is encrypted in place only after the server call succeeds.
            threeDSTrxn.OriginalRequest = JsonConvert.SerializeObject(requestParameter);
            threeDSTrxn.TxnStatus = (int)threeDSTxnStatus;

            CreateThreeDSTxnReq createThreeDSrequest = new CreateThreeDSTxnReq();
            createThreeDSrequest.MerchantID = requestParameter.MerchantId;
            createThreeDSrequest.DateTimeLocalTrxn = requestParameter.DateTimeLocalTrxn;
            var requestParameters = new Dictionary<string, string>();
            requestParameters.Add(MwServerConstants.MerchantId, createThreeDSrequest.MerchantID);
            requestParameters.Add(MwServerConstants.DateTimeLocalTrxn, createThreeDSrequest.DateTimeLocalTrxn);

            string data = ComposeData(requestParameters);
            string secureHash = SecureHash.GenerateSecureHash(data, MwServerConstants.ThreeDSSecretKey);

            createThreeDSrequest.TxnGuid = txnGuid;
            createThreeDSrequest.PaymentServerURL = threeDSTrxn.PaymentServerURL;
            createThreeDSrequest.Command = threeDSTrxn.Command;
            createThreeDSrequest.Gateway = threeDSTrxn.Gateway;
            createThreeDSrequest.MerchTxnRef = threeDSTrxn.MerchTxnRef;
            createThreeDSrequest.OrderInfo = threeDSTrxn.OrderInfo;
            createThreeDSrequest.ReturnURL = threeDSTrxn.ReturnURL;
            createThreeDSrequest.SecureHash = secureHash;
            createThreeDSrequest.SecureHashTxn = threeDSTrxn.SecureHash;
            createThreeDSrequest.SecureHashType = threeDSTrxn.SecureHashType;
            createThreeDSrequest.MerchantName = threeDSTrxn.MerchantName;
            createThreeDSrequest.GatewayType = threeDSTrxn.GatewayType.ToString();
            createThreeDSrequest.TxnStatus = (int)threeDSTxnStatus;
            createThreeDSrequest.ThreeDSId = threeDSTrxn.ThreeDSId;
            createThreeDSrequest.ReturnURL = threeDSTrxn.ReturnURL;
            createThreeDSrequest.ResponseURL = threeDSTrxn.ResponseURL;
            createThreeDSrequest.Currency = threeDSTrxn.Currency;
            createThreeDSrequest.Amount = threeDSTrxn.Amount;
            createThreeDSrequest.Version = threeDSTrxn.Version;
            createThreeDSrequest.MerchantAccount = threeDSTrxn.MerchantAccount;
            createThreeDSrequest.CardType = threeDSTrxn.CardType;
            createThreeDSrequest.AccessCode = threeDSTrxn.AccessCode;
            createThreeDSrequest.OriginalRequest = JsonConvert.SerializeObject(requestParameter);
            createThreeDSrequest.ThreeDSXID = threeDSTrxn.ThreeDSXID;
            createThreeDSrequest.Lang = threeDSTrxn.Lang;
            createThreeDSrequest.Is3ds2 = threeDSTrxn.Is3ds2;

            var response = ThreeDSCommunicator.Instance.SendRequest<CreateThreeDSTxnRes>(createThreeDSrequest, ThreeDSServerCommunicatorActions.CreateThreeDSTxn, RequestLanguage);

            if (response == null || response.Success != Framework.Definitions.SuccessEnum.Success)
            {
                string ErrorMessage = "3DS Server Error";
                if (response != null && !string.IsNullOrWhiteSpace(response.Message))
                    ErrorMessage = ErrorMessage + "::" + response.Message;
                throw new PBLSystemException(ErrorMessage);
            }

            if (response.Success == Framework.Definitions.SuccessEnum.Success && response.TxnId > 0)
            {
                tid = response.TxnId;
            }

            // On the failure path this line is never reached, so OriginalRequest stays as plain
            // JSON in the caller's object.
            threeDSTrxn.OriginalRequest = RC5DataEncryption.EncryptData(threeDSTrxn.OriginalRequest);
            return tid;
        }

        /// <summary>
        /// Decodes HTML entities, turns double-encoded script tags back into tags, decodes again,
        /// and passes the result to the AntiXSS fragment sanitizer so these tags reach it as markup
        /// instead of entities. Trace: "&amp;amp;lt;script&amp;amp;gt;" decodes to
        /// "&amp;lt;script&amp;gt;", which the replace turns into "&lt;script&gt;". A null input
        /// returns null.
        /// </summary>
        public static string GetStringSafe(string input)
        {
            var output = HttpUtility.HtmlDecode(input);

            if (output != null)
            {
                output = output.Replace("&lt;script&gt;", "<script>");
                output = output.Replace("&lt;/script&gt;", "</script>");

                return Sanitizer.GetSafeHtmlFragment(HttpUtility.HtmlDecode(output));
            }

            return null;
        }
    }
}
