// Stand-in for CyberSource's payment API (host rows of format CyberSource): takes the switch's payment request
// (ProcessPaymentReq with the merchant's CyberSource account in its configurations) on the card host stand-in's
// accounts, each merchant's transactions known by its reference code: the decision manager accepts a card it holds,
// an authorisation is captured (a sale) or held, a search (Reversed) lists the authorisations of the reference its query names, and a
// reversal (Verification, by the id the search gave) gives back what the authorisation took. The answer is CyberSource's
// JSON body in CyberSourceRes.Response; a request without the merchant's account is refused with 401.
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class CyberSourceStandIn : CardHostStandIn
    {
        protected override string MessageFormat => "CyberSource";

        protected override (int Status, string Body) Handle(Call call)
        {
            if (call.Method == "GET")
            {
                return base.Handle(call);
            }
            var body = JObject.Parse(call.Body);
            var request = (JObject)body["Request"];
            var conf = (JObject)body["Configurations"] ?? new JObject();
            string merchant = (string)conf["CyberMerchantId"];
            if (string.IsNullOrEmpty(merchant) || string.IsNullOrEmpty((string)conf["CyberSourceKeyId"]) || string.IsNullOrEmpty((string)conf["CyberSourceSecretKey"]))
            {
                return (401, new JObject { ["response"] = new JObject { ["rmsg"] = "Authentication Failed" } }.ToString());
            }
            string code = (string)request.SelectToken("clientReferenceInformation.code");
            JObject result;
            lock (Accounts)
            {
                result = Answer((string)conf["TxnTypeId"], merchant, code, request, (string)conf["TranactionNo"]);
            }
            result["clientReferenceInformation"] = new JObject { ["code"] = code };
            return (200, new JObject { ["Response"] = result.ToString(), ["ClientReferenceCode"] = code, ["ClientReferenceTransactionId"] = result["id"] }.ToString());
        }

        private JObject Answer(string kind, string merchant, string code, JObject request, string transactionId)
        {
            string pan = (string)request.SelectToken("paymentInformation.card.number");
            switch (kind)
            {
                case "DecisionManager":
                    return new JObject { ["status"] = pan != null && Accounts.ContainsKey(pan) ? "ACCEPTED" : "REJECTED" };
                case "Authorization":
                    decimal.TryParse((string)request.SelectToken("orderInformation.amountDetails.totalAmount"), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount);
                    var card = new JObject { ["PAN"] = pan, ["AmountTrxn"] = ((long)(amount * 100)).ToString(), ["CardAcceptorTerminalID"] = merchant, ["SystemTraceNr"] = code };
                    var authorised = new JObject();
                    return Payment(Process((bool?)request.SelectToken("processingInformation.capture") == false ? "0100" : "0200", "000000", card, authorised), authorised, "AUTHORIZED");
                case "Reversed":
                    string asked = ((string)request["query"] ?? "").Replace("clientReferenceInformation.code:", "");
                    var found = Operations.Where(o => o.Terminal == merchant && o.Stan == asked && !o.Undone && (o.Kind == "Purchase" || o.Kind == "PreAuth"));
                    var summaries = found.Select(o => new JObject
                    {
                        ["id"] = o.RRN,
                        ["applicationInformation"] = new JObject { ["applications"] = new JArray(new JObject { ["name"] = "ics_auth", ["reasonCode"] = "100" }) }
                    });
                    return new JObject { ["_embedded"] = new JObject { ["transactionSummaries"] = new JArray(summaries) } };
                case "Verification":
                    var original = Operations.FirstOrDefault(o => o.Terminal == merchant && o.RRN == transactionId && !o.Undone);
                    if (original == null)
                    {
                        return new JObject { ["status"] = "INVALID_REQUEST", ["errorInformation"] = new JObject { ["reason"] = "NOT_FOUND", ["message"] = "No authorisation " + transactionId } };
                    }
                    var reversal = new JObject { ["CardAcceptorTerminalID"] = merchant, ["SystemTraceNr"] = original.Stan };
                    var reversed = new JObject();
                    return Payment(Process("0400", "000000", reversal, reversed), reversed, "REVERSED");
                default:
                    return new JObject { ["status"] = "INVALID_REQUEST", ["errorInformation"] = new JObject { ["reason"] = "INVALID_DATA", ["message"] = "Unknown request " + kind } };
            }
        }

        /// <summary>CyberSource's answer to a payment: its id, status and the processor's approval and response code.</summary>
        private static JObject Payment(string code, JObject answer, string approved)
        {
            return new JObject
            {
                ["id"] = answer["RetrievalRefNr"],
                ["status"] = code == "00" ? approved : "DECLINED",
                ["processorInformation"] = new JObject { ["approvalCode"] = answer["ApprovalCode"], ["responseCode"] = code }
            };
        }
    }
}
