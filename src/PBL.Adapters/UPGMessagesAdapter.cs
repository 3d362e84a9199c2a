using Common.Constants;
using Common.DbPropertyLayer;
using Common.Message.Framework.core;
using Common.Message.IntegrationMessages.UPG;
using PBL.HostsCommunicatorEngine;

namespace PBL.Adapters
{
    /// <summary>What an adapter knows of the request it converts: its log, host, merchant, terminal and channels.</summary>
    public partial class MessagesAdapter
    {
    }

    /// <summary>Converts a QR order to the UPG gateway's request.</summary>
    public class UPGMessagesAdapter : MessagesAdapter
    {
        public ExternalUPGRequestBase ConvertToExternalRequest(UPGReq request, MessageFormat messageFormat)
        {
            return new ExternalUPGRequestBase { Request = request };
        }
    }
}
