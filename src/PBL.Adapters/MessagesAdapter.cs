using Common.Constants;
using Common.Message.CubeMessages;
using Common.Message.IntegrationMessages;

namespace PBL.Adapters
{
    /// <summary>Turns a switch message into the host's request. All hosts here take one plain JSON form:
    /// the request the caller prepared (AdditionalData) goes as it is, else the card transaction as CardHostReq
    /// (as CyberSource's payment request to a CyberSource host).</summary>
    public partial class MessagesAdapter
    {
        public int MessageType { get; private set; }

        public MessageFormat MessageFormat { get; private set; }

        public object AdditionalData { get; set; }

        public int TransactionTypeId { get; set; }

        public static MessagesAdapter CreateAdapter(int messageType, MessageFormat messageFormat)
        {
            return new MessagesAdapter { MessageType = messageType, MessageFormat = messageFormat };
        }

        public ExternalRequestBase ConvertToExternalRequest(ExecuteTransactionReq request, MessageFormat messageFormat)
        {
            if (AdditionalData is Common.Message.IntegrationMessages.ADCBTouchPoints.SharedReq touchPoints)
            {
                touchPoints.Card = ToCardHostRequest(request);
            }
            return AdditionalData as ExternalRequestBase ?? (messageFormat == MessageFormat.CyberSource ? ToCyberSourceRequest(request) : (ExternalRequestBase)ToCardHostRequest(request));
        }
    }
}
