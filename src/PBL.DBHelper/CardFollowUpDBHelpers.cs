/*
 * Data-access helpers over the store's tables. Reads take the first matching row with
 * FirstOrDefault, so they yield null when nothing matches. Saves pass the entity to
 * Stubs.Store.Save and return the id it gives; several of them narrow that id to int.
 * UpdateExportedFilesDownload differs from the others: it changes fields on the row found by the
 * query and makes no call to Save.
 */
using System.Collections.Generic;
using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static partial class UserProfileDBHelper
    {
        public static UserProfile GetUserProfile(long userId, bool withDetails = false)
        {
            // Looks the profile up by Id alone; the withDetails argument takes no part in the
            // query.
            return Stubs.Store.Copy(Stubs.Store.Table<UserProfile>().FirstOrDefault(u => u.Id == userId));
        }

        public static int SaveUserProfile(UserProfile profile)
        {
            return (int)Stubs.Store.Save(profile);
        }

        public static List<UserProfile> GetTerminalUserProfiles(long nodeId)
        {
            // Every profile whose TerminalNodeId is the node, in table order; an empty list when
            // the node has none.
            return Stubs.Store.Table<UserProfile>().Where(u => u.TerminalNodeId == nodeId).ToList();
        }
    }

    public static partial class PointDetailDBHelper
    {
        /// <summary>The points redemption that the card transaction or the points transaction belongs to.</summary>
        public static PointDetail GetPointDetail(long? cardTxnId, long? pointTxnId)
        {
            // Each id only takes part when given, so one null id still lets the other match. With
            // both ids null no row can match and the result is null. With both given, the first
            // row matching either id wins.
            return Stubs.Store.Table<PointDetail>().FirstOrDefault(p => (cardTxnId != null && p.CardTransactionId == cardTxnId)
                || (pointTxnId != null && p.PointTransactionId == pointTxnId));
        }
    }

    public static class AuditsDBHelper
    {
        /// <summary>An action logged under the audit of the session.</summary>
        public static AuditactionLog GetAuditActionsBySessionIdSelectOne(string sessionId, int pageIndex = 0, int pageSize = 0)
        {
            // Only the first audit of the session is used, and only its first action log is
            // returned. An unknown session gives null without querying the logs.
            var audit = Stubs.Store.Table<Audit>().FirstOrDefault(a => a.SessionId == sessionId);
            return audit == null ? null : Stubs.Store.Table<AuditactionLog>().FirstOrDefault(l => l.AuditId == audit.AuditId);
        }

        public static int SaveAudit(Audit audit)
        {
            return (int)Stubs.Store.Save(audit);
        }
    }

    public static class AuditActionLogDBHelper
    {
        public static long SaveAuditActionLog(AuditactionLog actionLog)
        {
            return Stubs.Store.Save(actionLog);
        }
    }

    public static class ApprovalPipelineDBHelper
    {
        public static long SaveApprovalPipeline(ApprovalPipeline pipeline)
        {
            return Stubs.Store.Save(pipeline);
        }
    }

    public static class ApprovalModuleAccessDBHelper
    {
        public static List<ApprovalModuleAccess> GetApprovalModuleAccessByUserId(int userId)
        {
            return Stubs.Store.Table<ApprovalModuleAccess>().Where(a => a.UserId == userId).ToList();
        }
    }

    public static class ExportedFilesDownloadsDBHelper
    {
        public static long SaveExportedFilesDownload(ExportedFilesDownload export)
        {
            return Stubs.Store.Save(export);
        }

        /// <summary>Puts the status and update date on the export of the same file path.</summary>
        public static long UpdateExportedFilesDownload(ExportedFilesDownload export)
        {
            // The stored export is found by full file path alone, so the path is what ties an
            // update to its earlier save.
            var saved = Stubs.Store.Table<ExportedFilesDownload>().FirstOrDefault(e => e.ExportFileFullPath == export.ExportFileFullPath);
            if (saved == null)
            {
                // 0 means no export with that path was found; otherwise the stored row's Id is
                // returned.
                return 0;
            }
            saved.Status = export.Status;
            saved.UpdateDate = export.UpdateDate;
            return saved.Id;
        }
    }

    public static class NPSSettlementDBHelper
    {
        /// <summary>The bank's last NPS settlement.</summary>
        public static NPSSettlement GetNPSSettlementGetLastPerBank(long bankId)
        {
            // The highest Id is taken as the latest settlement; a bank with none gives null.
            return Stubs.Store.Table<NPSSettlement>().Where(s => s.BankId == bankId).OrderByDescending(s => s.Id).FirstOrDefault();
        }
    }

    public static class HostsDBHelper
    {
        public static Host GetHost(long hostRefId)
        {
            return Stubs.Store.Copy(Stubs.Store.Table<Host>().FirstOrDefault(h => h.HostRefId == hostRefId));
        }
    }

    public static partial class TransactionDBHelper
    {
        /// <summary>The approved captures of an authorisation: the approved transactions after it that are no refunds.</summary>
        public static decimal GetCountCapturedOfTransaction(long txnId)
        {
            // ResponseCode 0 marks approval. A row is left out if its own IsRefund flag is set or
            // if its type is a refund type per IsRefundType, which queries the TransactionTypes
            // table once for each candidate row.
            return Stubs.Store.Table<Transaction>().Count(t => t.OriginalTxnId == txnId && t.ResponseCode == 0 && !t.IsRefund && !IsRefundType(t.TxnTypeId));
        }

        /// <summary>A type the TransactionTypes table marks as a refund (refunds, voids, reversals).</summary>
        public static bool IsRefundType(int txnTypeId)
        {
            return Stubs.Store.Table<TransactionTypes>().Any(t => t.TransactionTypeId == txnTypeId && t.IsRefund);
        }
    }

    public static partial class MerchantDBHelper
    {
        /// <summary>An MDR value as the audit shows it: a number with two decimals, anything else as it is.</summary>
        public static string FormatMDRValue(string value)
        {
            // Parsing uses the invariant culture and NumberStyles.Number, which allows thousands
            // separators. For example, "12.5" becomes "12.50" and "1,234.5" becomes "1234.50",
            // while "n/a" or null is returned unchanged.
            return decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal mdr)
                ? mdr.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                : value;
        }
    }
}
