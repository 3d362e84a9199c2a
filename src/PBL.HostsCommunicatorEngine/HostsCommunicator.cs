/*
 * Sends a request to this host. MoMo configurations branch off to SendMoMoPayMessage. Anything
 * else is posted as JSON wrapping the request and its configurations, to the host URL plus the
 * request type's name. The answer is read back as request.ResponseType.
 */
using System;
using System.Net;
using System.Text;
using Common.DbPropertyLayer;
using Common.Message.IntegrationMessages;
using Newtonsoft.Json;

namespace PBL.HostsCommunicatorEngine
{
    /// <summary>Talks to one host: the request goes as JSON over HTTP to the host's URL, and the answer
    /// comes back as the response type that the request names.</summary>
    public partial class HostsCommunicator : Host
    {
        public ExternalResponseBase SendMessage(ExternalRequestBase request, ExternalConfigurations configurations = null)
        {
            if (configurations is MOMOPayConfigurations momoPayConfigurations)
            {
                return SendMoMoPayMessage(request, momoPayConfigurations);
            }
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                if (!string.IsNullOrWhiteSpace(APIUserId))
                {
                    // Basic authentication is added only when the host has an API user id.
                    client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(APIUserId + ":" + APIUserPassword));
                }
                var body = JsonConvert.SerializeObject(new { Request = request, Configurations = configurations });
                // A URL "base/" and a request type SaleReq give "base/SaleReq". A non-success
                // status makes UploadString throw WebException.
                var answer = client.UploadString(URL.TrimEnd('/') + "/" + request.GetType().Name, body);
                return (ExternalResponseBase)JsonConvert.DeserializeObject(answer, request.ResponseType);
            }
        }
    }

    public partial class HBLConfigurations : ExternalConfigurations
    {
        /// <summary>
        /// Both are sent as strings within the Configurations part of the body.
        /// </summary>
        public string MerchantRefId { get; set; }
        public string TerminalNodeId { get; set; }
    }
}
