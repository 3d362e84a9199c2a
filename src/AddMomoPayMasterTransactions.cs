/*
 * Binds the generic AddMomoPayMasterTransactions operation to the
 * AddMomoPayMasterTransactionsServiceReq and ServiceRes message types, so it can be created
 * without type arguments.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.Framework.core;
using Framework.Definitions;
using Framework.Manager;
using Newtonsoft.Json;
using PBL.DBHelper;

namespace Framework.Core
{
    public class AddMomoPayMasterTransactions : AddMomoPayMasterTransactions<AddMomoPayMasterTransactionsServiceReq, AddMomoPayMasterTransactionsServiceRes>
    {
        public AddMomoPayMasterTransactions()
        { }
    }
}
