/*
 * Binds the generic capture-transaction base to its base request and response message types as a
 * non-generic class, and adds no members of its own.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.Configuration;
using Common.Message.Framework.core;
using Common.Message.Framework.manager;
using Common.Message.IAC.core;
using Common.Message.IntegrationMessages;
using Common.Message.MBME;
using PBL.Adapters;
using PBL.DBHelper;
using PBL.EntityDBHelper;
using PBL.HostsCommunicatorEngine;
using PBL.ISOEngine;
using PBL.Security;
using PBL.Utilities;
using System.Transactions;

namespace Framework.Core
{
    public class CaptureTransactionBase : CaptureTransactionBase<CaptureTransactionBaseReq, CaptureTransactionBaseRes>
    {
    }
}
