/*
 * Fixes the generic Cube refund transaction to concrete Cube refund request and response types.
 */
using Common.Message.MoMoPayManagement;

namespace Framework.Core
{
    public class CubeRefundTransaction : CubeRefundTransaction<CubeRefundReq, CubeRefundRes>
    {
    }
}
