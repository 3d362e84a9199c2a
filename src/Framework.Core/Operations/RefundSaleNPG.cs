/*
 * Closes RefundSaleNPG's generic form over the NPG refund request and response messages.
 */
namespace Framework.Core
{
    public class RefundSaleNPG : RefundSaleNPG<Common.Message.NPGMessages.RefundSaleNPGReq,
        Common.Message.NPGMessages.RefundSaleNPGRes> { }
}
