using Common.Constants;
using Common.Message.CubeMessages;

namespace Framework.Core
{
    /// <summary>What follows an approved transaction once it is stored: the notification and push to the merchant's and
    /// the terminal's users, and the transaction's notification to the bank's notification host.</summary>
    public partial class ExecuteTransaction<T, R> : CubeOperationBase<T, R>
        where T : ExecuteTransactionReq, new()
        where R : ExecuteTransactionRes, new()
    {
        protected override void AfterExecute(T requestParameter, R responseParameter)
        {
            if (braroNiaRefNo > 0 && currentTransaction?.ID == braroNiaRefNo && responseParameter.ActionCode == MiGSConstants.SuccessActionCode && EnableSendNotification(TxnTypeId))
            {
                AddNotificationAndPushNotificationForUser(requestParameter, maskedCardNo);
                SendTransactionBankNotification(currentTransaction, bankId, currentTransaction.Date, braroNiaRefNo);
            }
        }
    }
}
