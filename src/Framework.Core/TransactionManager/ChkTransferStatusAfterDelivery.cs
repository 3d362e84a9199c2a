/*
 * Binds the generic ChkTransferStatusAfterDelivery operation to the request and response types for
 * checking transfer status and settling after delivery, adding no members.
 */
namespace Framework.Core
{
    using Common.DbPropertyLayer;
    using Common.Message.IntegrationMessages.MOMOPay;
    using Common.Message.MoMoPayManagement;
    using Newtonsoft.Json;
    using PBL.DBHelper;
    using PBL.EntityDBHelper;
    using PBL.HostsCommunicatorEngine;
    using PBL.Utilities;

    public class ChkTransferStatusAfterDelivery : ChkTransferStatusAfterDelivery<MoMoPayCheckTransferStatusAndSettleTransactionAfterDeliveryReq, MoMoPayCheckTransferStatusAndSettleTransactionAfterDeliveryRes>
    {
    }
}
