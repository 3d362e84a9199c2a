/*
 * Outcome codes and the empty base request and response types that operation messages derive from;
 * the Cube pair adds no members.
 */
namespace Framework.Definitions
{
    /// <summary>
    /// Many names share one value, so Failed, hasError and NotSuccess compare equal, all being 0.
    /// </summary>
    public enum SuccessEnum
    {
        NotSuccess = 0,
        Fail = NotSuccess,
        Failed = NotSuccess,
        Failure = NotSuccess,
        hasError = NotSuccess,
        BusinessException = NotSuccess,
        ProcessingFailed = NotSuccess,
        CommunicationFailed = NotSuccess,
        Success = 1,
        Successful = Success,
        Completed = Success,
        NotAuthorizes = 2,
        NotAunthorization = NotAuthorizes,
        SystemError = 3,
        SystemException = SystemError,
        Exception = 4,
        Processing = 5,
    }

    public class RequestBase
    {
    }

    public class ResponseBase
    {
        /// <summary>
        /// Unless set, this holds 0, which reads as NotSuccess.
        /// </summary>
        public SuccessEnum Success { get; set; }
        public string Message { get; set; }
    }
}

namespace Framework.Definitions.Cube
{
    public class CubeRequestBase : Framework.Definitions.RequestBase
    {
    }

    public class CubeResponseBase : Framework.Definitions.ResponseBase
    {
    }
}
