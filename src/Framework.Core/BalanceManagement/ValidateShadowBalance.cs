/*
 * Closes the generic ValidateShadowBalance base over the ValidateShadowBalanceReq request and
 * ValidateShadowBalanceRes response types, adding no logic of its own, so all behaviour comes from
 * that base.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.BalanceManagement;
using Common.Message.CardManagement;
using Framework.Interfaces.Repository;
using Framework.Manager;
using PBL.DBHelper;
using PBL.DBHelper.Framework.Common;
using System.Security.Cryptography;
using Common.Message.ApiGateway;
using Common.Message.TransactionService;
using Framework.Interfaces.Core;
using Framework.Interfaces;
using Framework.Definitions.Enum;
using Framework.Definitions.Entity;
using Framework.Manager.Entities.Core;
using PBL.Adapters.RaastAdapter;
using Common.Message;
using Framework.Definitions;
using Framework.Interfaces.AccountManagement;
using System.Transactions;
using MeezaQRParser;
using Common.Message.App;

namespace Framework.Core
{
    /// <summary>
    /// Fixing both type arguments gives callers a concrete type they can create without naming the
    /// message types.
    /// </summary>
    public class ValidateShadowBalance : ValidateShadowBalance<ValidateShadowBalanceReq, ValidateShadowBalanceRes>
    {
        /// <summary>
        /// Construction is left wholly to the base's parameterless constructor.
        /// </summary>
        public ValidateShadowBalance() : base()
        {

        }
    }
}
