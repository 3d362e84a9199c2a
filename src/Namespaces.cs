// Namespaces that files import but use nothing from.
namespace Common.LinkUp.DbPropertyLayer { }
namespace Common.LinkUp.Message.HostMessages.ApiCommandMessageFacade.PayLink { }
namespace Common.LinkUp.Message.HostMessages.ApiMessageFacade.PayLink { }
namespace Common.Message.ApiGateway { }
namespace Common.Message.App { }
namespace Common.Message.BoomInjector { }
namespace Common.Message.CardManagement { }
namespace Common.Message.ConsolidatedTransaction { }
namespace Common.Message.Error { }
namespace Common.Message.EventLog { }
namespace Common.Message.Events { }
namespace Common.Message.Framework.Merchant { }
namespace Common.Message.IntegrationMessages.Bank { }
namespace Common.Message.Issuer_Management { }
namespace Common.Message.Loyalty { }
namespace Common.Message.Notifications { }
namespace Common.Message.Post60AndTransferFunds { }
namespace Common.Message.PushNotification { }
namespace Common.Message.Routers { }
namespace Common.Message.Telegram { }
namespace Common.Message.TransactionService { }
namespace Common.Message.UserManagement { }
namespace Common.Message.Util.Util { }
namespace Common.Message.WalletServiceProvider { }
namespace Common.Message.WceAdapter { }
namespace Common.Message.WebMessages.Output { }
namespace Framework.Core.CommunicationManagers.ExternalCommunication { }
namespace Framework.Core.LinkUpSource { }
namespace Framework.Core.Security { }
namespace Framework.Definitions.BaseService { }
namespace Framework.Definitions.Entity { }
namespace Framework.Definitions.Enum { }
namespace Framework.Interfaces.AccountManagement { }
namespace Framework.Interfaces.Core { }
namespace Framework.Interfaces.Repository { }
namespace Framework.Manager.Entities.Core { }
namespace MeezaDigitalIntegrationAdapter.QRParser.EMV { }
namespace MeezaQRParser { }
namespace PBL.Adapters.RaastAdapter { }
namespace PBL.CommunicationHandler { }
namespace PBL.DBHelper.Framework.Common { }
namespace PBL.EntityDBHelper { }
namespace PBL.ISOEngine { }
namespace PBL.Operations { }
namespace PBL.ProcessManager { }
namespace PBL.Security.MeezaBankSecurity { }
namespace PBL.Utilities.Common.Utils { }
namespace PBL.Utilities.Model { }
namespace PBL.Utilities.Model.DbPropertyLayer { }
namespace PBL.Utilities.Model.Enums { }

namespace Framework.Core.QR
{
    /// <summary>A type that a file imports the static members of but uses none of.</summary>
    public static class LkUpGLocationViews { }
}
