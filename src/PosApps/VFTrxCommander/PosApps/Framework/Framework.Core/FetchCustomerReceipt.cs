/*
 * Gives the generic receipt-fetching operation a non-generic form bound to the transaction-message
 * request and response types.
 */
using System.Security.Cryptography;
using System.ServiceModel.Web;

using PBL.DBHelper;
using Common.DbPropertyLayer;
using Framework.Definitions;
using PBL.Utilities;
using PBL.EntityDBHelper;
using Common.Constants;
using Common.Exceptions;
using System.Diagnostics.Eventing.Reader;
using Framework.Manager;

namespace Framework.Core
{
    public class FetchCustomerReceipt :
        FetchCustomerReceipt<Common.Message.TransactionMessages.FetchCustomerReceiptReq, Common.Message.TransactionMessages.FetchCustomerReceiptRes>
    {
    }
}
