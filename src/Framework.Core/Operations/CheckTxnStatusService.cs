/*
 * Concrete CheckTxnStatusService bound to the CheckTxnStatusReq and CheckTxnStatusRes message
 * types.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.CubeMessages.PayLink;
using Common.Message.Framework.core;
using Common.Message.IntegrationMessages.PWMS;
using Framework.Manager;
using Newtonsoft.Json;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using PBL.Utilities;

namespace Framework.Core
{
    public class CheckTxnStatusService : CheckTxnStatusService<CheckTxnStatusReq, CheckTxnStatusRes>
    {
    }
}
