/*
 * Gathers the PayLink side's fixed values: enums for how a request authenticated, where an order
 * came from and a 3DS transaction's state, QR and host constants, user-facing error texts, and
 * configuration parameter names. Nothing here runs. The values only matter where other code
 * compares, stores or shows them, so changing a string or an enum number changes behavior wherever
 * it is used.
 */
namespace Common.Constants
{
    /// <summary>How a PayLink request proved who sent it: the merchant's secure key, a channel, an API key
    /// or a back-office session token.</summary>
    public enum AuthType
    {
        /// <summary>
        /// No explicit values, so members number from 0 in declaration order: MKey is 0 and
        /// Terminal is 4. Inserting a member shifts every later number.
        /// </summary>
        MKey,
        ChannelId,
        APIKey,
        CBOSessionTokenAuthorization,
        Terminal,
    }

    public enum PayLinkOrderSource
    {
        /// <summary>
        /// Explicit values fix each source's number even if members are reordered.
        /// </summary>
        POS = 0,
        QR = 1,
        IFrame = 2,
    }

    public enum ThreeDSTxnStatus
    {
        /// <summary>
        /// The only member starts at 1, so default(ThreeDSTxnStatus), which is 0, names no member.
        /// </summary>
        Created = 1,
    }

    public static class QRConstants
    {
        /// <summary>Egypt (ISO 3166) and its pound (ISO 4217), as the QR payload names them.</summary>
        public const string CountryCode = "EG";
        public const string TransactionCurrency = "818";
    }

    public static class UPGConstants
    {
        public const int UPGHost = 21;
    }

    public static partial class MwServerConstants
    {
        public const string AuthorizationHeader = "Authorization";
        public const string ClientId = "ClientId";
        public const string ThreeDSSecretKey = "3DS-secret-key";
        public const string Unauthorized = "Unauthorized.";
        public const string AnotherSessionLogin = "Another session has logged in with this user.";
        public const string InvalidSecureHashKey = "Invalid secure hash key.";
        public const string SessionTokenExpired = "The session token has expired.";
        public const string SecureHashEmpty = "The secure hash is empty.";
        public const string InvalidChannel = "Invalid channel.";
        public const string BankConfigurationMissing = "The bank configuration is missing.";
        public const string MobileSDKNotAllowed = "The mobile SDK is not allowed.";
        public const string InvalidDigiQrTerminal = "Invalid digital QR terminal.";
        public const string InActiveMerchantOrTerminal = "The merchant or the terminal is inactive.";
        public const string SetOnlyOneTipOrConvenienceFeeFixedOrConvenienceFeePercentage = "Set only one of tip, fixed convenience fee or convenience fee percentage.";
    }

    public static partial class ConfParameterConstants
    {
        /// <summary>
        /// Each value repeats its member's name exactly; renaming a member keeps the old string
        /// unless the literal changes too.
        /// </summary>
        public const string TokenExpirationTimeLimit = "TokenExpirationTimeLimit";
        public const string IsCheckMobileSDK = "IsCheckMobileSDK";
        public const string IsValidityEnabled = "IsValidityEnabled";
        public const string TransactionValidityMinutes = "TransactionValidityMinutes";
        public const string IdentityServiceUrl = "IdentityServiceUrl";
        public const string ThreeDSServiceUrl = "ThreeDSServiceUrl";
    }
}

namespace Common.Constants
{
    public static class ProceduresConstants
    {
        /// <summary>
        /// The underlying type is short and numbering starts at 1, so a default value of 0 names no
        /// status.
        /// </summary>
        public enum StatusTypes : short
        {
            Active = 1,
            InActive = 2,
            Incomplete = 3,
        }
    }
}
