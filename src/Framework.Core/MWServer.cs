using System.Collections.Generic;
using System.Linq;
using Common.DbPropertyLayer;
using Common.Message.CubeMessages;
using Newtonsoft.Json.Linq;
using PBL.HostsCommunicatorEngine;

namespace Framework.Core
{
    /// <summary>The middleware server: the hosts and banks it talks to, built from the store.</summary>
    public class MWServer
    {
        private static MWServer instance;

        public static MWServer Instance => instance ?? (instance = new MWServer());

        public HostsFactory HostsFactory { get; } = new HostsFactory();

        public BankFactory BankFactory { get; } = new BankFactory();

        /// <summary>The host a purchase goes to when its own host is not available: the MiGS host of the hosts table.</summary>
        public int MiGSHostId => HostsFactory.HostsList.FirstOrDefault(h => h.MessageFormat == Common.Constants.MessageFormat.MiGS)?.HostID ?? 0;

        public static void Reset()
        {
            instance = null;
        }
    }

    public class HostsFactory
    {
        public List<HostsCommunicatorWithVariables> HostsList { get; } = Stubs.Store.Table<Host>().Select(h => JObject.FromObject(h).ToObject<HostsCommunicatorWithVariables>()).ToList();

        /// <summary>The host, as a copy of its own for one request (its credentials may be set for that request).</summary>
        public HostsCommunicatorWithVariables GetHost(int hostId)
        {
            var host = HostsList.FirstOrDefault(h => h.HostID == hostId);
            return host == null ? null : JObject.FromObject(host).ToObject<HostsCommunicatorWithVariables>();
        }
    }

    public class BankFactory
    {
        public List<BankCommunicator> BanksList { get; } = Stubs.Store.Table<Bank>().Select(b => new BankCommunicator { BankId = b.Id, Name = b.Name, IsActive = b.IsActive, HostsOrderPOS = b.HostsOrderPOS, HostsOrderEcommerce = b.HostsOrderEcommerce }).ToList();

        public BankCommunicator GetBank(long? bankId)
        {
            return BanksList.FirstOrDefault(b => b.BankId == bankId);
        }
    }
}
