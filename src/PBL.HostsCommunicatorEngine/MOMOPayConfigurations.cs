/*
 * HostsCommunicator.SendMessage recognises these settings by type and routes the request to the
 * MoMo API instead of the plain JSON post.
 */
using Common.Message.IntegrationMessages;

namespace PBL.HostsCommunicatorEngine
{
    /// <summary>Which MoMo API call the host makes, and the credentials and references it needs.</summary>
    public partial class MOMOPayConfigurations : ExternalConfigurations
    {
        public Common.Constants.MOMOPayConstants.MOMOPayTransactionType TransactionType { get; set; }
        public string RequestReferenceId { get; set; }
        /// <summary>
        /// A null user or password falls back to the host's API user id and password.
        /// </summary>
        public string MomoPayApiUser { get; set; }
        public string MomoPayApiPassword { get; set; }
        public string MerchantLoginValue { get; set; }
        public string BcAuthRefId { get; set; }
        public string MerchantToken { get; set; }
        public string MerchantRefId { get; set; }
        /// <summary>
        /// When blank, the host's own URL is used instead.
        /// </summary>
        public string BaseURL { get; set; }
    }
}
