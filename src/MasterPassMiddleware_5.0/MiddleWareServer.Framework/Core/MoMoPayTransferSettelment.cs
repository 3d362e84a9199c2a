/*
 * Gives the generic MoMoPay transfer-settlement operation concrete request and response types.
 */
using Common.Message.MoMoPayManagement;

namespace Framework.Core
{
    public class MoMoPayTransferSettelment : MoMoPayTransferSettelment<MoMoPayTransferSettelmentReq, MoMoPayTransferSettelmentRes>
    {
    }
}
