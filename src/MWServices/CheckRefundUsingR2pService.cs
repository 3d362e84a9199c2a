/*
 * Closes the generic CheckRefundUsingR2pService over CheckRefundUsingR2pReq and
 * CheckRefundUsingR2pRes.
 */
using Common.Message.MoMoPayManagement;

namespace Framework.Core
{
    public class CheckRefundUsingR2pService : CheckRefundUsingR2pService<CheckRefundUsingR2pReq, CheckRefundUsingR2pRes>
    { }
}
