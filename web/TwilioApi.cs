using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Common.Constants;
using Framework.Manager;
using Twilio;
using Twilio.Clients;

namespace Backend.Web
{
    /// <summary>Points the Twilio package, whose API address is fixed inside it, at the URL of the configuration
    /// parameter TwilioApiUrl, through the package's own REST client for the configured account.</summary>
    public static class TwilioApi
    {
        public static void UseConfiguredUrl()
        {
            string url = SysConfigurationManager.GetConfParameterValue("TwilioApiUrl");
            string accountSid = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.TwilioAccountSID);
            string authToken = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.TwilioAuthToken);
            if (string.IsNullOrWhiteSpace(url) || accountSid == null || authToken == null) return;

            TwilioClient.Init(accountSid, authToken);   // the same account as TwilioSmsManager's Init keeps this client
            var http = new HttpClient(new ApiAddress(new Uri(url)));
            TwilioClient.SetRestClient(new TwilioRestClient(accountSid, authToken, httpClient: new Twilio.Http.SystemNetHttpClient(http)));
        }

        /// <summary>Sends the requests for api.twilio.com to the configured URL.</summary>
        private class ApiAddress : DelegatingHandler
        {
            private readonly Uri url;

            public ApiAddress(Uri url) : base(new HttpClientHandler())
            {
                this.url = url;
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                if (request.RequestUri.Host == "api.twilio.com")
                {
                    request.RequestUri = new Uri(url, request.RequestUri.PathAndQuery);
                }
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
