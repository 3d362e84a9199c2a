/*
 * Closes the generic GenerateQR base over the PayLink GenerateQRReq request and GenerateQRRes
 * response message types, giving a concrete service class.
 */
using Common.LinkUp.DbPropertyLayer;
using Common.LinkUp.Message.HostMessages.ApiCommandMessageFacade.PayLink;
using Common.LinkUp.Message.HostMessages.ApiMessageFacade.PayLink;
using Framework.Core.LinkUpSource;
using Framework.Core.QR;
using Framework.Definitions;
using Framework.Interfaces.Core;
using System.Data.Common;
using static Framework.Core.QR.LkUpGLocationViews;

namespace Framework.Core
{
    /// <summary>
    /// Declares no members of its own, so all behaviour comes from the base class.
    /// </summary>
    public class GenerateQRService : GenerateQR<Common.Message.CubeMessages.PayLink.GenerateQRReq, Common.Message.CubeMessages.PayLink.GenerateQRRes>
    {
        /// <summary>
        /// Empty body; the base class's parameterless constructor still runs implicitly.
        /// </summary>
        public GenerateQRService()
        {
        }
    }
}
