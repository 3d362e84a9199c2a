/*
 * Fixes the generic MoMoPayCheckRequestToPay to its own request and response message types.
 */
using Common.DbPropertyLayer;
using Common.Message.Framework.core;
using PBL.DBHelper;

namespace Framework.Core
{
    public class MoMoPayCheckRequestToPay : MoMoPayCheckRequestToPay<MoMoPayCheckRequestToPayReq, MoMoPayCheckRequestToPayRes>
    {
    }
}
