using Common.Constants;
using Common.Message.CubeMessages;
using Common.Message.IntegrationMessages;
using Framework.Manager;

namespace PBL.Adapters
{
    /// <summary>The transaction SMS to the card holder, from the bank's template in the request's language.</summary>
    public partial class MessagesAdapter
    {
        /// <summary>The language of the request that the adapter serves.</summary>
        public CUBELang RequestLanguage { get; set; }

        /// <summary>The SMS of an approved transaction when the request gives the card holder's mobile number and the bank
        /// (else the global configuration) has a template in the request's language; ComposeSMS fills its placeholders.</summary>
        public SMSModel GenerateSMSTemplate(ExecuteTransactionReq request, ExecuteTransactionRes response, ExternalRequestBase message, ExternalResponseBase externalResponse, long? bankId)
        {
            bool arabic = RequestLanguage == CUBELang.AR;
            string template = SysConfigurationManager.GetConfParameterValue(arabic ? ConfParameterConstants.TransactionSMSTemplate_Ar : ConfParameterConstants.TransactionSMSTemplate, bankId);
            if (response.ActionCode != MiGSConstants.SuccessActionCode || string.IsNullOrWhiteSpace(request.MobileNo) || string.IsNullOrWhiteSpace(template))
            {
                return null;
            }
            return new SMSModel
            {
                IsSendSMS = true,
                TransactionSMSTemplate = template,
                toMobileNumber = request.MobileNo,
                PAN = request.PAN,
                Curr = Framework.Core.CurrencyHelper.GetCurrency(request.CurrencyCodeTrxn, RequestLanguage),
                Amount = request.AmountTrxn,
                MerchantName = TransactionMerchant?.MerchantName,
                MerchantID = TransactionMerchant?.MerchantId.ToString("0"),
                ReferenceNumber = response.RetrievalRefNr,
                CommunicationLogId = CommunicationLogId
            };
        }
    }
}
