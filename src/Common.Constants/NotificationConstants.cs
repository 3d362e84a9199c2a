namespace Common.Constants
{
    public static partial class ConfParameterConstants
    {
        /// <summary>The SMS to the card holder of an approved transaction, with the placeholders of MiGSConstants ({CRD}, {AMT}, ...).</summary>
        public const string TransactionSMSTemplate = "TransactionSMSTemplate";
        public const string TransactionSMSTemplate_Ar = "TransactionSMSTemplate_Ar";
    }
}
