/*
 * An operation turns a request T into a response R; both must derive from the base types and have
 * parameterless constructors.
 */
namespace Framework.Interfaces
{
    public interface IOperationsBase<T, R>
        where T : Framework.Definitions.RequestBase, new()
        where R : Framework.Definitions.ResponseBase, new()
    {
        R ExecuteOperation(T requestParameter);
    }

    public interface ISms
    {
        /// <summary>
        /// Returns true or false for the send.
        /// </summary>
        bool SendSms(string toMobileNumber, string smsMessage, string logMessage, long communicationLogId, long? bankId, Common.Message.BankNotificationManagement.BankNotificationModel bankNotificationModel);
    }
}
