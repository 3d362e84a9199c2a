/*
 * Binds ChkTransferFromMerchantService to the ChkTransferFromMerchant request and response message
 * types.
 */
namespace Framework.Core
{
    public class ChkTransferFromMerchantService : ChkTransferFromMerchantService<Common.Message.MoMoPayManagement.ChkTransferFromMerchantReq, Common.Message.MoMoPayManagement.ChkTransferFromMerchantRes>
    {
    }
}
