/*
 * Sends signed payment notifications to a merchant's HTTP endpoint, either as a Hangfire
 * background job or inline with a queued fallback. SendNotifiy hashes selected request fields and
 * logs the encrypted outgoing JSON. It then POSTs the JSON and logs the encrypted reply against
 * the first log entry. It marks the transaction reported only when the reply is 200 OK with
 * Success true. Any other outcome throws so that Hangfire can retry, and the catch records a
 * failed-to-report state once the job's RetryCount parameter reaches 10.
 */
using Common.Constants;
using Common.Message.IntegrationMessages;
using Framework.Manager;
using Hangfire;
using Hangfire.Server;
using Newtonsoft.Json;
using PBL.Security;
using PBL.DBHelper;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Framework.Core
{
    public static class SendNotificationToMerchant
    {
        public static int Notifiy(NotifyPaymentReq notifyPaymentReq, string serviceURI, string secretKey, int merchantRefId, int? terminalNodeId, bool ignoreUpdateStatus = false)
        {
            // The call runs later on a Hangfire worker, so this method never sees the delivery
            // result.
            BackgroundJob.Enqueue(() => SendNotifiy(notifyPaymentReq, serviceURI, secretKey, merchantRefId, terminalNodeId, null, ignoreUpdateStatus));
            // The fixed return value says nothing about whether the merchant was reached.
            return 2;
        }

        public static void NotifiyWithTrails(NotifyPaymentReq notifyPaymentReq, string serviceURI, string secretKey, int merchantRefId, int? terminalNodeId, bool ignoreUpdateStatus = false)
        {
            try
            {
                // Delivery is tried synchronously first. Any exception, including a non-success
                // reply, queues the same call as a background job, which logs and sends the
                // message again.
                SendNotifiy(notifyPaymentReq, serviceURI, secretKey, merchantRefId, terminalNodeId, null, ignoreUpdateStatus);
            }
            catch (Exception) { BackgroundJob.Enqueue(() => SendNotifiy(notifyPaymentReq, serviceURI, secretKey, merchantRefId, terminalNodeId, null, ignoreUpdateStatus)); }
        }

        public static void SendNotifiy(NotifyPaymentReq notifyPaymentReq, string serviceURI, string secretKey, int merchantRefId, int? terminalNodeId, PerformContext context, bool ignoreUpdateStatus = false)
        {
            long logId = 0;
            try
            {
                // The hash is set before serialization so that it travels inside the JSON body.
                notifyPaymentReq.SecureHash = NotificationHMAC(notifyPaymentReq, secretKey);

                string msgReq = JsonConvert.SerializeObject(notifyPaymentReq);

                long parentCommunicationId = 0;

                // logId ties the reply log and any exception log to this outgoing message. If this
                // call throws, logId is still 0 when the catch logs.
                logId = LogManager.LogCommunicationMessage(null, null, RC5DataEncryption.EncryptData(msgReq), null, parentCommunicationId, terminalNodeId, merchantRefId, null, null, 0, null, 0, RC5DataEncryption.EncryptData("SendNotificationToMerchant"), null, null, null, null, null);

                var restClient = new RestClient(serviceURI);
                var restRequest = new RestRequest(Method.POST);
                restRequest.AddHeader(MwServerConstants.ContentType, MwServerConstants.ApplicationJson);
                restRequest.AddParameter(MwServerConstants.ApplicationJson, msgReq, ParameterType.RequestBody);

                IRestResponse response = restClient.Execute(restRequest);
                // Transport errors are only logged here. Execution continues, and the status is
                // then not OK, so the else branch throws.
                if (response.ErrorException != null)
                    LogManager.LogException(response.ErrorException, logId);

                LogManager.LogCommunicationMessage(null, null, null, RC5DataEncryption.EncryptData(response.Content), parentCommunicationId, null, null, null, null, 0, null, logId, null, null, null, null, null, null);

                NotifyPaymentRes notifyPaymentRes = null;

                // Only a 200 body is parsed. A body that isn't valid JSON makes DeserializeObject
                // throw into the catch.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    notifyPaymentRes = JsonConvert.DeserializeObject<NotifyPaymentRes>(response.Content);
                }

                if (notifyPaymentRes != null && notifyPaymentRes.Success)
                {
                    if (!ignoreUpdateStatus)
                    {
                        // SystemReference must parse as an integer transaction id.
                        TransactionDBHelper.UpdateTransactionReportedState(int.Parse(notifyPaymentReq.SystemReference), (int)SendPaymentResultReportState.Reported);
                    }
                }
                else
                {
                    var error = string.Format("An erro occurred while receiving notification service response for MerchantID:{0} , TerminalID: {1},TxnID: {2}, response.StatusCode: {3}, URL: {4}",
                                                notifyPaymentReq.MerchantId,
                                                notifyPaymentReq.TerminalId,
                                                notifyPaymentReq.SystemReference,
                                                response.StatusCode,
                                                serviceURI);
                    throw new Exception(error);
                }
            }
            catch (Exception ex)
            {
                // Failure is recorded only for Hangfire-run calls that carry a context and only
                // when RetryCount equals 10. Inline calls pass null here, so they never mark the
                // transaction failed.
                if (context != null && context.GetJobParameter<int>("RetryCount") == 10)
                {
                    TransactionDBHelper.UpdateTransactionReportedState(int.Parse(notifyPaymentReq.SystemReference), (int)SendPaymentResultReportState.FailedToReport);
                }
                LogManager.LogException(ex, logId);
                // Rethrowing lets Hangfire see the failure and schedule another attempt.
                throw;
            }
        }

        private static string NotificationHMAC(NotifyPaymentReq request, string secretKey)
        {
            // Only these five fields go into the hash, so other request fields can change without
            // altering it.
            var hmacParams = new Dictionary<string, string>();
            hmacParams.Add(MwServerConstants.DateTimeLocalTrxn, request.DateTimeLocalTrxn);
            hmacParams.Add(MwServerConstants.MerchantId, request.MerchantId);
            hmacParams.Add(MwServerConstants.TerminalId, request.TerminalId);
            hmacParams.Add(MwServerConstants.Amount, request.Amount);
            hmacParams.Add(MwServerConstants.Currency, request.Currency);
            var normalizedRequest = ComposeData(hmacParams);
            string secureHash = string.Empty;

            secureHash = SecureHash.GenerateSecureHash(normalizedRequest, secretKey);

            return secureHash;
        }

        private static string ComposeData(Dictionary<string, string> requestParameters)
        {
            var normalizedRequestStr = string.Empty;

            if (requestParameters == null) return string.Empty;

            normalizedRequestStr = string.Empty;

            // Sorting by key makes the string independent of insertion order. For example, entries
            // b=2 and a=1 produce "a=1&b=2".
            requestParameters = requestParameters.OrderBy(pair => pair.Key).ToDictionary(pair => pair.Key, pair => pair.Value);

            foreach (var requestParameter in requestParameters)
            {
                normalizedRequestStr += string.Format("{0}={1}&", requestParameter.Key, requestParameter.Value);
            }

            // Trim removes the trailing separator. An empty dictionary yields an empty string.
            return normalizedRequestStr.Trim('&');
        }
    }
}
