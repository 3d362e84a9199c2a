using Common.Constants;

namespace Framework.Manager
{
    public static partial class SysConfigurationManager
    {
        /// <summary>Whether the bank lets a transaction be refunded more than once (up to its amount).</summary>
        public static bool EnableMultiRefundTransactionPerBank(long bankId)
        {
            return GetConfParamBool(ConfParameterConstants.EnableMultiRefundTransactionPerBank, bankId);
        }
    }
}

namespace Framework.Manager
{
    public static partial class LogManager
    {
        /// <summary>Keeps the exception with the request it came from.</summary>
        public static long LogException(System.Exception ex, object request)
        {
            return LogException(request == null ? null : ex?.Message + " Request: " + Newtonsoft.Json.JsonConvert.SerializeObject(request), ex);
        }
    }
}
