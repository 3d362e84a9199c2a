/*
 * Maps each MOMOPay transaction type to one MoMo API call. Most calls first get a collection or
 * disbursement access token with Basic credentials, then make the call with that bearer token. The
 * OAuth token exchange, merchant info and refunds with a merchant token use credentials from the
 * configuration directly. Every answer, success or HTTP error, comes back as a MOMOPayExternalRes
 * holding the status code and raw body text.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Common.Message.IntegrationMessages;
using Common.Message.IntegrationMessages.MOMOPay;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MOMOPayTransactionType = Common.Constants.MOMOPayConstants.MOMOPayTransactionType;

namespace PBL.HostsCommunicatorEngine
{
    /// <summary>The MoMo hosts: the configuration's TransactionType names the MoMo Open API call, made to the host's
    /// URL with the API user and key (the configuration's, else the host's); the answer is the API's status and JSON.</summary>
    public partial class HostsCommunicator
    {
        /// <summary>
        /// Grant type for exchanging the back-channel authorization id (BcAuthRefId) for a token.
        /// </summary>
        private const string CibaGrant = "urn:openid:params:grant-type:ciba";

        private MOMOPayExternalRes SendMoMoPayMessage(ExternalRequestBase request, MOMOPayConfigurations configurations)
        {
            // A non-blank BaseURL overrides the host URL, and the trailing slash is trimmed so
            // that paths join with a single slash.
            string root = (string.IsNullOrWhiteSpace(configurations.BaseURL) ? URL : configurations.BaseURL).TrimEnd('/');
            // ?? only replaces null, so an empty string in the configuration is used as the
            // credential.
            string apiUser = configurations.MomoPayApiUser ?? APIUserId;
            string apiKey = configurations.MomoPayApiPassword ?? APIUserPassword;
            string basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(apiUser + ":" + apiKey));
            string reference = configurations.RequestReferenceId;
            // A null request gives a null body, which a POST sends as an empty form.
            string body = request == null ? null : JsonConvert.SerializeObject(request);
            switch (configurations.TransactionType)
            {
                case MOMOPayTransactionType.R2P:
                    return WithToken(root, "collection", basic, token => MoMoPayCall("POST", root + "/collection/v1_0/requesttopay", token, body, reference));
                case MOMOPayTransactionType.R2PTransactionStatus:
                case MOMOPayTransactionType.CheckR2Prefund:
                    // Status checks put the reference in the path and send no reference header, so
                    // no callback header either.
                    return WithToken(root, "collection", basic, token => MoMoPayCall("GET", root + "/collection/v1_0/requesttopay/" + reference, token, null, null));
                case MOMOPayTransactionType.CompleteRefund:
                    // The body is a form, not JSON, because it does not start with "{"; the login
                    // value is inserted unescaped.
                    return WithToken(root, "collection", basic, token => MoMoPayCall("POST", root + "/collection/v1_0/bc-authorize", token,
                        "login_hint=ID:" + configurations.MerchantLoginValue + "/MSISDN&scope=profile&access_type=offline", reference));
                case MOMOPayTransactionType.GetOAuthToken:
                case MOMOPayTransactionType.GetToken:
                    // Uses the Basic credentials with no prior token call; only the grant type is
                    // URL-escaped.
                    return MoMoPayCall("POST", root + "/collection/oauth2/token/", basic, "grant_type=" + Uri.EscapeDataString(CibaGrant) + "&auth_req_id=" + configurations.BcAuthRefId, null);
                case MOMOPayTransactionType.GetMerchantInfo:
                    // The merchant's token from the configuration is the bearer, and no token is
                    // fetched.
                    return MoMoPayCall("GET", root + "/collection/oauth2/v1_0/userinfo", "Bearer " + configurations.MerchantToken, null, null);
                case MOMOPayTransactionType.Refund:
                    // A merchant token, when present, is used as is; otherwise a disbursement
                    // token is fetched first.
                    return string.IsNullOrWhiteSpace(configurations.MerchantToken)
                        ? WithToken(root, "disbursement", basic, token => MoMoPayCall("POST", root + "/disbursement/v1_0/refund", token, body, reference))
                        : MoMoPayCall("POST", root + "/disbursement/v1_0/refund", "Bearer " + configurations.MerchantToken, body, reference);
                case MOMOPayTransactionType.GetRefundStatus:
                    return WithToken(root, "disbursement", basic, token => MoMoPayCall("GET", root + "/disbursement/v1_0/refund/" + reference, token, null, null));
                case MOMOPayTransactionType.Transfer:
                case MOMOPayTransactionType.TransferMoney:
                case MOMOPayTransactionType.TransferAfterDelivery:
                case MOMOPayTransactionType.AgentToCustomer:
                    return WithToken(root, "disbursement", basic, token => MoMoPayCall("POST", root + "/disbursement/v1_0/transfer", token, body, reference));
                default:
                    // Every type not listed above becomes a transfer status query by reference.
                    return WithToken(root, "disbursement", basic, token => MoMoPayCall("GET", root + "/disbursement/v1_0/transfer/" + reference, token, null, null));
            }
        }

        /// <summary>Gets the product's access token with the API user and key, then makes the call with it; a refused
        /// token request is the answer.</summary>
        private MOMOPayExternalRes WithToken(string root, string product, string basic, Func<string, MOMOPayExternalRes> call)
        {
            // The token request is a POST with no body, so it goes out as an empty form.
            var tokenResponse = MoMoPayCall("POST", root + "/" + product + "/token/", basic, null, null);
            // Any status other than 200 is returned unchanged, so the caller sees the token
            // failure's status and body instead of the intended call.
            if (tokenResponse.ResponseCode != HttpStatusCode.OK)
            {
                return tokenResponse;
            }
            // A missing access_token field leaves just "Bearer ", and a body that is not JSON
            // makes Parse throw.
            return call("Bearer " + (string)JObject.Parse(tokenResponse.ResponseStr)["access_token"]);
        }

        /// <summary>One call to the MoMo API: JSON bodies as JSON, the OAuth forms as forms; the reference and the
        /// callback URL go in the API's own headers.</summary>
        private MOMOPayExternalRes MoMoPayCall(string method, string url, string authorization, string body, string reference)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Headers[HttpRequestHeader.Authorization] = authorization;
            // Without a configured environment, the sandbox is targeted.
            request.Headers["X-Target-Environment"] = MoMoPayTargetEnvironment ?? "sandbox";
            // The callback header is sent only together with a reference.
            if (reference != null)
            {
                request.Headers["X-Reference-Id"] = reference;
                if (!string.IsNullOrWhiteSpace(CallBackURL))
                {
                    request.Headers["X-Callback-Url"] = CallBackURL;
                }
            }
            if (method == "POST")
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
                // A body starting with "{" is sent as JSON; anything else, including an empty
                // body, is sent as a form.
                request.ContentType = body != null && body.StartsWith("{") ? "application/json" : "application/x-www-form-urlencoded";
                // Set before GetRequestStream, as HttpWebRequest requires.
                request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // Error statuses such as 4xx and 5xx carry a response and are returned as ordinary
                // results; failures with no response, such as a refused connection, propagate.
                response = (HttpWebResponse)ex.Response;
            }
            // Disposes the response and its reader once the body has been read.
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return new MOMOPayExternalRes { ResponseCode = response.StatusCode, ResponseStr = reader.ReadToEnd() };
            }
        }
    }
}
