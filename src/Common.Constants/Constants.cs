/*
 * Adds more members to the partial constant classes: HTTP header and media type names, culture
 * names, limit and funds messages, SMS gateway formats and request templates, audit message
 * formats and the configuration keys for mail, SMS and refund settings. It also declares small
 * standalone classes and enums for access keys, processing code values, notification types and
 * identification types. Every value is a compile-time constant, so code that uses one gets the
 * literal built in.
 */
namespace Common.Constants
{
    public static partial class MwServerConstants
    {
        public const string AcceptLanguageHeader = "Accept-Language";
        /// <summary>
        /// Both are .NET culture names of the form language-region, as CultureInfo accepts them.
        /// </summary>
        public const string ArCulture = "ar-EG";
        public const string EnCulture = "en-US";
        public const string ContentType = "Content-Type";
        public const string ApplicationJson = "application/json";
        public const string ApplicationXml = "application/xml";
        public const string SUCCESS = "SUCCESS";
        public const string EmailToMissing = "Email address to send to is missing.";
        public const string MessageBodyMissing = "Message body is missing.";
        public const string SendMessageError = "Failed to send the message.";
        public const string InsufficientFunds = "Insufficient funds.";
        public const string InvalidTransactionRefundAmount = "Refund amount is greater than the transaction amount.";
        public const string InvalidTransactionMultiRefundAmount = "Total refunded amount would be greater than the transaction amount.";
        public const string MerchantMaxBalanceLimitExceeded = "Merchant maximum balance limit exceeded.";
        public const string MinTransactionLimit = "Transaction amount is below the minimum transaction limit.";
        public const string MaxTransactionLimit = "Transaction amount is above the maximum transaction limit.";
        public const string ReachedMaxCountTransactionDaily = "Reached the maximum count of transactions for today.";
        public const string ReachedMaxAmountTransactionDaily = "Reached the maximum amount of transactions for today.";
        public const string ReachedMaxAmountTransactionMonthly = "Reached the maximum amount of transactions for this month.";
        public const string ReachedMaxBalanceAgg = "Reached the aggregator's maximum balance.";
        public const string ReachedMaxAmountM2MTransactionDaily = "Reached the maximum amount of M2M transactions for today.";
        public const string ReachedMaxAmountM2MTransactionMonthly = "Reached the maximum amount of M2M transactions for this month.";
        public const string ReachedMaxAmountATMCashOutTransactionDaily = "Reached the maximum amount of ATM cash-out transactions for today.";
        public const string ReachedMaxAmountATMCashOutTransactionMonthly = "Reached the maximum amount of ATM cash-out transactions for this month.";
        /// <summary>
        /// Three placeholders: (7, 400, "text") gives "Twilio error 7, status 400: text".
        /// </summary>
        public const string TwilioSMSErrorFormat = "Twilio error {0}, status {1}: {2}";
        public const string VodafoneSMSErrorFormat = "SMS gateway answered {0}: {1}";
        /// <summary>
        /// Starts with "?" and carries its own query names. string.Format inserts each value as
        /// given and does no URL encoding, so a message holding "&amp;" or "=" must be encoded
        /// first or it splits the query.
        /// </summary>
        public const string SmartSMSGateWayTemplate = "?username={0}&password={1}&sender={2}&to={3}&message={4}&date={5}";
        /// <summary>
        /// From AccountId down, each value equals its member name.
        /// </summary>
        public const string AccountId = "AccountId";
        public const string Password = "Password";
        public const string SenderName = "SenderName";
        public const string ReceiverMSISDN = "ReceiverMSISDN";
        public const string SMSText = "SMSText";
        public const string Amount = "Amount";
        public const string Currency = "Currency";
        public const string DateTimeLocalTrxn = "DateTimeLocalTrxn";
        public const string MerchantId = "MerchantId";
        public const string TerminalId = "TerminalId";
    }

    public static partial class MiGSConstants
    {
        /// <summary>
        /// Six placeholders in order: account id {0}, password {1}, secure hash {2}, sender {3},
        /// receiver {4} and text {5}. Values go in without XML escaping, so text with "&lt;" or
        /// "&amp;" must be escaped first.
        /// </summary>
        public const string MessaageTemplate = "<SubmitSMSRequest><AccountId>{0}</AccountId><Password>{1}</Password><SecureHash>{2}</SecureHash><SMSList><SenderName>{3}</SenderName><ReceiverMSISDN>{4}</ReceiverMSISDN><SMSText>{5}</SMSText></SMSList></SubmitSMSRequest>";
    }

