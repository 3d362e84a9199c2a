using Common.Message.CubeMessages;
using Common.Message.Framework.core;
using PBL.Adapters;
using PBL.HostsCommunicatorEngine;
using System.Transactions;

namespace Framework.Core
{
    /// <summary>
    /// R2P transaction service
    /// </summary>
    public class R2PService : R2P<R2PReq, R2PRes>
    {
    }
}
