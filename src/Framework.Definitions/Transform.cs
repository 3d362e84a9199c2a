using System.Collections.Generic;

namespace Framework.Definitions.Transform
{
    /// <summary>The request of an operation on TransformOperationBase: the caller's user, session and export choice.</summary>
    public class TransformRequestBase : Framework.Definitions.RequestBase
    {
        public int? CurrentUserId { get; set; }
        public long? CurrentUserBankId { get; set; }
        public string SessionId { get; set; }
        public string AuditLogSessionId { get; set; }
        public int? AuditId { get; set; }
        public string RequestIp { get; set; }
        public long? PipelineParentId { get; set; }
        public bool IsForExport { get; set; }
        public bool IsForZIPExport { get; set; }
        public bool IsForPDFExport { get; set; }
    }

    /// <summary>The response of an operation on TransformOperationBase: a success unless the operation fails with its errors and error ticket.</summary>
    public class TransformResponseBase : Framework.Definitions.ResponseBase
    {
        public TransformResponseBase()
        {
            Success = SuccessEnum.Success;
        }

        public List<string> Errors { get; set; } = new List<string>();
        public string ErrorTicket { get; set; }
        public long? PipelineId { get; set; }
        public bool IsSubmittedForApproval { get; set; }
        public string ExportFileUrl { get; set; }
    }
}
