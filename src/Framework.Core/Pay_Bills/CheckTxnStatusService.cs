/*
 * Answers a payment status query by looking the payment up in one of several places and filling a
 * common response. Each host method first tries CheckCardTxn, which searches local card
 * transactions and stops there on a match. The UPG path forwards the query to the UPG host, while
 * the PWMS path resolves a QR order and checks mVisa first, then PWMS. The MoMoPay path reads a
 * stored callback record instead of calling out. All paths read merchant, terminal and channel
 * data held by the base class, and CheckCardTxn may rewrite the request's TxnId, which later
 * lookups in the same call then use.
 */
using Common.Constants;
using Common.Constants.Resources;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.CubeMessages.PayLink;
using Common.Message.IntegrationMessages;
using Common.Message.IntegrationMessages.Invoice;
using Common.Message.IntegrationMessages.MOMOPay;
using Common.Message.IntegrationMessages.PWMS;
using Common.Message.IntegrationMessages.UPG;
using PBL.Adapters;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using PBL.Security;
using PBL.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Framework.Core
{
    public class CheckTxnStatusService<T, R> : PayLinkOperationBase<T, R> where T : CheckTxnStatusReq, new() where R : CheckTxnStatusRes, new()
    {
        /// <summary>
        /// Returning false means the LogRequest checks in CallPWMSHost never fill ExternalRequest
        /// or ExternalResponse.
        /// </summary>
        protected override bool LogRequest => false;
        /// <summary>
        /// MoMoPay is offered only when the merchant is flagged for it and has an account id; both
        /// conditions are needed.
        /// </summary>
        public override bool AllowCallMoMoPay => requestMerchant.IsMoMoPay && requestMerchant.MomoPayAccountId.HasValue;
        /// <summary>
        /// UPG is allowed only when the configured environment name equals LIVE exactly.
        /// </summary>
        public override bool AllowCallUPG => PBL_App_GlobalResources.EnvironmentName == EnvironmentName.LIVE.ToString();
        /// <summary>
        /// This is the exact negation of AllowCallMoMoPay, so the QR terminal check applies to
        /// every merchant that cannot use MoMoPay.
        /// </summary>
        protected override bool CheckDigitalQrTerminal => !requestMerchant.IsMoMoPay || !requestMerchant.MomoPayAccountId.HasValue;
        protected override bool IsNotRequiredDigitalQrTerminal => true;
        /// <summary>
        /// A card match ends the method early; otherwise the UPG reply fills the response, and
        /// unpaid QR orders are then rechecked against the invoice cloud.
        /// </summary>
        protected override void CallUPGHost(T requestParameter, R responseParameter)
        {
            //CheckTxnStatus UPG

            if (CheckCardTxn(requestParameter, responseParameter))// chk for card
                return;

            UPGMessagesAdapter adapter = new UPGMessagesAdapter();
            ExternalUPGRequestBase reqMessage = null;
            ExternalUPGResponseBase resMessage = null;
            UPGReq req = new UPGReq();
            UPGRes res = new UPGRes();
            // The host is looked up before any message is built, so a missing host throws without
            // sending anything.
            HostsCommunicatorWithVariables host = MWServer.Instance.HostsFactory.GetHost(UPGConstants.UPGHost);
            if (host == null)
            {
                throw new PBLSystemException("Could not find UPG host");
            }
            // The adapter is filled from the host before conversion, and InitMessage must run
            // first so the converted request carries the request and channel values.
            FillAdapterData(requestParameter, adapter, host);
            InitMessage(requestParameter, req);
            reqMessage = adapter.ConvertToExternalRequest(req, MessageFormat.UPG_CheckTxnStatus);
            reqMessage.ServiceURl = "paylink.svc/api/CheckTxnStatus";
            resMessage = host.SendMessage(reqMessage);
            // Every response field is overwritten from the UPG reply; bool.Parse throws if Success
            // is not "True" or "False" in any letter case.
            InitResponse(responseParameter, resMessage);

            // The invoice cloud flags set below replace the ones copied from UPG, but only for
            // unpaid replies that carry a merchant reference.
            if (!resMessage.IsPaid && !string.IsNullOrEmpty(resMessage.MerchantReference))
            {
                // A non-numeric reference yields no order and skips the inquiry; for example
                // "12345" loads QR order 12345, while "INV-7" loads nothing.
                var qrOrder = long.TryParse(resMessage.MerchantReference, out long orderQRId) ? PBL.DBHelper.QROrderDBHelper.GetQROrder(orderQRId) : null;

                if (qrOrder != null)
                {
                    if (!string.IsNullOrWhiteSpace(qrOrder.OrderId))
                    {
                        OrderDetailsInqExternalReq orderDetailsInqExternalReq = new OrderDetailsInqExternalReq() { POID = qrOrder.OrderId };
                        var requestStr = Newtonsoft.Json.JsonConvert.SerializeObject(orderDetailsInqExternalReq);
                        OrderDetailsInqExternalRes invoiceCloudRes = InvoiceCloudCommunicator.Instance.SendRequest<OrderDetailsInqExternalRes>(orderDetailsInqExternalReq, InvoiceCloudCommunicatorServices.OrderDetailsInq, RequestLanguage);

                        if (invoiceCloudRes != null)
                        {
                            // For example, IsPaid with MaxNumberOfPayment 3 sets
                            // IsReachedMaxNumOfPayment and not IsAlreadyPaid; with 1 it is the
                            // reverse, and with 0 both are false.
                            responseParameter.IsReachedMaxNumOfPayment = invoiceCloudRes.IsPaid && invoiceCloudRes.MaxNumberOfPayment > 1;
                            responseParameter.IsAlreadyPaid = invoiceCloudRes.IsPaid && invoiceCloudRes.MaxNumberOfPayment == 1;
                            responseParameter.IsCancelled = invoiceCloudRes.OrderStatus == (int)OrderStatusEnum.OrderCanceled;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Only the length is checked: a missing reference passes, and a 301-character reference
        /// throws.
        /// </summary>
        protected override void ValidateRequestParam(T requestParameter)
        {
            if (!string.IsNullOrWhiteSpace(requestParameter.MerchantReference) && requestParameter.MerchantReference.Length > 300)
                throw new PBLSystemException("Invalid MerchantReference.");
        }
        /// <summary>
        /// Copies each field straight from the UPG reply; Success arrives as text and is parsed.
        /// </summary>
        protected void InitResponse(R responseParameter, ExternalUPGResponseBase res)
        {
            responseParameter.AmountTrxn = res.AmountTrxn;
            responseParameter.CubeTxnId = res.CubeTxnId;
            responseParameter.Date = res.Date;
            responseParameter.ExternalTxnId = res.ExternalTxnId;
            responseParameter.IsAlreadyPaid = res.IsAlreadyPaid;
            responseParameter.IsCancelled = res.IsCancelled;
            responseParameter.IsMVisaPaid = res.IsMVisaPaid;
            responseParameter.IsPaid = res.IsPaid;
            responseParameter.IsReachedMaxNumOfPayment = res.IsReachedMaxNumOfPayment;
            responseParameter.IsTahweelPaid = res.IsTahweelPaid;
            responseParameter.MerchantReference = res.MerchantReference;
            responseParameter.Message = res.Message;
            responseParameter.NetworkReference = res.NetworkReference;
            responseParameter.PaidThrough = res.PaidThrough;
            responseParameter.Payer = res.Payer;
            responseParameter.PayerName = res.PayerName;
            responseParameter.Reference = res.Reference;
            responseParameter.Scheme = res.Scheme;
            responseParameter.Success = bool.Parse(res.Success);
            responseParameter.SystemReference = res.SystemReference;
            responseParameter.SystemTxnId = res.SystemTxnId;
            responseParameter.TxnDate = res.TxnDate;
        }
        /// <summary>
        /// TxnId may already hold SystemReference here, because CheckCardTxn copies it over before
        /// this runs; the identity fields come from merchantChannel.
        /// </summary>
        protected void InitMessage(T requestParameter, UPGReq req)
        {
            req.TxnId = (long)requestParameter.TxnId;
            req.SystemReference = requestParameter.SystemReference;
            req.MerchantReference = requestParameter.MerchantReference;
            req.SecureHash = merchantChannel.UPGSecretKey;
            req.DateTimeLocalTrxn = requestParameter.DateTimeLocalTrxn;
            req.MerchantId = merchantChannel.UPGMerchantId.ToString();
            req.TerminalId = merchantChannel.WebTerminalId;
        }

        /// <summary>
        /// At least one identifier is required; for example, an empty MerchantReference, TxnId 0
        /// and SystemReference 0 give InvalidRequest.
        /// </summary>
        protected override void CallPWMSHost(T requestParameter, R responseParameter) //CheckTxnStatus
        {
            if (string.IsNullOrWhiteSpace(requestParameter.MerchantReference) && requestParameter.TxnId <= 0 && !(requestParameter.SystemReference > 0))
            {
                throw new PBLSystemException(MwServerConstants.InvalidRequest);
            }

            if (CheckCardTxn(requestParameter, responseParameter))// chk for card
                return;

            // A merchant reference is looked up within the merchant and terminal node; otherwise
            // TxnId is used, which CheckCardTxn may have set from SystemReference.
            QROrder qrOrder = null;
            if (!string.IsNullOrWhiteSpace(requestParameter.MerchantReference))
            {
                qrOrder = QROrderDBHelper.GetQROrderByMerchantReference(requestParameter.MerchantReference, requestMerchant.MerchantRefId, requestTerminal.NodeId);
            }
            else
            {
                qrOrder = PBL.DBHelper.QROrderDBHelper.GetQROrder((long)requestParameter.TxnId);
            }

            if (qrOrder == null)
            {
                throw new PBLSystemException(MwServerConstants.InvalidTxnId);
            }

            // Orders without a merchant id pass; a mismatched merchant gets the same error as a
            // missing order, so no other merchant's order is confirmed.
            if (qrOrder.MerchantRefId.HasValue)
            {
                if (qrOrder.MerchantRefId.Value != requestMerchant.MerchantRefId)
                {
                    throw new PBLSystemException(MwServerConstants.InvalidTxnId);
                }
            }

            // The inquiry result is kept so that unpaid orders can take the invoice flags near the
            // end.
            OrderDetailsInqExternalRes invoiceCloudRes = null;
            if (!string.IsNullOrWhiteSpace(qrOrder.OrderId))
            {
                OrderDetailsInqExternalReq orderDetailsInqExternalReq = new OrderDetailsInqExternalReq() { POID = qrOrder.OrderId };
                var requestStr = Newtonsoft.Json.JsonConvert.SerializeObject(orderDetailsInqExternalReq);
                invoiceCloudRes = InvoiceCloudCommunicator.Instance.SendRequest<OrderDetailsInqExternalRes>(orderDetailsInqExternalReq, InvoiceCloudCommunicatorServices.OrderDetailsInq, RequestLanguage);
                // If the invoice is paid but this order row has no TransactionId, the order is
                // replaced by the row with the same OrderId and the highest TransactionId, so
                // later checks use the paid attempt.
                if (invoiceCloudRes != null && invoiceCloudRes.IsPaid && !qrOrder.TransactionId.HasValue && !string.IsNullOrWhiteSpace(requestParameter.MerchantReference))
                {
                    QROrderDetails orderDetails = QROrderDBHelper.GetQROrderByOrderId(qrOrder.OrderId).OrderByDescending(s => s.TransactionId).FirstOrDefault();
                    qrOrder = new QROrder()
                    {
                        Id = orderDetails.Id,
                        mVisaOrderId = orderDetails.mVisaOrderId,
                        PWMSTxnId = orderDetails.PWMSTxnId,
                        Validity = orderDetails.Validity,
                        MerchantReference = orderDetails.MerchantReference,
                        MerchantRefId = orderDetails.MerchantRefId,
                        TerminalNodeId = orderDetails.TerminalNodeId,
                        OrderId = orderDetails.OrderId,
                        BillNumber = orderDetails.BillNumber,
                        AdditionalDataField = orderDetails.AdditionalDataField,
                        TransactionId = orderDetails.TransactionId,
                        TransactionReference = orderDetails.TransactionReference,
                        ReqTerminalNodeId = orderDetails.ReqTerminalNodeId
                    };
                }
            }

            // These flags and ids collect the outcome of the mVisa and PWMS checks and decide
            // CubeTxnId, IsPaid and PaidThrough below.
            bool pwmsPaid = false;
            bool mVisaPaid = false;
            long mVisaTransactionId = 0;

            long txnId = 0;

            // mVisa is checked first; a payment found here skips the PWMS query entirely.
            if (qrOrder.mVisaOrderId.GetValueOrDefault() > 0)
            {
                var mVisaOrder = PBL.DBHelper.mVisaOrderDBHelper.GetmVisaOrder(qrOrder.mVisaOrderId.Value);
                if (mVisaOrder != null)
                {
                    if (mVisaOrder.mVisaTransactionId.GetValueOrDefault() > 0)
                    {
                        var transactionId = mVisaOrder.mVisaTransactionId.GetValueOrDefault();
                        var mVisaTransaction = PBL.DBHelper.mVisaTransactionDBHelper.GetmVisaTransaction(transactionId);

                        // Payment counts as made only when the order, its transaction id and the
                        // transaction record all exist.
                        if (mVisaTransaction != null)
                        {
                            mVisaPaid = true;
                            responseParameter.IsMVisaPaid = true;
                            mVisaTransactionId = mVisaTransaction.TransactionId.Value;
                            responseParameter.ExternalTxnId = mVisaTransaction.ReferenceNumber;

                            var transaction = PBL.DBHelper.TransactionDBHelper.GetTransaction(mVisaTransaction.TransactionId.Value);

                            if (transaction != null)
                            {
                                responseParameter.Date = transaction.Date;
                                // The date is written as twelve digits: two-digit year, month,
                                // day, 24-hour hour, minute, second.
                                responseParameter.TxnDate = Convert.ToString(transaction.Date.Value.ToString("yyMMddHHmmss"));
                                // Each part is converted to int on its own before adding, so any
                                // fractions are rounded per part rather than on the total.
                                responseParameter.AmountTrxn = Convert.ToInt32(transaction.Amount) + Convert.ToInt32(transaction.FeeAmount.GetValueOrDefault()) + Convert.ToInt32(transaction.TipAmount.GetValueOrDefault());
                                responseParameter.SystemTxnId = Convert.ToString(transaction.ID);
                                responseParameter.SystemReference = transaction.ID;
                                // The local RRN is used only when the mVisa record gave no
                                // reference number.
                                if (string.IsNullOrWhiteSpace(responseParameter.ExternalTxnId))
                                {
                                    responseParameter.ExternalTxnId = transaction.RRN.ToString();
                                }
                            }
                        }
                    }
                }
            }

            // PWMS is asked only when mVisa found no payment and the order has a positive PWMS
            // transaction id.
            if (!mVisaPaid && qrOrder.PWMSTxnId.GetValueOrDefault() > 0)
            {
                GetTransactionStatusReq statusREQ = new GetTransactionStatusReq() { TxnId = qrOrder.PWMSTxnId.GetValueOrDefault() };
                statusREQ.ChannelId = this.CubePwmsChannelId;
                var req = statusREQ;
                // The hash covers the transaction id and channel id, composed by
                // SecureHashGenerator and signed with the PWMS secret key.
                Dictionary<string, string> datadictionary = new Dictionary<string, string>();
                datadictionary.Add(SecureHashKeys.transactionId.ToString(), Convert.ToString(req.TxnId));
                datadictionary.Add(SecureHashKeys.ChannelId.ToString(), req.ChannelId.ToString());
                string data = SecureHashGenerator.ComposeData(datadictionary);

                req.SecureHash = SecureHash.GenerateSecureHash(data, this.CubePwmsSecretKey);
                if (LogRequest)
                {
                    this.ExternalRequest = Newtonsoft.Json.JsonConvert.SerializeObject(req);
                }
                GetTransactionStatusRes statusRES = PWMSCommunicator.Instance.SendRequest<GetTransactionStatusRes>(req, PWMSCommunicatorActions.GetTransactionStatus, RequestLanguage);

                // A null reply is treated as a connection failure and stops the check.
                if (statusRES == null)
                {
                    throw new PBLSystemException(MwServerConstants.ServerConnectionError);
                }
                if (LogRequest)
                {
                    this.ExternalResponse = Newtonsoft.Json.JsonConvert.SerializeObject(statusRES);
                }
                responseParameter.ExternalTxnId = statusRES.ExternalTxnId;
                responseParameter.Message = statusRES.Message;
                responseParameter.Scheme = statusRES.SenderScheme;
                responseParameter.PayerName = statusRES.SenderName;
                responseParameter.Payer = statusRES.SenderNumber;

                // Only status 1 counts as paid; any other value leaves the order unpaid.
                pwmsPaid = statusRES.TxnStatus == 1;

                if (pwmsPaid)
                {
                    responseParameter.IsTahweelPaid = true;
                    // The local transaction is matched by the PWMS external id and the order's
                    // terminal node; if none is found, txnId stays 0 while IsPaid is still true.
                    var transaction = PBL.DBHelper.TransactionDBHelper.GetTransactionByExternalReceiptNumberAndTerminalNode(statusRES.ExternalTxnId, qrOrder.TerminalNodeId.GetValueOrDefault());
                    if (transaction != null)
                    {
                        txnId = transaction.ID;
                        responseParameter.Date = transaction.Date;
                        responseParameter.TxnDate = Convert.ToString(transaction.Date.Value.ToString("yyMMddHHmmss"));
                        responseParameter.AmountTrxn = Convert.ToInt32(transaction.Amount) + Convert.ToInt32(transaction.FeeAmount.GetValueOrDefault()) + Convert.ToInt32(transaction.TipAmount.GetValueOrDefault());
                        responseParameter.SystemTxnId = Convert.ToString(transaction.ID);
                        responseParameter.SystemReference = transaction.ID;
                    }
                }
            }

            // The mVisa outcome is used when it paid or when the order is mVisa-only; for example,
            // an unpaid mVisa-only order gets CubeTxnId 0, IsPaid false and an empty message that
            // later becomes "Success".
            if (mVisaPaid || (qrOrder.mVisaOrderId.HasValue && !qrOrder.PWMSTxnId.HasValue))
            {
                responseParameter.CubeTxnId = mVisaTransactionId;
                responseParameter.IsPaid = mVisaPaid;
                responseParameter.Message = string.Empty;
            }
            else
            {
                responseParameter.CubeTxnId = txnId;
                responseParameter.IsPaid = pwmsPaid;
            }

            // Invoice flags apply only when neither channel paid, so a confirmed payment is not
            // overridden by the invoice state.
            if (!mVisaPaid && !pwmsPaid)
            {
                if (invoiceCloudRes != null)
                {
                    responseParameter.IsReachedMaxNumOfPayment = invoiceCloudRes.IsPaid && invoiceCloudRes.MaxNumberOfPayment > 1;
                    responseParameter.IsAlreadyPaid = invoiceCloudRes.IsPaid && invoiceCloudRes.MaxNumberOfPayment == 1;
                    responseParameter.IsCancelled = invoiceCloudRes.OrderStatus == (int)OrderStatusEnum.OrderCanceled;
                }
            }

            if (mVisaPaid)
            {
                responseParameter.PaidThrough = SupportChannel.MVISAQR.ToString();
            }

            else if (pwmsPaid)
            {
                responseParameter.PaidThrough = SupportChannel.PWTAHWEELQR.ToString();
            }

            // Reference stays unset when no local transaction id was found.
            if (responseParameter.CubeTxnId > 0)
            {
                responseParameter.Reference = responseParameter.CubeTxnId.ToString();
            }
            responseParameter.NetworkReference = responseParameter.ExternalTxnId;
            responseParameter.MerchantReference = qrOrder.MerchantReference;
            responseParameter.Success = true;
            // A message from PWMS is kept; otherwise the default text is used.
            responseParameter.Message = string.IsNullOrWhiteSpace(responseParameter.Message) ? "Success" : responseParameter.Message;
        }
        /// <summary>
        /// Works from the callback record stored for the R2P reference and does not call any host.
        /// </summary>
        protected override void CallMoMoPayCHost(T requestParameter, R responseParameter) //CheckTxnStatus MoMoPay
        {
            Guid momoPayR2PRef;
            // The reference must parse as a GUID, because that is the key for the stored callback.
            if (string.IsNullOrWhiteSpace(requestParameter.MoMoPayR2PRef) || !Guid.TryParse(requestParameter.MoMoPayR2PRef, out momoPayR2PRef))
            {
                throw new PBLSystemException(MwServerConstants.InvalidRequest);
            }

            var momoPayCallbackRequest = PBL.DBHelper.MomoPayCallBackRequestDBHelper.GetMomoPayCallBackRequest(momoPayR2PRef);


            // A record passes if its type is CallBack or its status is Paid; only a missing
            // record, or one failing both, is rejected.
            if (momoPayCallbackRequest == null || (momoPayCallbackRequest.CallBackType != (int)MomoPayCallBackTypeEnum.CallBack && momoPayCallbackRequest.CallBackStatus != (int)MomoPayCallBackStatusEnum.Paid))
            {
                throw new PBLSystemException(MwServerConstants.InvalidTxnId);
            }

            // Both ids take the callback's transaction id, or 0 when it has none.
            responseParameter.CubeTxnId = responseParameter.SystemReference = momoPayCallbackRequest.TransactionId.GetValueOrDefault();
            if (responseParameter.CubeTxnId > 0)
            {
                responseParameter.Reference = responseParameter.CubeTxnId.ToString();
            }

            GetR2PStatusRes r2pStatusRes = null;
            // Without stored response text the result stays null, so the status, reason and
            // network reference below end up null and IsPaid false.
            if (!string.IsNullOrWhiteSpace(momoPayCallbackRequest.ResponseStr))
            {
                r2pStatusRes = Newtonsoft.Json.JsonConvert.DeserializeObject<GetR2PStatusRes>(momoPayCallbackRequest.ResponseStr);
            }

            // Reasons are translated only for failed, non-pending results, and always into
            // English; unknown codes get the default message.
            if (r2pStatusRes != null && r2pStatusRes.status != "SUCCESSFUL" && momoPayCallbackRequest.CallBackStatus != (int)MomoPayCallBackStatusEnum.Pending)
            {
                switch (r2pStatusRes.reason)
                {
                    case "INTERNAL_PROCESSING_ERROR":
                        r2pStatusRes.reason = GetErrorMessage(ErrorMessagesEnum.MomoPay_INTERNAL_PROCESSING_ERROR, CUBELang.En);
                        break;
                    case "COULD_NOT_PERFORM_TRANSACTION":
                        r2pStatusRes.reason = GetErrorMessage(ErrorMessagesEnum.MomoPay_COULD_NOT_PERFORM_TRANSACTION, CUBELang.En);
                        break;
                    case "PAYER_NOT_FOUND":
                        r2pStatusRes.reason = GetErrorMessage(ErrorMessagesEnum.MomoPay_PAYER_NOT_FOUND, CUBELang.En);
                        break;
                    case "PAYER_LIMIT_REACHED":
                        r2pStatusRes.reason = GetErrorMessage(ErrorMessagesEnum.MomoPay_PAYER_LIMIT_REACHED, CUBELang.En);
                        break;
                    default:
                        r2pStatusRes.reason = GetErrorMessage(ErrorMessagesEnum.MomoPay_DEFAULT, CUBELang.En);
                        break;
                }
            }

            responseParameter.NetworkReference = r2pStatusRes?.financialTransactionId;
            // Success mirrors IsPaid here, unlike the other paths, which report Success true even
            // when unpaid.
            responseParameter.Success = responseParameter.IsPaid = r2pStatusRes?.status == "SUCCESSFUL";
            responseParameter.IsMoMoPayPaid = true;
            responseParameter.Message = r2pStatusRes?.status;
            responseParameter.PaidThrough = SupportChannel.PWTAHWEELQR.ToString();
            responseParameter.Reason = r2pStatusRes?.reason;
        }
        /// <summary>
        /// Returns true when a matching card transaction was found and has filled the response, so
        /// callers stop. It copies SystemReference into TxnId first, and that change stays on the
        /// request for later steps.
        /// </summary>
        protected bool CheckCardTxn(T requestParameter, R responseParameter)
        {
            if (requestParameter.SystemReference > 0)
            {
                requestParameter.TxnId = requestParameter.SystemReference;
            }

            if (!string.IsNullOrWhiteSpace(requestParameter.MerchantReference) || requestParameter.TxnId > 0)
            {
                int nodeId = 0;


                // The terminal already loaded for the request is reused when the ids match;
                // otherwise the database is asked, and nodeId stays 0 if no terminal is found.
                if (requestTerminal.TerminalId == Convert.ToDecimal(requestParameter.TerminalId)) // no need to get terminal from DB b/c request terminal is already fetched.
                {
                    nodeId = requestTerminal.NodeId;
                }
                else
                {
                    var terminal = PBL.DBHelper.TerminalDBHelper.GetTerminalByTerminalId(Convert.ToDecimal(requestParameter.TerminalId));
                    if (terminal != null)
                    {
                        nodeId = terminal.NodeId;
                    }
                }


                Transaction transaction = null;
                // A merchant reference takes priority over TxnId, matching the lookup order in
                // CallPWMSHost.
                if (!string.IsNullOrWhiteSpace(requestParameter.MerchantReference))
                    transaction = PBL.DBHelper.TransactionDBHelper.GetApprovalCardTransactionSelectByURN(requestParameter.MerchantReference, requestMerchant.MerchantRefId, nodeId);
                else
                    transaction = PBL.DBHelper.TransactionDBHelper.GetApprovalCardTransactionSelectByTxnId((long)requestParameter.TxnId, requestMerchant.MerchantRefId, nodeId);
                if (transaction != null)
                {
                    if (!string.IsNullOrWhiteSpace(transaction.OrderId))
                    {
                        int invoiceOrderId = 0;
                        // Only numeric order ids are sent to the invoice cloud, and only the payer
                        // name is taken from the reply.
                        if (int.TryParse(transaction.OrderId, out invoiceOrderId))
                        {
                            OrderDetailsInqExternalReq orderDetailsInqExternalReq = new OrderDetailsInqExternalReq() { OrderId = invoiceOrderId };
                            OrderDetailsInqExternalRes invoiceCloudRes = InvoiceCloudCommunicator.Instance.SendRequest<OrderDetailsInqExternalRes>(orderDetailsInqExternalReq, InvoiceCloudCommunicatorServices.OrderDetailsInq, RequestLanguage);

                            if (invoiceCloudRes != null)
                            {
                                responseParameter.PayerName = invoiceCloudRes.PayerName;
                            }
                        }
                    }

                    responseParameter.Date = transaction.Date;
                    // A missing date falls back to DateTime.MinValue, which formats as
                    // "010101000000".
                    responseParameter.TxnDate = Convert.ToString(transaction.Date.GetValueOrDefault().ToString("yyMMddHHmmss"));
                    responseParameter.AmountTrxn = Convert.ToInt32(transaction.Amount) + Convert.ToInt32(transaction.FeeAmount.GetValueOrDefault()) + Convert.ToInt32(transaction.TipAmount.GetValueOrDefault());
                    responseParameter.SystemTxnId = Convert.ToString(transaction.ID);
                    responseParameter.SystemReference = transaction.ID;
                    responseParameter.PaidThrough = SupportChannel.WEBPAY.ToString();
                    responseParameter.MerchantReference = transaction.URN;
                    // The RRN is preferred; the external receipt number is used only when no RRN
                    // is stored.
                    responseParameter.NetworkReference = responseParameter.ExternalTxnId = transaction.RRN.HasValue ? transaction.RRN.ToString() : transaction.ExternalReceiptNo;
                    // IsPaid is true only for an Approved response code, while Success is set true
                    // for any match.
                    responseParameter.IsPaid = transaction.ResponseCode.HasValue && transaction.ResponseCode.Value == (int)TransactionResult.Approved;
                    responseParameter.Success = true;
                    return true;
                }
            }
            return false;
        }

    }
}
