/*
 * Fixes the generic transaction operation to its concrete request and response messages.
 */
using Common.Message.CubeMessages;

namespace Framework.Core
{
    public class ExecuteTransaction : ExecuteTransaction<ExecuteTransactionReq, ExecuteTransactionRes>
    {
        public ExecuteTransaction() {}
    }
}
