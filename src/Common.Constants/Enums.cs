/*
 * Enums for choosing and logging SMS gateways, naming pipeline actions, environments and message
 * formats, and coding limit checks, MDR types, terminal types and notification methods. Several
 * give two names to one value, and then equality and switch treat both names as one case.
 */
namespace Common.Constants
{
    /// <summary>The SMS gateways. ToString() of a member must give back the name it is compared with (ActiveSMSApi),
    /// so only spellings that differ in case share a value; the managers' longer spellings name their gateway in the SMS log.</summary>
    public enum SMSAPIType
    {
        IVas = 0,
        Ivas = IVas,
        /// <summary>
        /// Twilio is 1 because Ivas, the member just before it, is 0, and every later member counts
        /// on from there, ending with MOMOPaySMS at 13.
        /// </summary>
        Twilio,
        Vodafone,
        VodafoneGateway,
        Smart,
        SmartSMSGateway,
        UPG,
        UPGGateway,
        NPG,
        NPGSMSGateway,
        BankNotification,
        GDSC,
        MOMOPaySMS,
    }

    public enum PipelineActions
    {
        /// <summary>
        /// Approve is 0 through WaiveTransaction at 8. The aliases at the end reuse Create 1,
        /// Status 5 and UserResetPassword 6, so they shift no numbers.
        /// </summary>
        Approve,
        Create,
        Reject,
        Update,
        Delete,
        Status,
        UserResetPassword,
        DisputeTransaction,
        WaiveTransaction,
        Add = Create,
        ChangeStatus = Status,
        ResetPassword = UserResetPassword,
    }
}

namespace Common.Constants
{
    public enum EnvironmentName
    {
        /// <summary>
        /// Dev and Development, Test and Testing, and Production, PROD and LIVE are separate
        /// members with separate values from 0 to 11.
        /// </summary>
        Development,
        Dev,
        Test,
        Testing,
        Staging,
        UAT,
        Production,
        PROD,
        LIVE,
        Libya,
        CUBE,
        AMSEnvironment,
    }

    public enum MessageFormat
    {
        /// <summary>
        /// 77 members numbered from 0, so CUBE is 76. MIGS and MiGS, like Cybersource and
        /// CyberSource, are separate members with separate values.
        /// </summary>
        AlvavexINECommerce,
        Aman,
        BillPayment,
        Cybersource,
        FABECommerce,
        ISO8583_87,
        ISO8583_87_Accenture,
        ISO8583_93_ARGUS,
        ISO8583_93_Generic,
        ISO8583_93_Meeza,
        MOMOPaySMS,
        Meeza,
        MPGSISO8583,
        MiGSISO8583,
        MobileIntegration,
        NPG,
        NPGPAX,
        Nfs,
        System,
        EvvezoIntegration,
        IBFT,
        MOMO,
        MOMOPay,
        MOMOPayIntegration,
        RestJson,
        ABAQR,
        ADCBTouchPoint,
        ATMAdaptor,
        AlipayTH,
        AutoBatch_File,
        AutoBatch_POS_Merchant,
        BASE_TO_ONLINE_FORMAT,
        COLLECT_TO_ONLINE_CLOSING_ACTIVITIES,
        CupVelteno,
        Custom_Mada,
        CyberSource,
        Darwin,
        EPG,
        EPGMerchantAuthentication,
        Eghl,
        FalconBraroNia,
        Gold5,
        ISO,
        ISONPGRAW,
        JCBSmart,
        JCBSmartboss,
        JCBSmeb,
        JpmmgIntegrator,
        MASTERCARDSmart,
        MIGS,
        MPGS,
        MPGSNBE,
        MeezaSwitch,
        MiGS,
        NDC_FORMAT,
        NPS,
        POSOpay,
        POSOpay_TCP,
        PTI,
        PayPal,
        Paymaya,
        UBN_AFS,
        UPSI,
        USaepayMeezaQR,
        Velvovel,
        XML,
        HyperPay,
        PayBy,
        MPGSWebService,
        MigsISO8583SAF,
        MigsISO8583WithCSV,
        MeezaWebService,
        CUPGw,
        Visa,
        MasterCard,
        UPG_CheckTxnStatus,
        CUBE,
    }

