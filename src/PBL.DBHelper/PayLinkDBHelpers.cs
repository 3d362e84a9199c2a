using System.Collections.Generic;
using System.Linq;
using Common.Constants;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static partial class QROrderDBHelper
    {
        public static long SaveQROrder(QROrder qrOrder)
        {
            return Stubs.Store.Save(Stubs.Store.Copy(qrOrder));
        }
    }

    public static partial class TerminalDBHelper
    {
        public static List<Terminal> GetAllTerminalsByMerchantAndTerminalTypeName(long merchantRefId, TerminalTypes terminalType)
        {
            return Stubs.Store.Table<Terminal>().Where(t => t.MerchantRefId == merchantRefId && t.TerminalTypeId == (int)terminalType).ToList();
        }
    }

    public static partial class TerminalMerchantDBHelper
    {
        public static TerminalMerchant GetTerminalMerchantByNodeId(long nodeId, long merchantRefId)
        {
            return Stubs.Store.Table<TerminalMerchant>().FirstOrDefault(t => t.TerminalNodeId == nodeId && t.MerchantRefId == merchantRefId);
        }
    }

    public static partial class UPGAccountDataDBHelper
    {
        public static Merchant GetMerchantByUPGMerchantId(string upgMerchantId)
        {
            var account = Stubs.Store.Table<UPGAccountData>().FirstOrDefault(a => a.UPGMerchantId == upgMerchantId);
            return account == null ? null : Stubs.Store.Table<Merchant>().FirstOrDefault(m => m.UPGAccountId == account.Id);
        }
    }

    public static class ChannelDBHelper
    {
        public static Channel GetChannel(int channelId)
        {
            return Stubs.Store.Table<Channel>().FirstOrDefault(c => c.Id == channelId);
        }
    }

    public static class CommunicationLogDBHelper
    {
        /// <summary>Whether a request of the terminal with this local date and time was logged before.</summary>
        public static bool CheckRequestReplay(decimal terminalId, string requestDateTime)
        {
            var terminal = TerminalDBHelper.GetTerminalByTerminalId(terminalId);
            return terminal != null && Stubs.Store.Table<CommunicationLog>().Any(l => l.TerminalNodeId == terminal.NodeId && l.RequestDateTime == requestDateTime);
        }
    }

    public static class mVisaAccountDBHelper
    {
        public static mVisaAccount GetmVisaAccount(int id)
        {
            return Stubs.Store.Table<mVisaAccount>().FirstOrDefault(a => a.Id == id);
        }
    }

    public static class mVisaOrderDBHelper
    {
        public static long SavemVisaOrder(mVisaOrder order)
        {
            return Stubs.Store.Save(order);
        }
    }
}
