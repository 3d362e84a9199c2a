/*
 * Closes the generic ReversalTransaction over ReversalTransactionReq and ReversalTransactionRes,
 * giving callers a non-generic operation with the default message types.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.CubeMessages;
using Common.Message.Framework.core;
using Framework.Definitions;
using Framework.Manager;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using System.Timers;

namespace Framework.Core
{
    public class ReversalTransaction : ReversalTransaction<ReversalTransactionReq, ReversalTransactionRes>
    {
    }
}
