/*
 * Checks an incoming card transaction request before it runs and caches what it looks up in
 * per-request fields for the later steps. Each validator catches its own exception, stores it in
 * validationEx, adds it to ListExceptionDetails and returns false. ValidateTransactionAmount is
 * the exception: it throws to its caller. ValidateTerminalWithMerchant fills the merchant,
 * terminal, channel and auto-batch fields and returns the bank id.
 * CheckTransactionRoutsWithUpdateHostId may rewrite the request's HostID from a card-prefix route.
 * The file also closes AddAutoSettlementTxnService over its concrete request and response types.
 */
using Common.Constants;
using Common.Constants.Resources;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.BankNotificationManagement;
using Common.Message.CubeMessages;
using Common.Message.IntegrationMessages;
using Common.Message.IntegrationMessages.CyberSource;
using Common.Message.IntegrationMessages.Invoice;
using Framework.Manager;
using HtmlSanitizationLibrary;
using MeezaDigitalIntegrationAdapter.QRParser;
using Newtonsoft.Json;
using PBL.Adapters;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using PBL.ISOEngine;
using PBL.Security;
using PBL.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Twilio;
using Common.Message.Framework.core;

namespace Framework.Core
{
    public partial class ExecuteTransaction<T, R> : CubeOperationBase<T, R>
         where T : ExecuteTransactionReq, new()
         where R : ExecuteTransactionRes, new()
    {
        /// <summary>
        /// Static, so every instance shares one generator, and its seed is a millisecond value from
        /// 0 to 999.
        /// </summary>
        static Random random = new Random(DateTime.Now.Millisecond);
        long currCommunicationLog = 0;
        private bool isRequestValid = false;
        /// <summary>
        /// Holds the exception from the most recent failed validator, so a later failure overwrites
        /// an earlier one.
        /// </summary>
        private Exception validationEx = null;
        /// <summary>
        /// Set by ValidateTerminalWithMerchant, either from the merchant id or, in UAT, from the
        /// UPG merchant id.
        /// </summary>
        private Merchant transactionMerchant = null;
        /// <summary>
        /// Set from the terminal profile's AutoBatch parameter. It stays false when the parameter
        /// is missing or blank, and Boolean.TryParse also writes false when the text is not "true"
        /// or "false".
        /// </summary>
        private bool isAutoBatch = false;
        private Terminal transactionTerminal = null;
        private TerminalMerchantBatch transactionBatch = null;
        private string orderKey = null;
        private string invoiceReference1 = null;
        private string invoiceReference2 = null;
        private string invoiceReference3 = null;
        private string InvoiceNumber = null;
        private string ExtraInformation = null;

        private long braroNiaRefNo = 0;
        private Transaction originalTrxn = null;
        private bool isMustReversal = false;
        private string MPGSAuthCode = string.Empty;
        private string StanForAutoBatch = null;
        Transaction currentTransaction = null;
        private string maskedCardNo = String.Empty;
        private string encryptedCardNo = String.Empty;
        private string plainCardNo = String.Empty;
        private int batchId = 0;
        /// <summary>
        /// Filled by ValidateTerminalWithMerchant and read there to require an invoice-cloud
        /// merchant for invoice notifications.
        /// </summary>
        FetchMerchantChannelRes merchantChannel = null;
        /// <summary>
        /// Takes the first six digits of the card number and asks for routes matching them, the
        /// bankId member and the merchant. If the first route names a positive host, it is written
        /// into the request's HostID. Otherwise the request keeps its own host.
        /// </summary>
        private void CheckTransactionRoutsWithUpdateHostId(T transaction, int merchantRefId)
        {
            string panFirst6 = string.Empty;

            // PAN takes precedence over track 2 data. For example, Track2Data
            // ";4111111111111111=2512" splits at '=' into ";4111111111111111", the leading ';' is
            // trimmed, and "411111" is used. Both paths need at least six characters before the
            // separator.
            if (!string.IsNullOrEmpty(transaction.PAN))
            {
                panFirst6 = transaction.PAN.Substring(0, 6);
            }
            else if (!string.IsNullOrWhiteSpace(transaction.Track2Data))
            {
                // Split by = if it exist, and remove the ; char if it exist in begining of string
                string realpan = transaction.Track2Data.Split('=')[0].TrimStart(';');
                // Get first 6 place of pan
                panFirst6 = realpan.Substring(0, 6);
            }

            // When neither PAN nor track 2 is present, no route lookup happens and HostID is left
            // untouched.
            if (!string.IsNullOrWhiteSpace(panFirst6))
            {
                var trxnRoutes = TransactionRouteDBHelper.GetTransactionRoutes(panFirst6, bankId, merchantRefId);

                if (trxnRoutes != null && trxnRoutes.Any())
                {
                    // Only the first route returned by the helper is used, so the helper's
                    // ordering decides which route wins.
                    var firstRoute = trxnRoutes.First();
                    // If we found route with host Id specified, Overwrite it to request
                    if (firstRoute.HostId > 0)
                        transaction.HostID = firstRoute.HostId.GetValueOrDefault();
                }
            }
        }

        /// <summary>
        /// Treats a second request with the same terminal and request date-time as a replay and
        /// rejects it with RequestAlreadyExecuted.
        /// </summary>
        private bool ValidateRequestReplay(string terminalId, string requestDateTime, long communicationLogId)
        {
            try
            {
                decimal terminalIdNo;
                // A terminal id that does not parse leaves terminalIdNo at 0, and the replay check
                // still runs with that value.
                decimal.TryParse(terminalId, out terminalIdNo);

                if (CommunicationLogDBHelper.CheckRequestReplay(terminalIdNo, requestDateTime))
                {
                    throw new PBLBusinessException(MwServerConstants.RequestAlreadyExecuted);
                }
            }
            catch (Exception ex)
            {
                // Same failure pattern as every validator here: remember the exception, log its
                // details, and report false rather than throwing.
                validationEx = ex;
                ListExceptionDetails.Add(new ExceptionDetails(ex));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Collects every missing or invalid field into one comma-separated list and throws once,
        /// so the caller learns all problems in a single error.
        /// </summary>
        private bool ValidateRequiredFields(ExecuteTransactionReq transaction, long communicationLogId)
        {
            try
            {
                StringBuilder message = new StringBuilder();

                if (!string.IsNullOrWhiteSpace(transaction.CurrencyCodeTrxn))
                {
                    // The comparison is on text, so the code must equal Id.ToString() exactly;
                    // "48" matches Id 48 but "048" does not. An empty currency code skips this
                    // check.
                    if (CacheManager.Instance.CurrencyList.All(x => x.Id.ToString() != transaction.CurrencyCodeTrxn))
                        message.Append("," + MwServerConstants.CurrencyCodeNotValid);
                }
                if (!string.IsNullOrWhiteSpace(transaction.SystemTraceNr) && transaction.SystemTraceNr.Length > 15)
                {
                    message.Append("," + MwServerConstants.STANExceedMaxLength);
                }

                if (string.IsNullOrWhiteSpace(transaction.CardAcceptorIDcode))
                {
                    message.Append("," + MwServerConstants.CardAcceptorIDcode);
                }
                if (string.IsNullOrWhiteSpace(transaction.CardAcceptorTerminalID))
                {
                    message.Append("," + MwServerConstants.CardAcceptorTerminalID);
                }
                if (string.IsNullOrWhiteSpace(transaction.DateTimeLocalTrxn))
                {
                    message.Append("," + MwServerConstants.DateTimeLocalTrxn);
                }
                if (string.IsNullOrWhiteSpace(transaction.MessageTypeID))
                {
                    message.Append("," + MwServerConstants.MessageTypeID);
                }
                if (string.IsNullOrWhiteSpace(transaction.ProcessingCode))
                {
                    message.Append("," + MwServerConstants.ProcessingCode);
                }
                // Requests to the Benefit host are never asked for a PAN here.
                if (transaction.HostID != BenefitConstants.BenefitHostId)
                {
                    // POS entry mode is left-padded to three digits before its first two are
                    // compared. For example, "12" becomes "012" and matches "01", so a PAN is
                    // needed, while "1" becomes "001" and does not. Web requests also need a PAN
                    // unless their processing code is in the exempt list, and PC170000 is exempt
                    // in every case.
                    if (((!string.IsNullOrWhiteSpace(transaction.POSEntryMode) && transaction.POSEntryMode.PadLeft(3, '0').Substring(0, 2) == "01") ||
                        (transaction.IsWebRequest && transaction.ProcessingCode != ProcessingCodeConstants.PC200000 && transaction.ProcessingCode != ProcessingCodeConstants.PC220000
                        && transaction.ProcessingCode != ProcessingCodeConstants.PC020000 && transaction.ProcessingCode != ProcessingCodeConstants.PC200200 && transaction.ProcessingCode != ProcessingCodeConstants.PC200300))
                        && transaction.ProcessingCode != ProcessingCodeConstants.PC170000
                        && string.IsNullOrWhiteSpace(transaction.PAN))
                    {
                        message.Append("," + MwServerConstants.PAN);
                    }
                }

                if ((transaction.NotifyOrderPayment) && string.IsNullOrWhiteSpace(transaction.OrderId))
                {
                    message.Append("," + MwServerConstants.OrderId);
                }

                // Presence of SecureHash is only required for non-web requests while the
                // SecureHashEnabled parameter is on. Its value is checked separately in
                // ValidateRequestSecureHash.
                if (!transaction.IsWebRequest)
                {
                    //Check secure Hash is enabled
                    if (SysConfigurationManager.GetConfParamBool(ConfParameterConstants.SecureHashEnabled))
                    {
                        //Check on SecureHash
                        if (string.IsNullOrWhiteSpace(transaction.SecureHash))
                        {
                            message.Append("," + MwServerConstants.SecureHash);
                        }
                    }
                }

                // Each entry was appended with a leading comma, so Trim(',') turns ",PAN,OrderId"
                // into "PAN,OrderId" for the error text.
                if (!string.IsNullOrWhiteSpace(message.ToString()))
                {
                    throw new PBLSystemException(string.Format(MwServerConstants.RequestFieldsRequiredError, message.ToString().Trim(',')));
                }


            }
            catch (Exception ex)
            {
                validationEx = ex;
                ListExceptionDetails.Add(new ExceptionDetails(ex));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a dictionary from eight request fields and composes them with ComposeData. It
        /// hashes the result with the terminal secret key and requires the request's SecureHash to
        /// match exactly; any difference fails as InvalidRequest.
        /// </summary>
        private bool ValidateRequestSecureHash(ExecuteTransactionReq transaction, long communicationLogId)
        {
            try
            {
                Dictionary<string, string> dicSecureHash = new Dictionary<string, string>();

                dicSecureHash.Add(MwServerConstants.AmountTrxn, transaction.AmountTrxn);
                dicSecureHash.Add(MwServerConstants.CardAcceptorTerminalID, transaction.CardAcceptorTerminalID);
                dicSecureHash.Add(MwServerConstants.CardAcceptorIDcode, transaction.CardAcceptorIDcode);
                dicSecureHash.Add(MwServerConstants.DateTimeLocalTrxn, transaction.DateTimeLocalTrxn);
                dicSecureHash.Add(MwServerConstants.MessageTypeID, transaction.MessageTypeID);
                dicSecureHash.Add(MwServerConstants.POSEntryMode, transaction.POSEntryMode);
                dicSecureHash.Add(MwServerConstants.ProcessingCode, transaction.ProcessingCode);
                dicSecureHash.Add(MwServerConstants.SystemTraceNr, transaction.SystemTraceNr);

                string composedData = ComposeData(dicSecureHash);

                string mySecureHash = string.Empty;

                try
                {
                    // A failure while generating the hash is logged and then replaced by
                    // SecureHashError. The outer catch logs that wrapper as well, so two detail
                    // entries are recorded.
                    mySecureHash = SecureHash.GenerateSecureHash(composedData, MwServerConstants.TerminalSecretKey);
                }
                catch (Exception ex)
                {
                    ListExceptionDetails.Add(new ExceptionDetails(ex));
                    throw new PBLSystemException(MwServerConstants.SecureHashError);
                }

                // This is an ordinal, case-sensitive string comparison, so a hash differing only
                // in letter case is rejected.
                if (transaction.SecureHash != mySecureHash)
                {
                    throw new PBLSystemException(MwServerConstants.InvalidRequest);
                }
            }
            catch (Exception ex)
            {
                validationEx = ex;
                ListExceptionDetails.Add(new ExceptionDetails(ex));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Resolves and checks the merchant, its channel, the terminal, their link and the bank,
        /// then reads the terminal's auto-batch setting. bankId is assigned only after every check
        /// passes, so a caller sees null whenever this returns false.
        /// </summary>
        private bool ValidateTerminalWithMerchant(ExecuteTransactionReq transaction, long communicationLogId, out long? bankId)
        {
            bankId = null;
            try
            {
                // Non-numeric ids make Convert.ToDecimal throw, which the catch below turns into a
                // false result.
                decimal terminalid = Convert.ToDecimal(transaction.CardAcceptorTerminalID);
                decimal merchantid = Convert.ToDecimal(transaction.CardAcceptorIDcode);

                transactionMerchant = MerchantDBHelper.GetMerchantByMerchantId(merchantid, false);

                // Only in UAT, an unknown merchant id is retried as a UPG merchant id. On a match,
                // the request's merchant and terminal ids are rewritten to the internal merchant
                // and its first UPOS terminal.
                if (PBL_App_GlobalResources.EnvironmentName == EnvironmentName.UAT.ToString() && transactionMerchant == null)
                {
                    transactionMerchant = UPGAccountDataDBHelper.GetMerchantByUPGMerchantId(transaction.CardAcceptorIDcode);

                    if (transactionMerchant != null)
                    {
                        var terminals = TerminalDBHelper.GetAllTerminalsByMerchantAndTerminalTypeName(transactionMerchant.MerchantRefId, TerminalTypes.UPOS);
                        terminalid = terminals.FirstOrDefault().TerminalId;
                        transaction.CardAcceptorIDcode = transactionMerchant.MerchantId.ToString();
                        transaction.CardAcceptorTerminalID = terminalid.ToString();
                    }
                }
                if (transactionMerchant == null)
                {
                    throw new PBLSystemException(MwServerConstants.MerchantNotExistsError);
                }

                FetchMerchantChannel fetchMerchantChannels = new FetchMerchantChannel();
                merchantChannel = fetchMerchantChannels.ExecuteOperation(new FetchMerchantChannelReq() { Merchant = transactionMerchant });

                // Invoice-cloud notifications and order payment notifications are only allowed for
                // merchants whose channel is invoice cloud.
                if ((transaction.IsICNotify || transaction.NotifyOrderPayment) && !merchantChannel.IsInvoiceCloud)
                    throw new PBLBusinessException(MwServerConstants.MerchantNotInvoice);

                transactionTerminal = TerminalDBHelper.GetTerminalByTerminalId(terminalid);

                if (transactionTerminal == null)
                {
                    throw new PBLSystemException(MwServerConstants.TerminalNotExistsError);
                }

                // Only terminals flagged for card transactions may carry this request.
                if (!transactionTerminal.IsCard)
                    throw new PBLBusinessException(MwServerConstants.InvalidTerminalChannel);

                //For web request validate terminal is VPOS terminal and merchant has enabled VPOS
                if (transaction.IsWebRequest && transactionTerminal.TerminalTypeId == (int)Common.Constants.TerminalTypes.VPOS)
                {
                    // A web request on a VPOS terminal needs VPOS enabled on both the merchant and
                    // its bank's configuration.
                    var bankConfiguration = CacheManager.Instance.GetBankConfiguration(transactionMerchant.BankId.GetValueOrDefault());
                    if (!(transactionMerchant.VPOSEnabled && bankConfiguration.VPOSEnabled))
                        throw new PBLBusinessException(MwServerConstants.InvalidVPOSConfiguration);
                }

                // The terminal and merchant must be linked through the terminal's node, or the
                // request is refused as TerminalNotMerchant.
                TerminalMerchant transactionTerminalMerchant = TerminalMerchantDBHelper.GetTerminalMerchantByNodeId(transactionTerminal.NodeId, transactionMerchant.MerchantRefId);

                if (transactionTerminalMerchant == null)
                {
                    throw new PBLSystemException(MwServerConstants.TerminalNotMerchant);
                }

                if (!transactionMerchant.BankId.HasValue)
                    throw new PBLSystemException(MwServerConstants.InvalidMerchantBank);

                bankId = transactionMerchant.BankId;
                // A terminal without a configuration profile is looked up with profile id 0.
                int terminalProfile_id = transactionTerminal.ConfigurationProfile_Id ?? 0;
                ConfigurationProfileParamter isAutoBatchParam = ConfigurationProfileParamtersDBHelper.GetConfigurationProfileParamter(terminalProfile_id, Common.Constants.ConfigParametersEnum.AutoBatch);

                if (isAutoBatchParam != null && !string.IsNullOrWhiteSpace(isAutoBatchParam.ParamterValue))
                {
                    Boolean.TryParse(isAutoBatchParam.ParamterValue, out isAutoBatch);
                }

            }
            catch (Exception ex)
            {
                validationEx = ex;
                ListExceptionDetails.Add(new ExceptionDetails(ex));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike the validators above, this throws AmountNotValid directly, so the caller must
        /// catch it. It expects ProcessingCode and MessageTypeID to be non-null.
        /// </summary>
        private void ValidateTransactionAmount(ExecuteTransactionReq transaction)
        {
            // The parsed value is discarded; only whether AmountTrxn parses as a whole number
            // matters. For example, a sale with "1000" passes, while "10.00" fails unless its
            // processing code or message type is exempt.
            int amount = 0;
            //For balance inquiry set amount = 0, For reversal no amount validation is requried
            if (!transaction.ProcessingCode.Equals(ProcessingCodeConstants.PC020000) && !transaction.ProcessingCode.Equals(ProcessingCodeConstants.PC002000)
                 && !transaction.ProcessingCode.Equals(ProcessingCodeConstants.PC220000) && !transaction.ProcessingCode.Equals(ProcessingCodeConstants.PC920000)
                 && !transaction.ProcessingCode.Equals(ProcessingCodeConstants.PC960000) && !transaction.ProcessingCode.Equals(ProcessingCodeConstants.PC990000)
                 && !transaction.ProcessingCode.Equals(ProcessingCodeConstants.PC510000) && !transaction.ProcessingCode.Equals(ProcessingCodeConstants.PC310000)
                 && !transaction.ProcessingCode.Equals(ProcessingCodeConstants.PC700000) && !transaction.ProcessingCode.Equals(ProcessingCodeConstants.PC340000)
                 && !transaction.MessageTypeID.Equals(MessageTypeConstants.MT0800) && !transaction.MessageTypeID.Equals(MessageTypeConstants.MT0400)
                 && !int.TryParse(transaction.AmountTrxn, out amount))
            {
                throw new PBLSystemException(MwServerConstants.AmountNotValid);
            }
        }
    }

    /// <summary>
    /// Fixes the generic AddAutoSettlementTxnService to the auto-settlement request and response
    /// types so it can be used without type arguments.
    /// </summary>
    public class AddAutoSettlementTxnService : AddAutoSettlementTxnService<AddAutoSettlementTransactionServiceReq, AddAutoSettlementTransactionServiceRes>
    { }
}
