/*
 * Holds the values for notification templates and fills them in by reflection. ReplaceMailTemplete
 * walks every public property of NotificationObject and replaces each {PropertyName} placeholder
 * with that property's text, so adding a property makes a new placeholder usable with no other
 * change.
 */
namespace PBL.Utilities
{
    /// <summary>The values an e-mail or SMS template names in braces: {FullName}, {AmountFormatted}, ...</summary>
    public class NotificationObject
    {
        public string FullName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string BankName { get; set; }
        public string UserRoleName { get; set; }
        public string SystemName { get; set; }
        public decimal? MerchantId { get; set; }
        public string AmountFormatted { get; set; }
        public string PayerName { get; set; }
        public string MerchantName { get; set; }
        public string MerchantReference { get; set; }
        public string PaidDate { get; set; }
        public string PaymentRefNumber { get; set; }
        public string InvoicePaymentMethod { get; set; }
        public int TransactionType { get; set; }
        public string OrderId { get; set; }
        public string TipFormatted { get; set; }
        public string RelatedTxnTotalAmount { get; set; }
        public string TotalAmountFormatted { get; set; }
        public string TotalAmountWithoutAnotherTxnFormatted { get; set; }
        public bool IsArabic { get; set; }
    }

    public static class MailTemplateExtensions
    {
        /// <summary>The template with each {Name} replaced by the value of the notification's property Name.</summary>
        public static string ReplaceMailTemplete(this string template, NotificationObject notification)
        {
            foreach (var property in typeof(NotificationObject).GetProperties())
            {
                // Convert.ToString turns a null property into an empty string, so an unset value
                // just removes its placeholder. Numbers use the current culture, so MerchantId
                // 1234.5 may print as 1234,5, and IsArabic prints as True or False. Placeholder
                // names must match the case exactly, and a null notification makes GetValue throw.
                template = template.Replace("{" + property.Name + "}", System.Convert.ToString(property.GetValue(notification)));
            }
            return template;
        }
    }
}
