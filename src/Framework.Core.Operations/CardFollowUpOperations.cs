using System;
using System.Linq;
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Message.IntegrationMessages;
using Common.Message.NPGMessages;
using Common.Message.NPSMessages;
using Common.Message.TransactionMessages;
using Framework.Definitions;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using PBL.Utilities;

namespace Framework.Core
{
    // The follow-up operations ExecuteTransaction calls. Their first-commit files (Framework/Core/RefundSale/RefundSaleNPS.cs,
    // _automation/.../RefundSaleNPG.cs, Gateway/.../FetchCustomerReceipt.cs) stand on TransformOperationBase and are not
    // in the build; these do the same jobs on the store and the hosts until those files come in.

    /// <summary>Refunds (or voids) a sale at the domestic switch: the refund goes to the host as a card request, and an
    /// approved one is stored as a refund of the original transaction.</summary>
    public abstract class CardRefundOperation<T, R> : PBLOperationBase<T, R>
        where T : RefundSaleNPSReq, new()
        where R : ResponseBase, new()
    {
        public bool AllowAnonymous { get; set; }

        protected abstract ExternalResponseBase Send(CardHostReq request);

        protected Transaction Refund(T request, Action<string> fail)
        {
            var original = request.Transaction;
            int decimalFraction = CurrencyManagement.GetDecimalFraction(original.CurrencyId);
            var answer = Send(new CardHostReq
            {
                MessageTypeID = MessageTypeConstants.MT0200,
                ProcessingCode = ProcessingCodeConstants.PC200000,
                PAN = request.PAN,
                Track2Data = request.Track2Data,
                DateExpiration = request.DateExpiration,
                cvv2 = request.CVV,
                PinBlock = request.PinBlock,
                AmountTrxn = AmountConverter.ConvertToPiaster(request.Amount, decimalFraction).ToString("0"),
                CurrencyCodeTrxn = original.CurrencyId.ToString(),
                RetrievalRefNr = original.ExternalReceiptNo,
                CardAcceptorTerminalID = original.TerminalId.ToString(),
                CardAcceptorIDcode = original.MerchantId.ToString("0"),
                DateTimeLocalTrxn = DateTime.Now.ToString("yyMMddHHmmss")
            }) as CardHostRes;
            if (answer == null || answer.ActionCode != MiGSConstants.SuccessActionCode)
            {
                fail(answer == null ? MwServerConstants.ServerConnectionError : answer.Message ?? answer.ActionCode);
                return null;
            }
            var refund = new Transaction
            {
                Date = DateTime.Now,
                Amount = Convert.ToDecimal(answer.AmountTrxn),
                MerchantId = original.MerchantId,
                MerchantRefId = original.MerchantRefId,
                TerminalId = original.TerminalId,
                TerminalNodeId = original.TerminalNodeId,
                CurrencyId = original.CurrencyId,
                ResponseCode = 0,
                TxnTypeId = (int)TransactionTypeLookup.Refund,
                CardNo = original.CardNo,
                CardHolderName = original.CardHolderName,
                HostRefId = original.HostRefId,
                AuthCode = answer.ApprovalCode,
                ExternalReceiptNo = answer.RetrievalRefNr,
                STAN = answer.SystemTraceNr,
                ReceiptToken = Guid.NewGuid().ToString("N"),
                OriginalTxnId = original.ID,
                IsRefund = true,
                AggregatorId = original.AggregatorId
            };
            refund.ID = TransactionDBHelper.SaveTransaction(refund);
            if (request.RefundTransactionDetails != null)
            {
                request.RefundTransactionDetails.OriginalTxnId = refund.ID;
                RefundTransactionDetailsDBHelper.SaveRefundTransactionDetails(request.RefundTransactionDetails);
            }
            return refund;
        }
    }

    public class RefundSaleNPS : CardRefundOperation<RefundSaleNPSReq, RefundSaleNPSRes>
    {
        protected override ExternalResponseBase Send(CardHostReq request) => NPSCommunicator.Instance.SendMessage(request);

        public override RefundSaleNPSRes ExecuteOperation(RefundSaleNPSReq request)
        {
            var response = new RefundSaleNPSRes();
            response.Transaction = Refund(request, error => response.Errors.Add(error));
            response.Success = response.Transaction != null ? ExecutionResult.Successful : ExecutionResult.Failed;
            return response;
        }
    }

    public class RefundSaleNPG : CardRefundOperation<RefundSaleNPGReq, RefundSaleNPGRes>
    {
        protected override ExternalResponseBase Send(CardHostReq request) => NPGCommunicator.Instance.SendMessage(request);

        public override RefundSaleNPGRes ExecuteOperation(RefundSaleNPGReq request)
        {
            var response = new RefundSaleNPGRes();
            response.Transaction = Refund(request, error => response.Errors.Add(error));
            response.Success = response.Transaction != null ? SuccessEnum.Success : SuccessEnum.Fail;
            response.ExternalTxnId = response.Transaction?.ID.ToString();
            return response;
        }
    }

    /// <summary>The receipt of a transaction by its receipt token: number, date, card holder and masked card.</summary>
    public class FetchCustomerReceipt : PBLOperationBase<FetchCustomerReceiptReq, FetchCustomerReceiptRes>
    {
        public bool AllowAnonymous { get; set; }

        public override FetchCustomerReceiptRes ExecuteOperation(FetchCustomerReceiptReq request)
        {
            var transaction = Stubs.Store.Table<Transaction>().FirstOrDefault(t => t.ReceiptToken == request.ReceiptToken);
            if (transaction == null)
            {
                return new FetchCustomerReceiptRes { Success = SuccessEnum.Fail, Message = MwServerConstants.TransactionNotFound };
            }
            return new FetchCustomerReceiptRes
            {
                Success = SuccessEnum.Success,
                TransactionId = transaction.ID,
                ReceiptNo = transaction.ExternalReceiptNo,
                TransactionDateTime = transaction.Date.GetValueOrDefault(),
                CardHolderName = transaction.CardHolderName,
                MaskCard = transaction.CardNo
            };
        }
    }
}
