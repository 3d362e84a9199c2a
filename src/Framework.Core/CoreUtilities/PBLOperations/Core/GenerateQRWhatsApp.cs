/*
 * Produces a QR payment code, as a base64 image, for a merchant found by mobile number, with no
 * caller authentication. ValidateRequest checks the amount and the mobile number. BeforeExecute
 * resolves the merchant and its digital QR terminal and writes their ids into the request.
 * CallPWMSHost depends on those ids to run GenerateQRService, confirm the created QR order and
 * render the returned QR string.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.CubeMessages;
using Common.Message.CubeMessages.PayLink;
using Common.Message.IntegrationMessages.MOMOPay;
using Framework.Definitions;
using PBL.Adapters;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using PBL.ISOEngine;
using PBL.Utilities;
using System;
using System.IO;
using System.Linq;
using System.Web;

namespace Framework.Core
{
    /// <summary>
    /// Closes the generic operation over the WhatsApp request and response types.
    /// </summary>
    public class GenerateQRWhatsApp : GenerateQRWhatsApp<GenerateQRWhatsAppReq, GenerateQRWhatsAppRes>
    {
    }

    public class GenerateQRWhatsApp<T, R> : PayLinkOperationBase<T, R> where T : GenerateQRWhatsAppReq, new() where R : GenerateQRWhatsAppRes, new()
    {
        public override bool AllowAnonymous => true;
        protected override void ValidateRequest(T requestParameter)
        {
            // A null request fails at once with the invalid request code, before any field checks.
            if (requestParameter == null)
            {
                throw new PBLSystemException(MwServerConstants.InvalidRequest);
            }

            var amount = requestParameter.Amount;
            if (amount <= decimal.Zero)
            {
                // Field problems are collected in the inherited errors list, so one exception
                // reports all of them.
                errors.Add(MwServerConstants.InvalidAmount);
            }

            if (string.IsNullOrWhiteSpace(requestParameter.MobileNumber))
            {
                errors.Add(MwServerConstants.InvalidMobileNumber);
            }

            if (errors.Any())
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                foreach (var errorString in errors)
                {
                    // Each error is prefixed with a comma; with two errors the text ",A,B" is
                    // trimmed to "A,B" before formatting.
                    sb.Append("," + errorString);
                }

                throw new PBLSystemException(string.Format(MwServerConstants.RequestFieldsRequiredError, sb.ToString().Trim(new char[] { ',' })));
            }
        }

        protected override void BeforeExecute(T requestParameter, R responseParameter)
        {
            // When several merchants share the mobile number, the first one returned is used.
            Merchant merchant = MerchantDBHelper.GetMerchantByMobile(requestParameter.MobileNumber).FirstOrDefault();

            if (merchant == null)
            {
                throw new PBLBusinessException(MwServerConstants.InvalidMobileNumber);
            }

            Terminal terminal = TerminalDBHelper.GetMerchantDigitalQRTerminal(merchant.MerchantRefId);
            if (terminal == null)
            {
                // A merchant with no digital QR terminal is rejected with the same mobile number
                // code as an unknown merchant.
                throw new PBLBusinessException(MwServerConstants.InvalidMobileNumber);
            }

            requestParameter.MerchantId = merchant.MerchantId.ToString();
            requestParameter.TerminalId = terminal.TerminalId.ToString();
        }

        protected override void CallPWMSHost(T requestParameter, R responseParameter)
        {
            // The currency's decimal fraction drives the conversion of the amount before it is
            // sent to GenerateQRService.
            var decimalFraction = CurrencyManagement.GetDecimalFraction(requestParameter.CurrencyId);
            var amount = requestParameter.Amount;
            var service = new GenerateQRService() { AllowAnonymous = true };
            // The inner service also runs anonymously. The local timestamp uses a 20-digit
            // pattern, and the request asks for a Tahweel QR, not an mVisa one.
            var res = service.ExecuteOperation(new GenerateQRReq() { Amount = AmountConverter.ConvertFromPiaster(amount, decimalFraction), MerchantId = requestParameter.MerchantId, TerminalId = requestParameter.TerminalId, MerchantReference = requestParameter.MerchantReference, DateTimeLocalTrxn = DateTime.Now.ToString("yyyyMMddHHmmssffffff"), mVisaQR = false, TahweelQR = true });

            // A failed generation does not stop here: the order lookup below decides whether to
            // throw, and Success is reassigned from res at the end.
            if (!res.Success)
            {
                responseParameter.Success = false;
            }

            var result = QROrderDBHelper.GetQROrder(res.TxnId);
            // The QR order must exist and carry a PWMSTxnId; otherwise the call fails with the
            // invalid transaction id code.
            if (result == null || !result.PWMSTxnId.HasValue)
            {
                throw new PBLBusinessException(MwServerConstants.InvalidTxnId);
            }

            var code = CodeDescriptor.Init(res.ISOQR);

            // When the QR string cannot be encoded, QRImage stays unset while the other fields are
            // still filled.
            if (code != null && code.TryEncode())
            {
                using (var stm = new MemoryStream())
                {
                    code.Render(stm);
                    responseParameter.QRImage = Convert.ToBase64String(stm.ToArray());
                }
            }

            responseParameter.Success = res.Success;
            responseParameter.Message = res.Message;
            responseParameter.MName = res.MName;
            responseParameter.Validity = result.Validity.ToString();
            // The generated transaction id is returned both as TxnId and as SystemReference.
            responseParameter.TxnId = responseParameter.SystemReference = res.TxnId;
        }
    }
}
