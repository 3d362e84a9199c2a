/*
 * Computes the signature for an outgoing gateway request. Five request fields are joined into a
 * key=value string separated by ampersands and signed with HMAC-SHA256 under a secret key. The
 * result is returned as uppercase hexadecimal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Common.Constants;
using Framework.Core.Security;
using Framework.Definitions.SMS;

namespace Framework.Core
{
    public static class SmsSecureHash
    {
        public static string GenerateHashString(VodafoneSmsReq request, string vodafoneSecretKey)
        {
            var requestDic = new Dictionary<string, string>
            {
                {MwServerConstants.AccountId, request.AccountId},
                {MwServerConstants.Password, request.Password},
                {MwServerConstants.SenderName, request.SenderName},
                {MwServerConstants.ReceiverMSISDN, request.ReceiverMSISDN},
                {MwServerConstants.SMSText, request.SMSText}
            };


            var message = ComposeData(requestDic);
            var hashedMessage = string.Empty;
            hashedMessage = GenerateSecureHash(message, vodafoneSecretKey);


            return hashedMessage;
        }

        /// <summary>
        /// Both the key and the message are UTF-8 encoded; the 32-byte digest becomes 64 uppercase
        /// hex characters.
        /// </summary>
        private static string GenerateSecureHash(string request, string secretKey)
        {
            var key = Encoding.UTF8.GetBytes(secretKey);
            var hmac = new HMACSHA256(key);
            var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(request));
            var cryptoString = Convert.ToBase64String(hash);
            return BitConverter.ToString(hash).Replace("-", "").ToUpper();
        }

        /// <summary>
        /// Fields with null or whitespace values are left out entirely, e.g. values A, P, blank, N,
        /// T under keys K1 to K5 give K1=A&amp;K2=P&amp;K4=N&amp;K5=T. The final Trim removes the
        /// trailing ampersand, and a null dictionary yields an empty string.
        /// </summary>
        private static string ComposeData(Dictionary<string, string> requestParameters)
        {
            if (requestParameters == null) return string.Empty;
            var cryptoString = string.Empty;

            requestParameters = requestParameters
                                .ToDictionary(pair => pair.Key, pair => pair.Value);

            foreach (var parameter in requestParameters)
            {
                if (parameter.Value != null && !string.IsNullOrWhiteSpace(parameter.Value))
                {
                    cryptoString += String.Format("{0}={1}&", parameter.Key, parameter.Value);
                }
            }

            return cryptoString.Trim('&');
        }
    }
}
