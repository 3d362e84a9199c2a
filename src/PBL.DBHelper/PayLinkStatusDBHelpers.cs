/*
 * Reads used for pay-link status checks. It finds QR orders by merchant reference or order id, and
 * transactions by URN, id, receipt number or extra information. It also reads the merchant,
 * terminal and error rows around them. Several reads use LastOrDefault, so when more than one row
 * matches, the last one in the order Stubs.Store.Table yields wins. Single transaction and QR
 * order reads go through Stubs.Store.Copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.DbPropertyLayer;
using Newtonsoft.Json.Linq;

namespace PBL.DBHelper
{
    public static partial class QROrderDBHelper
    {
        public static QROrder GetQROrderByMerchantReference(string merchantReference, int merchantRefId, int terminalNodeId)
        {
            // All three keys must match; a reference reused on the same terminal yields the last
            // matching order.
            return Stubs.Store.Copy(Stubs.Store.Table<QROrder>().LastOrDefault(q => q.MerchantReference == merchantReference && q.MerchantRefId == merchantRefId && q.TerminalNodeId == terminalNodeId));
        }

        public static List<QROrderDetails> GetQROrderByOrderId(string orderId)
        {
            // Json.NET turns each order into a QROrderDetails by matching properties by name,
            // dropping QROrder members with no counterpart. An unknown order id gives an empty
            // list.
            return Stubs.Store.Table<QROrder>().Where(q => q.OrderId == orderId).Select(q => JObject.FromObject(q).ToObject<QROrderDetails>()).ToList();
        }
    }

    public static class mVisaTransactionDBHelper
    {
        public static mVisaTransaction GetmVisaTransaction(long id)
        {
            return Stubs.Store.Table<mVisaTransaction>().FirstOrDefault(t => t.Id == id);
        }
    }

    public static partial class TransactionDBHelper
    {
        public static Transaction GetTransactionByExternalReceiptNumberAndTerminalNode(string externalReceiptNo, int terminalNodeId)
        {
            return Stubs.Store.Copy(Stubs.Store.Table<Transaction>().LastOrDefault(t => t.ExternalReceiptNo == externalReceiptNo && t.TerminalNodeId == terminalNodeId));
        }

        /// <summary>A card transaction (one that went to a card host) of the merchant's terminal by its merchant reference.</summary>
        public static Transaction GetApprovalCardTransactionSelectByURN(string urn, int merchantRefId, int terminalNodeId)
        {
            return Stubs.Store.Copy(Stubs.Store.Table<Transaction>().LastOrDefault(t => t.HostRefId.HasValue && t.URN == urn && t.MerchantRefId == merchantRefId && t.TerminalNodeId == terminalNodeId));
        }

        public static Transaction GetApprovalCardTransactionSelectByTxnId(long txnId, int merchantRefId, int terminalNodeId)
        {
            // HostRefId must be set, and the id must belong to the given merchant and terminal;
            // otherwise the result is null.
            return Stubs.Store.Copy(Stubs.Store.Table<Transaction>().FirstOrDefault(t => t.HostRefId.HasValue && t.ID == txnId && t.MerchantRefId == merchantRefId && t.TerminalNodeId == terminalNodeId));
        }

        public static Transaction GetTransactionByExtraInformation(string extraInformation)
        {
            return Stubs.Store.Copy(Stubs.Store.Table<Transaction>().LastOrDefault(t => t.ExtraInformation == extraInformation));
        }
    }

    public static class BenefitErrorDBHelper
    {
        public static BenefitError GetBenefitError(Guid id)
        {
            return Stubs.Store.Table<BenefitError>().FirstOrDefault(e => e.Id == id);
        }
    }

    public static partial class MerchantDBHelper
    {
        public static List<Merchant> GetMerchantByMobile(string mobileNumber)
        {
            // Every merchant with exactly that mobile number is returned; none gives an empty
            // list.
            return Stubs.Store.Table<Merchant>().Where(m => m.MobileNumber == mobileNumber).ToList();
        }
    }

    public static partial class TerminalDBHelper
    {
        /// <summary>The merchant's terminal that takes digital QR payments (Tahweel or mVisa).</summary>
        public static Terminal GetMerchantDigitalQRTerminal(int merchantRefId)
        {
            // When a merchant has several such terminals, only the first is returned.
            return Stubs.Store.Table<Terminal>().FirstOrDefault(t => t.MerchantRefId == merchantRefId && (t.IsTahweel || t.IsMVisa));
        }
    }
}
