/*
 * Binds the generic transfer logistic status check to its concrete request and response types.
 */
using Common.Message.MoMoPayManagement;

namespace Framework.Core
{
    public class CheckTransferLogisticStatus : CheckTransferLogisticStatus<CheckTransferLogisticReq, CheckTransferLogisticRes>
    {

    }
}
