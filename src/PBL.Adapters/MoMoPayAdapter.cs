/*
 * Reads a MoMo answer, made of its HTTP status code and JSON body, into the switch's response: the
 * action code, the message, the references and, when the currency is known, the amount in minor
 * units.
 */
using System.Linq;
using Common.Message.CubeMessages;
using Common.Message.IntegrationMessages;
using Common.Message.IntegrationMessages.MOMOPay;
using Framework.Manager;
using Newtonsoft.Json.Linq;
using PBL.Utilities;

namespace PBL.Adapters
{
    public partial class MessagesAdapter
    {
        /// <summary>The MoMo API's JSON: a completed request (status, amount and currency, financialTransactionId) or an
        /// authorization (auth_req_id) is approved (00); an error gives its message or reason.</summary>
        private static void ConvertFromMoMoPayResponse(MOMOPayExternalRes momoPayResponse, ExecuteTransactionRes response)
        {
            var json = string.IsNullOrWhiteSpace(momoPayResponse.ResponseStr) ? new JObject() : JObject.Parse(momoPayResponse.ResponseStr);
            string status = (string)json["status"];
            // Approval needs a 2xx code and either no status field or "SUCCESSFUL". For example,
            // 202 with an empty body approves, while 200 with status "FAILED" declines with 05.
            bool approved = (int)momoPayResponse.ResponseCode >= 200 && (int)momoPayResponse.ResponseCode < 300 && (status == null || status == "SUCCESSFUL");
            response.ActionCode = approved ? Common.Constants.MiGSConstants.SuccessActionCode : "05";
            response.Message = (string)json["message"] ?? (string)json["reason"];
            response.UniqueReferenceNumber = (string)json["auth_req_id"];
            response.RetrievalRefNr = (string)json["financialTransactionId"];
            // The currency is matched by description or by code. With no match, CurrencyCode and
            // AmountTrxn keep their earlier values.
            var currency = CacheManager.Instance.CurrencyList.FirstOrDefault(c => c.Describtion == (string)json["currency"] || c.Code == (string)json["currency"]);
            if (currency != null)
            {
                response.CurrencyCode = currency.Id.ToString();
                // Needs an amount field; decimal.Parse throws when it is missing or not an
                // invariant-culture number.
                response.AmountTrxn = AmountConverter.ConvertToPiaster(decimal.Parse((string)json["amount"], System.Globalization.CultureInfo.InvariantCulture), currency.DecimalPlace).ToString("0");
            }
        }
    }
}