    public enum TxnTypeConstants
    {
        CashOut = 31,
        CashOutMM = 32,
        CashOutAgent = 33,
        POSBillPayment = 40,
        BP_GETPUB = 41,
    }

    public enum OperationIds
    {
        ValidateShadowBalanceAndUpdateBalance = 1,
        UpdateBalance = 2,
        ValidateShadowBalanceAndCheckLimit = 3,
    }

    /// <summary>
    /// Numbered 1 to 10. The names mostly match the MwServerConstants limit messages, but 6 is
    /// ReachedMaxBalanceAggTransactionMonthly there ReachedMaxBalanceAgg.
    /// </summary>
    public enum OperationResults
    {
        MinTransactionLimit = 1,
        MaxTransactionLimit = 2,
        ReachedMaxCountTransactionDaily = 3,
        ReachedMaxAmountTransactionDaily = 4,
        ReachedMaxAmountTransactionMonthly = 5,
        ReachedMaxBalanceAggTransactionMonthly = 6,
        ReachedMaxAmountM2MTransactionDaily = 7,
        ReachedMaxAmountM2MTransactionMonthly = 8,
        ReachedMaxAmountATMCashOutTransactionDaily = 9,
        ReachedMaxAmountATMCashOutTransactionMonthly = 10,
    }

    public enum RemainingBalanceValidation
    {
        MerchantMaximumBalanceLimitWouldExceed = 0,
    }

    public enum SendPaymentResultReportState
    {
        NotReported = 0,
        Reported = 1,
        FailedToReport = 2,
    }

    public enum SMSAPIStatus
    {
        /// <summary>
        /// Success is 0, so an SMSAPIStatus never assigned reads as Success.
        /// </summary>
        Success,
        Error,
    }

    public enum PoweredBy
    {
        BraroNia,
        ZALVOZO,
    }

    public enum MerchantAccountType
    {
        BACC = 1,
        SVA = 2,
    }

    public enum MDRTypes
    {
        /// <summary>
        /// VISA shares 2 with Visa. The card brands take 1 to 6 and the OTC groups take 7 to 10.
        /// </summary>
        MPAN = 1,
        Visa = 2,
        VISA = Visa,
        MasterCard = 3,
        Meeza = 4,
        Dalvono = 5,
        AMEX = 6,
        InternationalWithoutOTC = 7,
        InternationalWithOTC = 8,
        LocalWithoutOTC = 9,
        LocalWithOTC = 10,
    }

    public enum MDRExpRules
    {
        Bin = 1,
        Seasonal = 2,
        Amount = 3,
        MID = 4,
        MCC = 5,
    }

    public enum TerminalTypes
    {
        CUBEPAY = 1,
        SmartPOS = 2,
        MPOS = 3,
        WEBPay = 4,
        VPOS = 5,
        UPOS = 6,
        UPGPaymentLink = 7,
        UPGDigitalQR = 8,
        ECommerce = 9,
        Smart = 10,
        QuickQR = 11,
        MasterPass = 12,
        TouchMonitor = 13,
        AndroidPOS = 14,
        AndroidTAB = 15,
    }

    public enum UserStatus
    {
        Active = 1,
        InActive = 2,
    }

    public enum TokenizationType
    {
        Card = 1,
    }

    public enum NotificationMethods
    {
        /// <summary>
        /// SMS_ONLY shares 1 with SMS and FromConfiguration shares 3 with Both, so a value of 3
        /// cannot show which was meant. SMS_EMAIL is a separate 4.
        /// </summary>
        SMS = 1,
        Email = 2,
        Both = 3,
        SMS_ONLY = SMS,
        FromConfiguration = Both,
        SMS_EMAIL = 4,
        Send_All = 5,
        NonMerchant = 6,
    }

    public enum LookupEntities
    {
        UserRoles = 1,
        SystemRole = 2,
        UserRoleType = 3,
    }
}
