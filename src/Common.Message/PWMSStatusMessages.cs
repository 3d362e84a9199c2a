/*
 * Adds the status query and answer for a wallet switch transfer beside SendRequestToPayReq and the
 * merchant transfer messages.
 */
namespace Common.Message.IntegrationMessages.PWMS
{
    /// <summary>A merchant transfer's status asked of the wallet switch.</summary>
    public class GetTransactionStatusReq
    {
        /// <summary>
        /// A long, matching TxnId on StartMerchantTransferRes.
        /// </summary>
        public long TxnId { get; set; }
        public int ChannelId { get; set; }
        public string SecureHash { get; set; }
    }

    public class GetTransactionStatusRes
    {
        /// <summary>
        /// Success and TxnStatus are separate, so a successful call can still report an unpaid
        /// transfer.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; }
        /// <summary>1 when paid.</summary>
        public int TxnStatus { get; set; }
        public string ExternalTxnId { get; set; }
        public string SenderName { get; set; }
        public string SenderNumber { get; set; }
        public string SenderScheme { get; set; }
    }
}
