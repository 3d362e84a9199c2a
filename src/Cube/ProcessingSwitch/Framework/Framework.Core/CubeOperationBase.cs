/*
 * Runs each cube request through a fixed pipeline on one response object. It takes the language
 * from the Accept-Language header, sets the thread culture to match, then calls validation and the
 * before, execute and after hooks in that order. Every exception is logged and swallowed, so the
 * caller always gets a response back. The language is kept in RequestLanguage and reused by
 * GetErrorMessage to pick localized resource text.
 */
using Common.Constants;
using Common.Exceptions;
using Framework.Definitions;
using Framework.Definitions.Cube;
using Framework.Manager;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using System.Threading;
using System.Web;

namespace Framework.Core
{
    public abstract class CubeOperationBase<T, R> : PBLOperationBase<T, R>
        where T : CubeRequestBase, new()
        where R : CubeResponseBase, new()
    {
        public virtual bool AllowAnonymous { get; set; }
        /// <summary>
        /// Overwritten at the start of each ExecuteOperation call, so it holds the language of the
        /// most recent request on this instance.
        /// </summary>
        public CUBELang RequestLanguage { get; set; }

        public override R ExecuteOperation(T request)
        {
            R response = new R();

            // Recreated on every call so details from an earlier request on the same instance are
            // not carried over.
            ListExceptionDetails = new List<ExceptionDetails>();

            try
            {
                // Only a header that is exactly AR selects Arabic. A value such as ar or ar-SA, or
                // a call made outside an HTTP context, falls back to English.
                if (System.Web.HttpContext.Current != null && System.Web.HttpContext.Current.Request != null && System.Web.HttpContext.Current.Request.Headers != null &&
                    !string.IsNullOrWhiteSpace(System.Web.HttpContext.Current.Request.Headers[Common.Constants.MwServerConstants.AcceptLanguageHeader]) &&
                    System.Web.HttpContext.Current.Request.Headers[MwServerConstants.AcceptLanguageHeader] == CUBELang.AR.ToString())
                {
                    RequestLanguage = CUBELang.AR;
                }
                else
                {
                    RequestLanguage = CUBELang.EN;
                }

                Thread.CurrentThread.CurrentCulture = GetCulture(RequestLanguage);

                // A validation failure throws before BeforeExecute, so Execute never runs on a
                // rejected request.
                ValidateRequest(request);
                ValidateRequestParam(request);
                BeforeExecute(request, response);
                Execute(request, response);
                AfterExecute(request, response);
            }
            catch (PBLBusinessException ex)
            {
                // Each kind is only logged; no error text or ticket is put on the response here.
                LogManager.LogException(ex, 0, clientIpAddress);
            }
            catch (PBLSystemException ex)
            {
                LogManager.LogException(ex, 0, clientIpAddress);
            }
            catch (Exception ex)
            {
                LogManager.LogException(ex, 0, clientIpAddress);
            }

            return response;
        }

        protected System.Globalization.CultureInfo GetCulture(CUBELang lang)
        {
            if (lang == CUBELang.AR)
            {
                return new System.Globalization.CultureInfo(MwServerConstants.ArCulture);
            }

            return new System.Globalization.CultureInfo(MwServerConstants.EnCulture);
        }

        protected string GetErrorMessage(ErrorMessagesEnum messageKey)
        {
            return GetErrorMessage(messageKey, RequestLanguage);
        }

        protected string GetErrorMessage(ErrorMessagesEnum messageKey, CUBELang lang)
        {
            System.Globalization.CultureInfo cultureInfo = GetCulture(lang);

            // The enum member name is the resource key. When the entry is missing or blank, the
            // key name itself is returned, so ChannelNotAllow would come back verbatim.
            object obj = Common.Constants.Resources.ErrorMessages.ResourceManager.GetObject(messageKey.ToString(), cultureInfo);
            if (obj != null && !string.IsNullOrWhiteSpace(obj.ToString()))
            {
                return obj.ToString();
            }
            else return messageKey.ToString();
        }
	}

	public class ExceptionDetails
	{
		public ExceptionDetails(Exception ex, string msg = null)
		{
			this.Exception = ex;
			this.Message = msg;
		}

		public string Message
		{
			get; set;
		}

		public Exception Exception
		{
			get;
			set;
		}
	}

}
