/*
 * Builds the HTML for a receipt's payments: one centred bold paragraph per paid account, each
 * followed by one centred paragraph per service with its name and amount.
 */
using System.Collections.Generic;
using System.Net;
using System.Text;
using Common.Constants;
using Common.Message.TransactionMessages;

namespace PBL.Utilities
{
    public static class InvoiceReceiptUtility
    {
        /// <summary>The receipt lines of the paid accounts: each account, then its services and amounts.</summary>
        public static string GetAccountPaymentsInfoHTML(List<AccountPaymentDetails> payments, CUBELang lang)
        {
            var html = new StringBuilder();
            // A null list yields an empty string, but each account's Services is iterated directly
            // and must not be null.
            foreach (var account in payments ?? new List<AccountPaymentDetails>())
            {
                html.AppendFormat("<p class='MsoNormal LineHeightTen' align='center' style='text-align: center'><b>{0}</b></p>", WebUtility.HtmlEncode(account.AccountNumber));
                foreach (var service in account.Services)
                {
                    // Names are HTML-encoded; the amount uses N2 in the current culture, e.g.
                    // 1234.5 becomes 1,234.50 under en-US.
                    html.AppendFormat("<p class='MsoNormal LineHeightTen' align='center' style='text-align: center'><span>{0}: {1:N2}</span></p>", WebUtility.HtmlEncode(service.Name), service.Amount);
                }
            }
            return html.ToString();
        }
    }
}
