using System.Linq;
using Common.DbPropertyLayer;

namespace Framework.Manager
{
    public static partial class LogManager
    {
        /// <summary>Logs one exchange with a host under the names the host callers give the columns: the encrypted
        /// request and response, the terminal's node and merchant, the protocol and message format.</summary>
        public static long LogCommunicationMessage(string output, string msgIdentifier, string encryptedRequest, string encryptedResponse, long bankId, int? nodeId, int? merchantRefId,
            int? connectionProtocol, int? messageFormat, int transactionType, string dateReq, int retryCount, string processedBy, string tag, string appType, string rawRequest, string rawResponse)
        {
            return LogCommunicationMessage(output, msgIdentifier, encryptedRequest, encryptedResponse, bankId, nodeId, merchantRefId, null, connectionProtocol, messageFormat.GetValueOrDefault(),
                dateReq, 0, processedBy, rawRequest, rawResponse);
        }

        /// <summary>Adds a message to a communication log: the payload (the encrypted response) becomes its internal response.</summary>
        public static void LogCommunicationMessageAsync(string MessageTypeCode, string MessagePayload, string Currency, string ProtocolType, long MessageLength, int? MessageTypeID,
            string RoutingNetworkID, string HostProtocolID, string MerchantIndicator, int IsOfflineProcessing, string MessageFormat, long CommunicationLogID, long? CommunicationMessageID)
        {
            var log = Stubs.Store.Table<CommunicationLog>().FirstOrDefault(l => l.Id == CommunicationLogID);
            if (log != null)
            {
                log.InternalResponse = MessagePayload;
            }
        }
    }
}
