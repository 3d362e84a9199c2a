/*
 * Fixes the generic NPS sale-refund operation to its concrete request and response messages.
 */
using Common.Message.NPSMessages;

namespace Framework.Core
{
    public class RefundSaleNPS : RefundSaleNPS<RefundSaleNPSReq, RefundSaleNPSRes>
    {
        public RefundSaleNPS() {}
    }
}
