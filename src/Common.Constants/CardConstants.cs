/*
 * Holds the card middleware's fixed values: request field names, message texts and format strings,
 * message type and processing codes, host ids, configuration parameter keys, and the enums for
 * transaction types, channels, statuses and communicator actions. Most classes here are partial
 * and get more members from the other constants files, so a member name must be unique across
 * every part of its class. Only the two secret-key properties run code. Each access calls
 * SysConfigurationManager.GetConfParameterValue with the matching ConfParameterConstants key, and
 * the property itself stores nothing.
 */
namespace Common.Constants
{
    public static partial class MwServerConstants
    {
        /// <summary>The key terminals sign their requests with (configuration parameter TerminalSecretKey).</summary>
        public static string TerminalSecretKey => global::Framework.Manager.SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.TerminalSecretKey);
        /// <summary>The key of the tokenization service's secure hash (configuration parameter TokenizationSecretKey).</summary>
        public static string TokenizationSecretKey => global::Framework.Manager.SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.TokenizationSecretKey);

        /// <summary>
        /// From here to MwtxConnected, each value is spelled exactly like its own member name.
        /// Renaming a member therefore does not change the string, and editing a string does not
        /// rename the member.
        /// </summary>
        public const string AmountTrxn = "AmountTrxn";
        public const string CardAcceptorIDcode = "CardAcceptorIDcode";
        public const string CardAcceptorTerminalID = "CardAcceptorTerminalID";
        public const string MessageTypeID = "MessageTypeID";
        public const string POSEntryMode = "POSEntryMode";
        public const string ProcessingCode = "ProcessingCode";
        public const string SystemTraceNr = "SystemTraceNr";
        public const string SecureHash = "SecureHash";
        public const string PAN = "PAN";
        public const string OrderId = "OrderId";
        public const string TxState = "TxState";
        public const string MwtxConnected = "MwtxConnected";
        /// <summary>
        /// Composite format with one placeholder: string.Format(ErrorTicketFormat, 42) gives
        /// "Ticket 42".
        /// </summary>
        public const string ErrorTicketFormat = "Ticket {0}";
        /// <summary>
        /// The {0} takes the missing names already joined, for example "PAN, OrderId" gives
        /// "Required fields are missing: PAN, OrderId".
        /// </summary>
        public const string RequestFieldsRequiredError = "Required fields are missing: {0}";
        public const string CurrencyCodeNotValid = "CurrencyCodeTrxn is not valid";
        public const string STANExceedMaxLength = "SystemTraceNr exceeds its maximum length";
        public const string InvalidRequest = "Invalid request.";
        public const string SecureHashError = "The secure hash could not be computed.";
        public const string RequestAlreadyExecuted = "The request was already executed.";
        public const string RequestError = "The request could not be processed.";
        public const string MerchantNotExistsError = "The merchant does not exist.";
        public const string TerminalNotExistsError = "The terminal does not exist.";
        public const string TerminalNotMerchant = "The terminal does not belong to the merchant.";
        public const string InvalidMerchantBank = "The merchant has no bank.";
        public const string InvalidTerminalChannel = "The terminal is not a card terminal.";
        public const string InvalidVPOSConfiguration = "The merchant is not enabled for VPOS.";
        public const string MerchantNotInvoice = "The merchant is not enabled for InvoiceCloud.";
        public const string InvalidBatch = "Invalid batch.";
        public const string NoBatchTransactions = "The batch has no transactions.";
        public const string InvalidSTAN = "Invalid STAN.";
        public const string AmountNotValid = "AmountTrxn is not valid.";
        public const string LimitedExceeded = "Limit exceeded.";
        public const string RefusedFromDecisionManager = "Refused by the decision manager.";
        public const string InvalidMotoFlag = "Invalid MOTO flag.";
        public const string IssuerInoperative = "Issuer inoperative.";
        public const string NPSNotConnect = "NPS is not connected.";
        public const string NPGNotConnect = "NPG is not connected.";
        public const string HostNotExist = "The host does not exist.";
        public const string HostError = "The host answered with an error.";
        public const string HostNotEnabledBankError = "The host is not enabled for the bank.";
        public const string HostOrderError = "No host order is set for the bank.";
        public const string MPGSNotExist = "The merchant has no MPGS account.";
        public const string CyberSourceNotExist = "The merchant has no CyberSource account.";
        public const string CyberSourceInvalidDecisionManager = "The decision manager could not be reached.";
        public const string EPGNotExist = "The merchant has no EPG account.";
        public const string ErrorInReadingMessageFromServer = "Error in reading the message from the server.";
        public const string ServerConnectionError = "Could not connect to the server.";
        /// <summary>
        /// With an OrderStatus as the argument, string.Format uses its name: OrderStatus.Canceled
        /// gives "Invalid order status: Canceled".
        /// </summary>
        public const string InvalidOrder = "Invalid order status: {0}";
        public const string TransactionNotFound = "Transaction not found.";
        public const string ApprovalCodeError = "Approval code error";
        public const string ResponseCodeError = "Response code error";
        public const string RRNError = "RRN error";
        public const string GPSLocationError = "GPS location error";
        /// <summary>
        /// {0} is the base and {1} the receipt id: ("base", "15") gives "base/Receipt/15", and
        /// ReceiptShortURLFormat gives "base/r/15". No slash is trimmed, so a base ending in "/"
        /// yields "//".
        /// </summary>
        public const string ReceiptLongURLFormat = "{0}/Receipt/{1}";
        public const string ReceiptShortURLFormat = "{0}/r/{1}";
    }

    public static partial class MiGSConstants
    {
        public const string SuccessActionCode = "00";
        /// <summary>
        /// MTID holds the same text as MessageTypeConstants.MT0200. The four codes after it match
        /// PC200000, PC020000, PC200300 and PC220000 of ProcessingCodeConstants. They are separate
        /// literals, so changing one copy leaves the other as it was.
        /// </summary>
        public const string MTID = "0200";
        public const string refundPC = "200000";
        public const string voidPC = "020000";
        public const string saleCapture = "200300";
        public const string VoidsaleAuth = "220000";
        public const string MerchantNotAllowedFor3DS = "The merchant is not allowed a sale without 3-D Secure.";
        /// <summary>
        /// Each token is its member name wrapped in braces, for example AMT holds "{AMT}".
        /// </summary>
        public const string CRD = "{CRD}";
        public const string CUR = "{CUR}";
        public const string AMT = "{AMT}";
        public const string MN = "{MN}";
        public const string MID = "{MID}";
        public const string RN = "{RN}";
        public const string BN = "{BN}";
        public const string DT = "{DT}";
        public const string RL = "{RL}";
    }

    public static partial class ConfParameterConstants
    {
        /// <summary>
        /// TerminalSecretKey and TokenizationSecretKey are the keys the MwServerConstants
        /// properties pass to the configuration manager. Changing either string changes which
        /// parameter those properties read.
        /// </summary>
        public const string TerminalSecretKey = "TerminalSecretKey";
        public const string TokenizationSecretKey = "TokenizationSecretKey";
        public const string SecureHashEnabled = "SecureHashEnabled";
        public const string TokenizationEnabled = "TokenizationEnabled";
        public const string DCCHostId = "DCCHostId";
        public const string SendOrderNotificationToMerchant = "SendOrderNotificationToMerchant";
        public const string BraroNiaRoot = "BraroNiaRoot";
        public const string NPGListnerEnabled = "NPGListnerEnabled";
    }

    public static partial class MessageTypeConstants
    {
        /// <summary>
        /// The string codes keep their leading zero and four digits. The int constants below do
        /// not: int.Parse("0200") gives 200, which equals MT200, while "0200" never equals "200" as
        /// a string.
        /// </summary>
        public const string MT0100 = "0100";
        public const string MT0200 = "0200";
        public const string MT0220 = "0220";
        public const string MT0400 = "0400";
        public const string MT0904 = "0904";
        public const string MT1100 = "1100";
        public const string MT1200 = "1200";
        public const string MT1220 = "1220";
        public const string MT1400 = "1400";
        public const string MT1420 = "1420";
        public const string MT1430 = "1430";
        public const int MT200 = 200;
        public const int MT220 = 220;
        public const int MT600 = 600;
        public const int MT700 = 700;
    }

    public static partial class PBLConstants
    {
        public const int TerminalActiveStatus = 1;
    }

    /// <summary>
    /// Each name is "PC" plus its six-digit value. Codes are kept as strings because as ints
    /// "000000" and "002000" would shrink to 0 and 2000 and lose their width.
    /// </summary>
    public static class ProcessingCodeConstants
    {
        public const string PC000000 = "000000";
        public const string PC002000 = "002000";
        public const string PC020000 = "020000";
        public const string PC170000 = "170000";
        public const string PC200000 = "200000";
        public const string PC200100 = "200100";
        public const string PC200200 = "200200";
        public const string PC200300 = "200300";
        public const string PC220000 = "220000";
        public const string PC310000 = "310000";
        public const string PC340000 = "340000";
        public const string PC510000 = "510000";
        public const string PC700000 = "700000";
        public const string PC920000 = "920000";
        public const string PC960000 = "960000";
        public const string PC970000 = "970000";
        public const string PC990000 = "990000";
    }

    public static class BenefitConstants
    {
        /// <summary>
        /// Host ids are plain ints; the three here (99, 3 and 4) are all distinct.
        /// </summary>
        public const int BenefitHostId = 99;
    }

    public static class NPSConstants
    {
        public const int NPSHostId = 3;
        /// <summary>
        /// string.Format(UcafMessage, "abc") gives "UCAF:abc", with no space after the colon.
        /// </summary>
        public const string UcafMessage = "UCAF:{0}";
    }

    public static class NPGConstants
    {
        public const int NPGHostId = 4;
    }

    public static class MPGSConstants
    {
        public const string MerchantNotAllowedAuthCapture = "The merchant is not allowed auth-capture.";
        public const string MerchantNotAllowedPurchase = "The merchant is not allowed a purchase.";
        public const string MPGSTransactionNotFound = "The MPGS transaction was not found.";

        /// <summary>
        /// Explicit values from 1, so default(TransactionType) is 0 and matches no member.
        /// </summary>
        public enum TransactionType
        {
            Purchase = 1,
            Authorization = 2,
            AuthorizeTransaction = 3,
            Refund = 4,
            Void = 5,
            ManageOrder = 6,
        }
    }

    public static class CyberSourceConstants
    {
        /// <summary>
        /// No values are set, so Authorization is 0 and Verification is 12. Inserting a member
        /// before the end renumbers every member after it.
        /// </summary>
        public enum TrasnactionType
        {
            Authorization,
            CaptureAuthorization,
            DecisionManager,
            FullReversalVoidAuthorization,
            RefundSale,
            RefundVoid,
            TimeOutReversel,
            Void,
            VoidSale,
            VoidVoid,
            payerAuthValidation,
            Reversed,
            Verification,
        }
    }

    public static class EPGConstants
    {
        /// <summary>
        /// Numbered from 0 in order, SessionCreation 0 through Void 5.
        /// </summary>
        public enum TrasnactionType
        {
            SessionCreation,
            SessionResult,
            SaleWithout3dSecure,
            SaleWithResultIndicator,
            Refund,
            Void,
        }
    }

    public static class ADCBTouchPointConstants
    {
        /// <summary>
        /// Sale is 0, Refund 1 and BALANCE 2. BALANCE's upper-case spelling is what ToString()
        /// gives.
        /// </summary>
        public enum TrasnactionType
        {
            Sale,
            Refund,
            BALANCE,
        }
    }

    public static partial class BankNotificationManagementConstants
    {
        public const string SendReceipt = "SendReceipt";
    }

    public static class PushPaymentOrderEnums
    {
        /// <summary>
        /// Starts at 1, so an unset PushOrderStatus field holds 0, which is none of these.
        /// </summary>
        public enum PushOrderStatus
        {
            New = 1,
            Completed = 2,
            Cancelled = 3,
        }
    }

    /// <summary>
    /// Each action string equals its member name.
    /// </summary>
    public static class TokenizationCommunicatorActions
    {
        public const string CreateToken = "CreateToken";
        public const string GetToken = "GetToken";
        public const string GetPaymentToken = "GetPaymentToken";
    }

    /// <summary>The transaction type codes of the TransactionTypes table that the card jobs name.</summary>
    public static class TransactionType
    {
        /// <summary>
        /// Sales is another name for Sale, and TouchPointsRefund has the same value as Refund, so
        /// neither can be told apart from its twin. Sale 1, Refund 2 and Auth 20 have the same
        /// numbers as TransactionTypeEnum.Sale, Refund and Authorization.
        /// </summary>
        public const int Sale = 1;
        public const int Sales = Sale;
        public const int Refund = 2;
        public const int Auth = 20;
        public const int TouchPointsRefund = 2;
    }

    /// <summary>
    /// PreAuthorization and Authorization are both 20, so equality and switch cannot tell them
    /// apart, and ToString() on 20 may give either name.
    /// </summary>
    public enum TransactionTypeEnum
    {
        Sale = 1,
        Void = 3,
        PreAuthorization = 20,
        Authorization = 20,
        Refund = 2,
        Online_Refund = 16,
        RefundV = 17,
        OfflineRefund = 18,
        PreAuthorizationVoidC = 21,
        PreAuthorizationVoidD = 22,
    }

    /// <summary>
    /// Refund 2, Void 3, OfflineRefund 18 and PreAuthorization 20 carry the same numbers as in
    /// TransactionTypeEnum, so a cast between the two keeps those names. OrderRefund 17 lands on
    /// RefundV. ChargeBack 19 and CancelPreAuthorizationCompletion 23 have no member there.
    /// </summary>
    public enum OperationEnum
    {
        Refund = 2,
        Void = 3,
        OrderRefund = 17,
        OfflineRefund = 18,
        ChargeBack = 19,
        PreAuthorization = 20,
        CancelPreAuthorizationCompletion = 23,
    }

    /// <summary>
    /// None is 0, so default(RoutingResult) is None.
    /// </summary>
    public enum RoutingResult
    {
        None,
        Incorrect,
        HostNotAvailible,
    }

    /// <summary>
    /// Undefined is 0, so an unset channel reads as Undefined. The other values run from 1 to 18
    /// without gaps.
    /// </summary>
    public enum TransactionChannel
    {
        Undefined = 0,
        POS = 1,
        Web = 2,
        MPOS = 3,
        Mobile = 4,
        ATM_API = 5,
        CSM_API = 6,
        CUBE = 7,
        Card = 8,
        Ecommerce = 9,
        MobileApp = 10,
        MOMOPay = 11,
        AMS = 12,
        Phone = 13,
        OPS_TAHWEEL = 14,
        OPS_NPS = 15,
        OPS_MmgVisa = 16,
        OPS_VisaMC = 17,
        VirtualPOS = 18,
    }

    /// <summary>
    /// APPROVED is 0, so default(MWActionCodes), and so any field never assigned, reads as
    /// APPROVED.
    /// </summary>
    public enum MWActionCodes
    {
        APPROVED = 0,
        PENDING_PRINT = 1,
        PENDING_IGNORE = 2,
        DECLINED_IGNORE = 3,
        CANCEL_BY_USER = 4,
        SETTLEMENT_PENDING = 5,
    }

    public enum TxnNotificationStatus
    {
        None = 0,
        NoNotification = 1,
        Notified = 2,
        FailedNotification = 3,
        ExpiredNotification = 4,
    }

    public enum TransactionFeeType
    {
        Fee = 1,
        Tip = 2,
    }

    /// <summary>
    /// TxnSource and RefundSource number on their own. RefundSource.CUBE is 2 while
    /// TransactionChannel.CUBE is 7, so a cast between these enums does not keep the meaning.
    /// </summary>
    public enum TxnSource
    {
        POS = 1,
        Web = 2,
    }

    public enum RefundSource
    {
        Portal = 1,
        CUBE = 2,
        NPG = 3,
    }

    public enum ConfigParametersEnum
    {
        AutoBatch = 1,
    }

    /// <summary>
    /// DigiQR is 5, the number TerminalTypes gives VPOS, so casting DigiQR to TerminalTypes names
    /// it VPOS.
    /// </summary>
    public enum TerminalTypesEnum
    {
        DigiQR = 5,
    }

    /// <summary>
    /// The values have gaps: 3 or 4 cast to EntryMode is not a member, and Enum.IsDefined returns
    /// false for it.
    /// </summary>
    public enum EntryMode
    {
        Manual = 1,
        Magnetic = 2,
        Chip = 5,
        Contactless = 7,
        ECommerce = 81,
    }

    public enum ResponseCodes
    {
        Approved = 0,
    }

    public enum MessageTypeLookup
    {
        RequestTransaction = 1,
        ResponseTransaction = 2,
    }

    /// <summary>The names of the secure hash's parameters.</summary>
    public enum SecureHashKeys
    {
        MobileNumber,
        InitiatedTransactionId,
        transactionId,
        ChannelId,
        Amount,
        MID,
    }

    /// <summary>
    /// Created shares 1 with Pending and Confirm shares 2 with AwaitingConfirmation. For those
    /// numbers ToString() may give either name, and Notified 4 and Canceled 5 follow.
    /// </summary>
    public enum OrderStatus
    {
        Pending = 1,
        AwaitingConfirmation = 2,
        Completed = 3,
        Created = Pending,
        Confirm = AwaitingConfirmation,
        Notified = 4,
        Canceled = 5,
    }

    public enum ReportedStates
    {
        NotSent = 0,
        Sent = 1,
    }

    public enum InvoicePaymentMethod
    {
        Card = 1,
    }

    public enum TokenPaymentMethodEnum
    {
        Card = 1,
    }

    public enum BraroNiaTokenPaymentMethod
    {
        Visa = 1,
    }

    public enum AccountType
    {
        Phoenix = 1,
    }

    /// <summary>
    /// No values are set, so each of these action and service enums numbers from 0. ToString()
    /// gives the member's exact spelling.
    /// </summary>
    public enum PWMSCommunicatorActions
    {
        RefundRequest,
        SendRequestToPay,
        StartMerchantTransfer,
        GetTransactionStatus,
    }

    public enum InvoiceCloudCommunicatorServices
    {
        OrderStatusInqEx,
        FetchInvoiceEx,
        NotifyInvoiceEx,
        VoidInvoicePaymentEx,
        ConfirmPaymentOrder,
        OrderDetailsInq,
        OrderDetailsInqExternal,
    }

    public enum BraroniaTokenizationCommunicatorControllers
    {
        BraroNiaTokenization,
        NonePciTokenization,
    }

    public enum BraroniaTokenizationCommunicatorActions
    {
        TokenizeCustomer,
        CreateToken,
    }
}