    public static class AMSConstants
    {
        /// <summary>
        /// Uses {0} to {12} and the balance message {0} to {13}. string.Format throws
        /// FormatException when fewer arguments are passed than the highest index needs, so the
        /// argument lists must match these counts.
        /// </summary>
        public const string AMSTransactionAuditMessage = "TxnId: {0}, Action: {1}, AMSTransactionId: {2}, TerminalId: {3}, MerchantId: {4}, Account: {5}, TransactionType: {6}, Amount: {7}, MDR: {8}, ConvFees: {9}, AcqFees: {10}, NetAmount: {11}, MerchantRefId: {12}";
        public const string AMSBalanceAuditMessage = "TxnId: {0}, Action: {1}, AMSTransactionId: {2}, TerminalId: {3}, MerchantId: {4}, Account: {5}, TransactionType: {6}, Amount: {7}, MDR: {8}, ConvFees: {9}, AcqFees: {10}, NetAmount: {11}, Old Balance: {12}, New Balance: {13}";
        /// <summary>
        /// Four placeholders: action, merchant ref id, then the old and new maximum balance limit.
        /// </summary>
        public const string AMSBalanceLimitAuditMessage = "Action: {0}, MerchantRefId: {1}, Old Max Balance Limit: {2}, New Max Balance Limit: {3}";
    }

    public static partial class ConfParameterConstants
    {
        /// <summary>
        /// Each key equals its member name.
        /// </summary>
        public const string RC4EncryptionKey = "RC4EncryptionKey";
        public const string RC5EncryptionKey = "RC5EncryptionKey";
        public const string DefaultCurrency = "DefaultCurrency";
        public const string MaintenanceMode = "MaintenanceMode";
        public const string SettlementMode = "SettlementMode";
        public const string ActiveSMSApi = "ActiveSMSApi";
        public const string CheckBalanceForBACC = "CheckBalanceForBACC";
        public const string CubePwmsChannelId = "CubePwmsChannelId";
        public const string CubePwmsSecretKey = "CubePwmsSecretKey";
        public const string DefaultAddedHourToTimezoneUTC = "DefaultAddedHourToTimezoneUTC";
        public const string FromAddress = "FromAddress";
        public const string IvasSMSEmail = "IvasSMSEmail";
        public const string IvasSMSpassword = "IvasSMSpassword";
        public const string IvasServiceUrl = "IvasServiceUrl";
        public const string MailFrom = "MailFrom";
        public const string NPGSMSPassword = "NPGSMSPassword";
        public const string NPGSMSServiceUrl = "NPGSMSServiceUrl";
        public const string NPGSMSUsername = "NPGSMSUsername";
        public const string NotAllowedForPts = "NotAllowedForPts";
        public const string SendEmailSMTPHost = "SendEmailSMTPHost";
        public const string SendEmailSMTPPort = "SendEmailSMTPPort";
        public const string SendEmailWithEnableSSL = "SendEmailWithEnableSSL";
        public const string SendEmailsmtpPassword = "SendEmailsmtpPassword";
        public const string SendEmailsmtpUserName = "SendEmailsmtpUserName";
        public const string SmartSMSGatewayPassword = "SmartSMSGatewayPassword";
        public const string SmartSMSGatewaySenderId = "SmartSMSGatewaySenderId";
        public const string SmartSMSGatewayServiceUrl = "SmartSMSGatewayServiceUrl";
        public const string SmartSMSGatewayUsername = "SmartSMSGatewayUsername";
        public const string TakeMDRWithRefund = "TakeMDRWithRefund";
        public const string TwilioAccountSID = "TwilioAccountSID";
        public const string TwilioAuthToken = "TwilioAuthToken";
        public const string TwilioFromNumber = "TwilioFromNumber";
        public const string UpgServiceUrl = "UpgServiceUrl";
        public const string UpgSetSenderNameByBank = "UpgSetSenderNameByBank";
        public const string UpgSmsSenderName = "UpgSmsSenderName";
        public const string VodafoneSMSAccountId = "VodafoneSMSAccountId";
        public const string VodafoneSMSPassword = "VodafoneSMSPassword";
        public const string VodafoneSMSSenderName = "VodafoneSMSSenderName";
        public const string VodafoneSecretKey = "VodafoneSecretKey";
        public const string VodafoneServiceUrl = "VodafoneServiceUrl";
    }

    public static partial class MessageTypeConstants
    {
        /// <summary>
        /// These three codes join the message type strings above, each four digits with a leading
        /// zero.
        /// </summary>
        public const string MT0320 = "0320";
        public const string MT0500 = "0500";
        public const string MT0800 = "0800";
    }

    public static partial class PBLConstants
    {
        /// <summary>
        /// Kept as a three-digit string, so it is compared as text, not as a number.
        /// </summary>
        public const string EGPCurrencyCode = "818";
    }

    public static class AccessKey
    {
        public const string Email = "Email";
        public const string SMS = "SMS";
    }

    public static class ProcessingCode
    {
        /// <summary>
        /// Only Purchase and Refund set values. IsRefund follows Refund as 21 and ReportedState is
        /// 22.
        /// </summary>
        public enum Transaction
        {
            Purchase = 0,
            Refund = 20,
            IsRefund,
            ReportedState,
        }
    }

    public static class MOMOPayNotificationConstants
    {
        public enum MOMOPayNotificationType
        {
            /// <summary>
            /// proxy is 0 and cellcast 1. Their lower-case spellings are what ToString() gives.
            /// </summary>
            proxy,
            cellcast,
        }
    }

    public static class TahweelConstants
    {
        public enum IdentificationType
        {
            /// <summary>
            /// Starts at 1, so 0 is not a valid identification type.
            /// </summary>
            NationalId = 1,
            Passport = 2,
        }
    }
}
