using Common.Message.MoMo;

namespace Framework.Core.CommunicationManagers
{
    /// <summary>POST /api/MoMoPayCallBack: the MoMo API's callback for a completed request (the MoMo hosts'
    /// CallBackURL). The waiting request is processed at once instead of at its next check.</summary>
    public class MoMoPayCallBack
    {
        public Framework.Definitions.ResponseBase ExecuteOperation(MoMoPayCallBackReq request)
        {
            MoMoPayCallBackManager.SetIsReturnCallBack(request);
            return new Framework.Definitions.ResponseBase { Success = Framework.Definitions.SuccessEnum.Success };
        }
    }
}
