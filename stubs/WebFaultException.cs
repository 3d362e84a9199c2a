// Stand-in for WCF's WebFaultException<T> (System.ServiceModel.Web), which Mono's System.ServiceModel.Web does not
// have: a fault that carries the HTTP status code to answer and its detail (the response to send back).
using System.Net;

namespace System.ServiceModel.Web
{
    /// <summary>
    /// WCF's class also has constructors that take known types; this one has only the two-argument
    /// one.
    /// </summary>
    public class WebFaultException<T> : FaultException<T>
    {
        public WebFaultException(T detail, HttpStatusCode statusCode) : base(detail)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }
}
