/*
 * Completes a stored MoMoPay callback request through two calls to the same host. It loads the
 * record by Id and continues only when its CallBackStatus is 1. It then trades the mobile number
 * and auth_req_id for an OAuth access token, and uses that token to fetch merchant info. On
 * success the record moves to status 4 with the merchant-info body stored, and the caller is
 * either redirected to its callback URL or sent a push notification. A failed check at any step
 * ends the chain without an error, and the method returns a new R with nothing set.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.CubeMessages;
using Common.Message.MoMoPayManagement;
using Common.Message.IntegrationMessages.MOMOPay;
using Framework.Manager;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using System.Net;
using System.Web;
using Newtonsoft.Json;
using MOMOPayTransactionType = Common.Constants.MOMOPayConstants.MOMOPayTransactionType;

namespace Framework.Core
{
    /// <summary>
    /// Binds the generic operation below to the reset-password request and response message types;
    /// it adds no behaviour of its own.
    /// </summary>
    public class MoMoPayAuthorizeForResetPassword : GetMoMoPayResetPassword<GetMoMoPayResetPasswordReq, GetMoMoPayResetPasswordRes>
    {
    }

    /// <summary>
    /// Generic form whose constraints let derived request and response types reuse the same
    /// token-then-merchant-info flow.
    /// </summary>
    public class GetMoMoPayResetPassword<T, R> : PBLOperationBase<T, R>
        where T : GetMoMoPayResetPasswordReq, new()
        where R : GetMoMoPayResetPasswordRes, new()
    {
        public override R ExecuteOperation(T requestParameter)
        {
            var response = new R();

            // A null record or any status other than 1 skips all work, so a record this method has
            // already moved to 4 is not processed again here.
            var momoPayCallBackRequests = MomoPayCallBackRequestDBHelper.GetMomoPayCallBackRequest(requestParameter.Id);

            if (momoPayCallBackRequests != null && momoPayCallBackRequests.CallBackStatus == 1)
            {
                var host = MWServer.Instance.HostsFactory.GetHost(requestParameter.HostId);
                if (host != null)
                {
                    MOMOPayConfigurations configurations = new MOMOPayConfigurations()
                    {
                        TransactionType = MOMOPayTransactionType.GetOAuthToken,
                        MerchantLoginValue = requestParameter.MobileNumber,
                        BcAuthRefId = requestParameter.auth_req_id
                    };

                    var oAuthTokenExternalResponse = host.SendMessage(null, configurations);
                    if (oAuthTokenExternalResponse != null)
                    {
                        // This is a direct cast, so a non-null reply of another type throws
                        // InvalidCastException instead of being skipped.
                        var res = (MOMOPayExternalRes)oAuthTokenExternalResponse;

                        if (res != null && res.ResponseCode == HttpStatusCode.OK && !string.IsNullOrWhiteSpace(res.ResponseStr))
                        {
                            // A body that is not valid JSON makes JsonConvert throw, while valid
                            // JSON without an access_token only stops the chain.
                            var oAuthTokenRes = JsonConvert.DeserializeObject<oAuthTokenRes>(res.ResponseStr);

                            if (oAuthTokenRes != null && !string.IsNullOrWhiteSpace(oAuthTokenRes.access_token))
                            {
                                // The configuration is rebuilt instead of modified, so the second
                                // call carries only the token and the new transaction type, not
                                // the login value or auth reference.
                                configurations = new MOMOPayConfigurations()
                                {
                                    TransactionType = MOMOPayTransactionType.GetMerchantInfo,
                                    MerchantToken = oAuthTokenRes.access_token
                                };

                                var merchantInfoExternalResponse = host.SendMessage(null, configurations);
                                if (merchantInfoExternalResponse != null)
                                {
                                    res = (MOMOPayExternalRes)merchantInfoExternalResponse;

                                    if (res != null && res.ResponseCode == HttpStatusCode.OK && !string.IsNullOrWhiteSpace(res.ResponseStr))
                                    {
                                        // The record is saved before the redirect or the
                                        // notification, so its new status and body persist even if
                                        // either of those steps fails.
                                        momoPayCallBackRequests.CallBackStatus = 4;
                                        momoPayCallBackRequests.ResponseStr = res.ResponseStr;
                                        MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(momoPayCallBackRequests);

                                        // handle redirect scenario
                                        if (!string.IsNullOrWhiteSpace(requestParameter.CallBackURL) && requestParameter.CallBackURL == momoPayCallBackRequests.CallBackURL)
                                        {
                                            // The redirect happens only when the caller's URL
                                            // equals the one stored on the record. A blank or
                                            // mismatched URL falls through to the push-token
                                            // check.
                                            HttpContext.Current.Response.Redirect(requestParameter.CallBackURL);
                                        }
                                        // handle push notification scenario
                                        else if (!string.IsNullOrWhiteSpace(requestParameter.FBToken))
                                        {
                                            PushNotificationManager.Notify(requestParameter.FBToken);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Every path reaches this line with the same empty response, so callers cannot tell
            // success from an early stop by the return value.
            return response;
        }

    }
}
