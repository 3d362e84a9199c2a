using Common.Constants;
using Common.Message.CubeMessages;
using Common.Message.IntegrationMessages;
using Newtonsoft.Json.Linq;

namespace PBL.Adapters
{
    /// <summary>The adapter of the national switch (NPS): the transaction goes as an ISO message by field name, with
    /// the bank's NPS acquirer code; the answer's fields come back by name, and what it doesn't echo is the request's.</summary>
    public class NPSMessagesAdapter : MessagesAdapter
    {
        private IsoMessageReq sent;

        protected virtual string AcquirerCode(ExecuteTransactionReq request) => request.NPSAcquirerCode;

        public new ExternalRequestBase ConvertToExternalRequest(ExecuteTransactionReq request, MessageFormat messageFormat)
        {
            sent = JObject.FromObject(request).ToObject<IsoMessageReq>();
            sent.AcquirerCode = AcquirerCode(request);
            sent.OrgTranDate = request.OrgTranDate?.ToString("MMddHHmmss");
            return sent;
        }

        public new void ConvertFromExternalResponse(ExternalResponseBase response, ExecuteTransactionRes txResponse)
        {
            base.ConvertFromExternalResponse(response, txResponse);
            if (response == null || sent == null)
            {
                return;
            }
            txResponse.MessageTypeID = txResponse.MessageTypeID ?? sent.MessageTypeID;
            txResponse.ProcessingCode = txResponse.ProcessingCode ?? sent.ProcessingCode;
            txResponse.AmountTrxn = txResponse.AmountTrxn ?? sent.AmountTrxn;
            txResponse.CurrencyCode = txResponse.CurrencyCode ?? sent.CurrencyCodeTrxn;
            txResponse.SystemTraceNr = txResponse.SystemTraceNr ?? sent.SystemTraceNr;
            txResponse.RetrievalRefNr = txResponse.RetrievalRefNr ?? sent.RetrievalRefNr;
            txResponse.MerchantName = txResponse.MerchantName ?? sent.MerchantName;
            txResponse.DateTime = txResponse.DateTime ?? System.DateTime.Now;
        }
    }

    /// <summary>The adapter of the national payment gateway (NPG): as NPS's, with the bank's NPG acquirer code.</summary>
    public class NPGMessagesAdapter : NPSMessagesAdapter
    {
        protected override string AcquirerCode(ExecuteTransactionReq request) => request.NPGAcquirerCode;
    }
}
