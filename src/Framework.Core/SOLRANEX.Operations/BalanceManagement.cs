/*
 * Binds generic BalanceManagement to ShadowBalanceReq and ShadowBalanceRes, adding nothing.
 */
using Common.Message;
using Common.Message.Framework.core;
using Common.Constants;

namespace Framework.Core
{
    public class BalanceManagement : BalanceManagement<ShadowBalanceReq, ShadowBalanceRes>
    {
    }
}
