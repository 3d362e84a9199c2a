// Stand-in for the MoMo Open API (collection and disbursement): issues and checks access tokens for the API users of
// its data, keeps the payers' wallets by MSISDN with their balances, answers a request to pay, a transfer or a refund
// as PENDING and completes it a moment later (SUCCESSFUL with the money moved when the paying wallet covers it, FAILED
// when it doesn't or a party is unknown), calling the request's callback URL; a failed transfer's status is read back
// as a 500 with its reason; it also authorizes a wallet's holder
// (bc-authorize, the CIBA token, userinfo) and tells a wallet's balance (account/balance). Its API users and wallets are the data file's MoMoApiUser and MoMoApiWallet.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class MoMoApiStandIn : HttpStandIn
    {
        static readonly string[] MoMoFormats = { "MOMOPay", "MOMOPayIntegration", "EvvezoIntegration", "MOMO", "IBFT" };

        private readonly object sync = new object();
        private readonly Dictionary<string, (string Key, string Msisdn)> apiUsers = new Dictionary<string, (string, string)>();
        private readonly Dictionary<string, decimal> wallets = new Dictionary<string, decimal>();
        private readonly Dictionary<string, string> names = new Dictionary<string, string>();
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();          // access token -> paying wallet
        private readonly Dictionary<string, string> consents = new Dictionary<string, string>();        // auth_req_id -> wallet
        private readonly Dictionary<string, JObject> requests = new Dictionary<string, JObject>();      // X-Reference-Id -> request

        /// <summary>How long a request stays PENDING.</summary>
        public TimeSpan CompleteAfter { get; set; } = TimeSpan.FromSeconds(1);

        public override string UrlFrom(JObject data)
        {
            foreach (var user in (data["MoMoApiUser"] as JArray) ?? new JArray())
            {
                apiUsers[(string)user["ApiUser"]] = ((string)user["ApiKey"], (string)user["MSISDN"]);
            }
            foreach (var wallet in (data["MoMoApiWallet"] as JArray) ?? new JArray())
            {
                wallets[(string)wallet["MSISDN"]] = (decimal)wallet["Balance"];
                names[(string)wallet["MSISDN"]] = (string)wallet["Name"];
            }
            return (data["Host"] as JArray)?.Where(h => MoMoFormats.Contains((string)h["MessageFormat"])).Select(h => (string)h["URL"]).FirstOrDefault(u => !string.IsNullOrEmpty(u));
        }

        public decimal Balance(string msisdn)
        {
            lock (sync) return wallets[msisdn];
        }

        public string Status(string reference)
        {
            lock (sync) return requests.TryGetValue(reference, out var request) ? (string)request["status"] : null;
        }

        protected override (int Status, string Body) Handle(Call call)
        {
            var path = call.Path.TrimEnd('/').Split('/').Skip(1).ToArray();   // product, version or "token", ...
            string auth = call.Headers.TryGetValue("Authorization", out var a) ? a : "";
            lock (sync)
            {
                if (call.Method == "POST" && path.Length == 2 && path[1] == "token")
                {
                    return IssueToken(auth);
                }
                if (call.Method == "POST" && path.Length == 3 && path[1] == "oauth2" && path[2] == "token")
                {
                    return IssueConsentToken(auth, Form(call.Body));
                }
                // Only the bearer token is checked: the Ocp-Apim-Subscription-Key and
                // X-Target-Environment headers that the real MoMo API requires are ignored, a
                // token from any product's token path works for every product, and tokens never
                // expire although they are issued with expires_in 3600.
                string wallet = auth.StartsWith("Bearer ") && tokens.TryGetValue(auth.Substring(7), out var w) ? w : null;
                if (wallet == null)
                {
                    return (401, new JObject { ["code"] = "UNAUTHORIZED", ["message"] = "Access token is missing, invalid or expired." }.ToString());
                }
                string resource = path.Length > 2 ? path[2] : path.Last();
                if (call.Method == "GET" && path.Last() == "userinfo")
                {
                    // The real userinfo answer carries more claims than these three; here sub and
                    // phone_number are both the token's wallet MSISDN.
                    return (200, new JObject { ["sub"] = wallet, ["name"] = names[wallet], ["phone_number"] = wallet }.ToString());
                }
                if (call.Method == "GET" && resource == "account")
                {
                    // The currency is always EGP here, whereas the real balance answer gives the
                    // account's own currency.
                    return (200, new JObject { ["availableBalance"] = wallets[wallet].ToString(CultureInfo.InvariantCulture), ["currency"] = "EGP" }.ToString());
                }
                if (call.Method == "POST" && resource == "bc-authorize")
                {
                    return Authorize(call, Form(call.Body));
                }
                if (call.Method == "POST" && (resource == "requesttopay" || resource == "transfer" || resource == "refund"))
                {
                    return Accept(call, resource, wallet);
                }
                if (call.Method == "GET" && path.Length == 4 && requests.TryGetValue(path[3], out var request) && (string)request["kind"] == resource)
                {
                    var answer = (JObject)request.DeepClone();
                    answer.Remove("kind");
                    return (resource == "transfer" && (string)answer["status"] == "FAILED" ? 500 : 200, answer.ToString());
                }
                return (404, new JObject { ["code"] = "RESOURCE_NOT_FOUND", ["message"] = "Requested resource was not found." }.ToString());
            }
        }

        private (int, string) IssueToken(string auth)
        {
            var user = ApiUser(auth);
            if (user == null)
            {
                return (401, new JObject { ["error"] = "login_failed" }.ToString());
            }
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = apiUsers[user].Msisdn;
            return (200, new JObject { ["access_token"] = token, ["token_type"] = "access_token", ["expires_in"] = 3600 }.ToString());
        }

        private (int, string) IssueConsentToken(string auth, Dictionary<string, string> form)
        {
            if (ApiUser(auth) == null || !form.TryGetValue("grant_type", out var grant) || grant != "urn:openid:params:grant-type:ciba" || !form.TryGetValue("auth_req_id", out var authReqId) || !consents.TryGetValue(authReqId, out var wallet))
            {
                return (400, new JObject { ["error"] = "invalid_grant" }.ToString());
            }
            consents.Remove(authReqId);
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = wallet;
            return (200, new JObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600, ["scope"] = "profile" }.ToString());
        }

        /// <summary>The wallet's holder is asked for consent (here it is given at once) and the callback says so.</summary>
        private (int, string) Authorize(Call call, Dictionary<string, string> form)
        {
            string hint = form.TryGetValue("login_hint", out var h) ? h : "";
            string msisdn = hint.StartsWith("ID:") && hint.EndsWith("/MSISDN") ? hint.Substring(3, hint.Length - 10) : null;
            if (msisdn == null || !wallets.ContainsKey(msisdn))
            {
                return (404, new JObject { ["code"] = "PAYER_NOT_FOUND", ["message"] = "The account holder was not found." }.ToString());
            }
            string authReqId = Guid.NewGuid().ToString();
            consents[authReqId] = msisdn;
            var callback = new JObject { ["externalId"] = Header(call, "X-Reference-Id"), ["auth_req_id"] = authReqId, ["status"] = "SUCCESSFUL" };
            Task.Run(() => CallBack(Header(call, "X-Callback-Url"), callback));
            return (200, new JObject { ["auth_req_id"] = authReqId, ["interval"] = 5, ["expires_in"] = 3600 }.ToString());
        }

        private (int, string) Accept(Call call, string kind, string wallet)
        {
            string reference = Header(call, "X-Reference-Id");
            JObject body;
            try { body = JObject.Parse(call.Body); }
            catch (Exception) { body = null; }
            if (reference == null || body == null || !decimal.TryParse((string)body["amount"], NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
            {
                return (400, new JObject { ["code"] = "INVALID_INPUT", ["message"] = "The reference, the body or the amount is invalid." }.ToString());
            }
            if (requests.ContainsKey(reference))
            {
                return (409, new JObject { ["code"] = "RESOURCE_ALREADY_EXIST", ["message"] = "Duplicated reference id." }.ToString());
            }
            var request = (JObject)body.DeepClone();
            request["kind"] = kind;
            request["status"] = "PENDING";
            requests[reference] = request;
            // a request to pay takes from the payer into the API user's wallet; a transfer or refund goes the other way
            string from = kind == "requesttopay" ? (string)body["payer"]?["partyId"] : wallet;
            string to = kind == "requesttopay" ? wallet : (string)body["payee"]?["partyId"];
            string callbackUrl = Header(call, "X-Callback-Url");
            Task.Delay(CompleteAfter).ContinueWith(_ => Complete(reference, request, from, to, amount, callbackUrl));
            return (202, "");
        }

        private void Complete(string reference, JObject request, string from, string to, decimal amount, string callbackUrl)
        {
            JObject callback;
            lock (sync)
            {
                string reason = from == null || !wallets.ContainsKey(from) ? "PAYER_NOT_FOUND"
                    : to == null || !wallets.ContainsKey(to) ? "PAYEE_NOT_FOUND"
                    : wallets[from] < amount ? "NOT_ENOUGH_FUNDS" : null;
                if (reason == null)
                {
                    wallets[from] -= amount;
                    wallets[to] += amount;
                    request["status"] = "SUCCESSFUL";
                    request["financialTransactionId"] = new Random().Next(100000000, 999999999).ToString();
                }
                else
                {
                    request["status"] = "FAILED";
                    request["reason"] = reason;
                }
                callback = (JObject)request.DeepClone();
                callback.Remove("kind");
                callback["externalId"] = request["externalId"] ?? reference;
            }
            CallBack(callbackUrl, callback);
        }

        private static void CallBack(string url, JObject body)
        {
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    client.UploadString(url, body.ToString());
                }
            }
            catch (WebException) { }
        }

        private string ApiUser(string auth)
        {
            if (!auth.StartsWith("Basic ")) return null;
            string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))).Split(new[] { ':' }, 2);
            return pair.Length == 2 && apiUsers.TryGetValue(pair[0], out var user) && user.Key == pair[1] ? pair[0] : null;
        }

        private static Dictionary<string, string> Form(string body)
        {
            return (body ?? "").Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1].Replace('+', ' ')));
        }

        private static string Header(Call call, string name)
        {
            return call.Headers.TryGetValue(name, out var value) ? value : null;
        }
    }
}
