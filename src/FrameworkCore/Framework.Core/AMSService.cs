/*
 * Gives callers a non-generic AMS service by fixing the generic AMSService base to the AMSReq
 * request and AMSRes response types.
 */
using PBL.Adapters;
using Common.Message.Framework.core;
using Common.DbPropertyLayer;
using Framework.Manager;
using Framework.Definitions;
using Common.Constants;
using Common.Message.Framework;

using System.Web.UI;

using System.Xml.Serialization;

namespace Framework.Core
{
    public class AMSService : AMSService<AMSReq, AMSRes>
    {
    }


}
