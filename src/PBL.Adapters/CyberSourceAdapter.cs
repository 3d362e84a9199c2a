/*
 * Maps a switch transaction to CyberSource's ProcessPaymentReq and maps CyberSource's JSON answer
 * back into ExecuteTransactionRes. The request depends on adapter state set before the call:
 * IsTransactionSearch and CyberSourceTxnTypeId decide whether a search query is built and which
 * reference code is sent. ConvertFromCyberSourceResponse is reached through
 * ConvertFromExternalResponse when the host's answer is a CyberSourceRes.
 */
using System.Globalization;
using System.Linq;
using Common.Constants;
using Common.Message.CubeMessages;
using Common.Message.IntegrationMessages.CyberSource;
using Framework.Manager;
using Newtonsoft.Json.Linq;
using PBL.Utilities;

namespace PBL.Adapters
{
    /// <summary>The CyberSource side of the adapter: a transaction goes as CyberSource's payment request, and its
    /// answer (the REST body in CyberSourceRes.Response) comes back as the switch's action code, approval and reference.</summary>
    public partial class MessagesAdapter
    {
        private ProcessPaymentReq ToCyberSourceRequest(ExecuteTransactionReq request)
        {
            // An explicit search and a reversal both find the original transaction by a query on
            // its transaction number.
            bool search = IsTransactionSearch || CyberSourceTxnTypeId == CyberSourceConstants.TrasnactionType.Reversed;
            // Searches and verifications send TransactionNo as the reference code; every other
            // type sends FingerPrintReference.
            bool reference = search || CyberSourceTxnTypeId == CyberSourceConstants.TrasnactionType.Verification;
            // The currency is matched by its numeric id as a string. An unknown code leaves
            // currency null, so the sent currency and decimal places are null too.
            var currency = CacheManager.Instance.CurrencyList.FirstOrDefault(c => c.Id.ToString() == request.CurrencyCodeTrxn);
            // An amount that does not parse leaves 0 and raises no exception.
            decimal.TryParse(request.AmountTrxn, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount);
            // Expiry is read as four characters, YYMM: "2709" gives year "2027" and month "09".
            // Any other length leaves both parts null.
            string expiry = request.DateExpiration ?? "";
            // No card block is sent when PAN is blank. The amount is converted from piasters by
            // the currency's decimal places, and capture is false only for message type 0100.
            return new ProcessPaymentReq
            {
                clientReferenceInformation = new ClientReferenceInformation { code = reference ? request.TransactionNo : request.FingerPrintReference, transactionId = request.SystemTraceNr },
                query = search ? "clientReferenceInformation.code:" + request.TransactionNo : null,
                paymentInformation = string.IsNullOrWhiteSpace(request.PAN) ? null : new CyberSourcePaymentInformation
                {
                    card = new CyberSourceCard { number = request.PAN, expirationYear = expiry.Length == 4 ? "20" + expiry.Substring(0, 2) : null, expirationMonth = expiry.Length == 4 ? expiry.Substring(2) : null, securityCode = request.cvv2 }
                },
                orderInformation = new CyberSourceOrderInformation
                {
                    amountDetails = new CyberSourceAmountDetails { totalAmount = AmountConverter.ToString(AmountConverter.ConvertFromPiaster(amount, currency?.DecimalPlace)), currency = currency?.Code }
                },
                processingInformation = new CyberSourceProcessingInformation { capture = request.MessageTypeID != MessageTypeConstants.MT0100 }
            };
        }

        /// <summary>An authorised, accepted or reversed answer is approved (00); else the processor's response code, or 05.</summary>
        private static void ConvertFromCyberSourceResponse(CyberSourceRes cyberSourceResponse, ExecuteTransactionRes response)
        {
            // A blank body becomes an empty object, so status is null and the answer declines.
            var json = string.IsNullOrWhiteSpace(cyberSourceResponse.Response) ? new JObject() : JObject.Parse(cyberSourceResponse.Response);
            string status = (string)json["status"];
            bool approved = status == "AUTHORIZED" || status == "ACCEPTED" || status == "REVERSED";
            // A declined answer takes the processor's response code, or "05" when there is none.
            response.ActionCode = approved ? MiGSConstants.SuccessActionCode : (string)json.SelectToken("processorInformation.responseCode") ?? "05";
            response.TxnResponseCode = response.ActionCode;
            // CyberSource's error message wins; otherwise the raw status is shown.
            response.Message = (string)json.SelectToken("errorInformation.message") ?? status;
            response.ApprovalCode = (string)json.SelectToken("processorInformation.approvalCode");
            // CyberSource's own id serves as the retrieval reference.
            response.RetrievalRefNr = (string)json["id"];
            response.TransactionNo = cyberSourceResponse.ClientReferenceTransactionId;
        }
    }
}
