using Common.Message.CubeMessages.PayLink;

namespace Framework.Core
{
    /// <summary>The PayLink QR generation that a request to pay without MoMoPay starts with. Its own logic
    /// (the QR order and the wallet switch's transaction) comes with the PayLink operations; until then it
    /// answers that it could not generate the QR.</summary>
    public class GenerateQRService : PBLOperationBase<GenerateQRReq, GenerateQRRes>
    {
        public bool AllowAnonymous { get; set; }

        public override GenerateQRRes ExecuteOperation(GenerateQRReq requestParameter)
        {
            return new GenerateQRRes { Success = false, Message = "PayLink QR generation is not available." };
        }
    }
}
