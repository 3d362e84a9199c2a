/*
 * Fixes the same-named generic class to the MomoPay commission-amount status request and response
 * message types.
 */
using Common.Message.MoMoPayManagement;

namespace Framework.Core
{
    public class ChkTransferCommissionAmtStatus: ChkTransferCommissionAmtStatus<MomoPayCheckTransferCommissionAmountStatusReq, MomoPayCheckTransferCommissionAmountStatusRes> {



    }

}
