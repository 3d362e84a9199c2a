/*
 * Lookup and save helpers over Stubs.Store tables for the card flow. They cover terminals,
 * merchants by UPG id, account view models, replay checks, configuration profile parameters, BIN
 * routes, tokens, push orders, user profiles, and records that are only saved. Lookups return the
 * first match or null, and saves return Save's result. Lookups that chain two tables (a merchant
 * by UPG id, a replay by terminal) return null or false when the first step finds nothing.
 */
using System.Collections.Generic;
using System.Linq;
using Common.Constants;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static partial class TerminalDBHelper
    {
        /// <summary>
        /// The enum is compared by its int value with TerminalTypeId.
        /// </summary>
        public static List<Terminal> GetAllTerminalsByMerchantAndTerminalTypeName(long merchantRefId, TerminalTypes terminalType)
        {
            return Stubs.Store.Table<Terminal>().Where(t => t.MerchantRefId == merchantRefId && t.TerminalTypeId == (int)terminalType).ToList();
        }

        /// <summary>
        /// "Default" here means the merchant's first terminal in table order; no flag is checked.
        /// </summary>
        public static Terminal GetOneDefaultTerminalByMerchantRefId(long merchantRefId)
        {
            return Stubs.Store.Table<Terminal>().FirstOrDefault(t => t.MerchantRefId == merchantRefId);
        }
    }

    public static partial class TerminalMerchantDBHelper
    {
        public static TerminalMerchant GetTerminalMerchantByNodeId(long nodeId, long merchantRefId)
        {
            // Both the node and the merchant must match, so a node of another merchant gives null.
            return Stubs.Store.Table<TerminalMerchant>().FirstOrDefault(t => t.TerminalNodeId == nodeId && t.MerchantRefId == merchantRefId);
        }
    }

    public static partial class UPGAccountDataDBHelper
    {
        public static Merchant GetMerchantByUPGMerchantId(string upgMerchantId)
        {
            // Two steps: the UPG merchant id finds the account, then the merchant whose
            // UPGAccountId is that account's id. An unknown id gives null.
            var account = Stubs.Store.Table<UPGAccountData>().FirstOrDefault(a => a.UPGMerchantId == upgMerchantId);
            return account == null ? null : Stubs.Store.Table<Merchant>().FirstOrDefault(m => m.UPGAccountId == account.Id);
        }
    }

    public static partial class MPGSAccountDBHelper
    {
        public static MPGSAccountVM GetMPGSAccountByMerchantRefIdTxn(long merchantRefId, long bankId, int hostRefId)
        {
            // hostRefId narrows the merchant's accounts to one host. The match is copied into the
            // view model through JSON, or null is returned when none matches.
            var account = Stubs.Store.Table<MPGSAccount>().FirstOrDefault(a => a.MerchantRefId == merchantRefId && a.BankId == bankId && a.HostRefId == hostRefId);
            return account == null ? null : Newtonsoft.Json.Linq.JObject.FromObject(account).ToObject<MPGSAccountVM>();
        }
    }

    public static class CommunicationLogDBHelper
    {
        /// <summary>Whether the terminal already sent a request stamped with this local date and time.</summary>
        public static bool CheckRequestReplay(decimal terminalId, string requestDateTime)
        {
            // The replay check first turns the terminal id into its node. An unknown terminal
            // returns false.
            var terminal = Stubs.Store.Table<Terminal>().FirstOrDefault(t => t.TerminalId == terminalId);
            // A replay is any logged request of that node with the very same RequestDateTime
            // string. A blank value never counts, and the same time written in another format is
            // not detected.
            return terminal != null && !string.IsNullOrWhiteSpace(requestDateTime)
                && Stubs.Store.Table<CommunicationLog>().Any(l => l.TerminalNodeId == terminal.NodeId && l.RequestDateTime == requestDateTime);
        }
    }

    public static class ConfigurationProfileParamtersDBHelper
    {
        public static ConfigurationProfileParamter GetConfigurationProfileParamter(int configurationProfileId, ConfigParametersEnum parameter)
        {
            // The parameter is matched by the enum member's name, so renaming a member stops it
            // matching the stored rows.
            return Stubs.Store.Table<ConfigurationProfileParamter>().FirstOrDefault(p => p.ConfigurationProfileId == configurationProfileId && p.ParamterName == parameter.ToString());
        }
    }

    public static class TransactionRouteDBHelper
    {
        /// <summary>The routes whose BIN range holds the BIN, the merchant's own before the bank's.</summary>
        public static List<TransactionRoute> GetTransactionRoutes(string bin, long? bankId, int merchantRefId)
        {
            // The BIN range is inclusive and compared character by character, not as numbers:
            // "412345" lies between "400000" and "499999". A route counts when it is the
            // merchant's own, or when it has no merchant and belongs to the bank. Sorting on
            // MerchantRefId == null puts false, the merchant's own routes, first.
            return Stubs.Store.Table<TransactionRoute>().Where(r => string.CompareOrdinal(bin, r.BinFrom) >= 0 && string.CompareOrdinal(bin, r.BinTo) <= 0
                && (r.MerchantRefId == merchantRefId || (r.MerchantRefId == null && r.BankId == bankId))).OrderBy(r => r.MerchantRefId == null).ToList();
        }
    }

    public static class TransactionsTokenDBHelper
    {
        public static TransactionsToken GetTransactionsToken(long originalTrxnId)
        {
            // The first token stored for the original transaction, or null.
            return Stubs.Store.Table<TransactionsToken>().FirstOrDefault(t => t.OriginalTrxnId == originalTrxnId);
        }

        public static long SaveTransactionsToken(TransactionsToken token)
        {
            return Stubs.Store.Save(token);
        }
    }

    public static class TransactionDetailsDBHelper
    {
        public static long Save(TransactionDetails details)
        {
            return Stubs.Store.Save(details);
        }
    }

    public static class TransactionFeeDBHelper
    {
        public static long SaveTransactionFee(TransactionFee fee)
        {
            return Stubs.Store.Save(fee);
        }
    }

    public static class RefundTransactionDetailsDBHelper
    {
        public static long SaveRefundTransactionDetails(RefundTransactionDetails details)
        {
            return Stubs.Store.Save(details);
        }
    }

    public static class DCCTransactionDBHelper
    {
        public static long SaveDCCTransaction(DCCTransaction transaction)
        {
            return Stubs.Store.Save(transaction);
        }
    }

    public static class NPSTransactionDetailsDBHelper
    {
        public static long SaveNPSTransactionDetails(NPSTransactionDetails details)
        {
            return Stubs.Store.Save(details);
        }
    }

    public static partial class PointDetailDBHelper
    {
        public static long SavePointDetail(PointDetail detail)
        {
            return Stubs.Store.Save(detail);
        }
    }

    public static class MPGSTransactionDBHelper
    {
        public static MPGSTransaction GetMPGSTransactionByOriginalTrxn(long originalTrxnId)
        {
            // Keyed by CubeOriginalTxnId, so this returns the first MPGS record of that original
            // transaction.
            return Stubs.Store.Table<MPGSTransaction>().FirstOrDefault(t => t.CubeOriginalTxnId == originalTrxnId);
        }

        public static long SaveMPGSTransaction(MPGSTransaction transaction)
        {
            return Stubs.Store.Save(transaction);
        }
    }

    public static class TouchPointAccountDBHelper
    {
        public static TouchPointAccount GetTouchPointAccount(int id)
        {
            return Stubs.Store.Table<TouchPointAccount>().FirstOrDefault(a => a.Id == id);
        }
    }

    public static class EPGAccountDBHelper
    {
        public static EPGAccount GetEPGAccount(int id)
        {
            return Stubs.Store.Table<EPGAccount>().FirstOrDefault(a => a.Id == id);
        }
    }

    public static class TokenizationAccountDBHelper
    {
        public static TokenizationAccount GetTokenizationAccount(long id)
        {
            return Stubs.Store.Table<TokenizationAccount>().FirstOrDefault(a => a.Id == id);
        }
    }

    public static class PushPaymentOrderDBHelper
    {
        public static PushPaymentOrder PushOrderDetail(long orderId, long merchantRefId, long nodeId)
        {
            // The order must match its merchant and node as well as its id, so an id that belongs
            // to another merchant or terminal gives no order. The match goes through
            // Stubs.Store.Copy before it is returned.
            return Stubs.Store.Copy(Stubs.Store.Table<PushPaymentOrder>().FirstOrDefault(o => o.Id == orderId && o.MerchantRefId == merchantRefId && o.NodeId == nodeId));
        }

        public static long SavePushPaymentOrder(PushPaymentOrder order)
        {
            return Stubs.Store.Save(order);
        }
    }

    public static partial class UserProfileDBHelper
    {
        public static List<UserProfile> GetMerchantUserProfiles(long merchantRefId)
        {
            return Stubs.Store.Table<UserProfile>().Where(u => u.MerchantRefId == merchantRefId).ToList();
        }

        public static UserProfile GetUserProfileByTerminalNodeId(long nodeId)
        {
            // The first profile bound to the terminal node, or null.
            return Stubs.Store.Table<UserProfile>().FirstOrDefault(u => u.TerminalNodeId == nodeId);
        }
    }

    public static class UserNotificationDBHelper
    {
        public static long SaveNotification(UserNotification notification)
        {
            return Stubs.Store.Save(notification);
        }
    }
}

namespace PBL.DBHelper
{
    public static partial class CyberSourceAccountDBHelper
    {
        public static Common.DbPropertyLayer.CyberSourceAccountVM GetCyberSourceAccountByMerchantRefIdTxn(long merchantRefId, long bankId, int hostRefId)
        {
            // Loads all of the merchant's CyberSource accounts at the bank, then picks the first
            // one for the host in memory; null when none matches.
            return GetCyberSourceAccountByMerchantRefId(merchantRefId, bankId).FirstOrDefault(a => a.HostRefId == hostRefId);
        }
    }
}
