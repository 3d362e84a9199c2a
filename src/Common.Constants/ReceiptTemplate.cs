/*
 * Holds one HTML receipt body with brace placeholders and derives an English and a right-to-left
 * Arabic version from it by plain string replacement. Each property rebuilds its string on every
 * read. The two versions differ only in the body tag's direction and in which status placeholder
 * they expose.
 */
namespace Common.Constants
{
    /// <summary>The customer receipt's HTML; FetchCustomerReceipt fills the names in braces.</summary>
    public static class ReceiptTemplate
    {
        /// <summary>
        /// Attributes use single quotes because a double quote inside this verbatim string would
        /// have to be doubled. Placeholders in a style's display slot take a CSS display value, so
        /// "none" hides that row or block. Placeholder names must be matched exactly, including
        /// case, as spelled here.
        /// </summary>
        private const string Body = @"<html><body style='width:480px;font-family:Arial'>
<div style='display:{MonoLogoDisplay}'><img src='{MonoLogo}'/></div>
<h3 style='text-align:center'>{MerchantName}</h3><p style='text-align:center'>{TerminalName}<br/>{MerchantAsddress}</p>
<table style='width:100%'>
<tr><td>{TxnDate}</td><td style='text-align:right'>{txnTime}</td></tr>
<tr><td>{MIDTitle}</td><td style='text-align:right'>{MerchantId}</td></tr>
<tr><td>{TIDTitle}</td><td style='text-align:right'>{TerminalId}</td></tr>
<tr style='display:{batchNoDisplay}'><td>Batch</td><td style='text-align:right'>{BatchNo}</td></tr>
<tr style='display:{ReceiptNoDisplay}'><td>Receipt</td><td style='text-align:right'>{ReceiptNo}</td></tr>
<tr style='display:{RRNDisplay}'><td>{RRNTitle}</td><td style='text-align:right'>{RRN}</td></tr>
<tr style='display:{MerchRefDisplay}'><td>Ref</td><td style='text-align:right'>{MerchRef}</td></tr>
<tr><td colspan='2' style='text-align:center'><b>{TxnType}</b> {CardType} {CardNo}<br/>{CardHolderName}</td></tr>
<tr><td>Amount</td><td style='text-align:right'>{Amount}</td></tr>
<tr style='display:{TipAmountDisplay}'><td>Tip</td><td style='text-align:right'>{TipAmount}</td></tr>
<tr style='display:{FeeAmountDisplay}'><td>Fees</td><td style='text-align:right'>{FeeAmount}</td></tr>
<tr style='display:{TotalAmountDisplay}'><td>Total</td><td style='text-align:right'>{TotalAmount}</td></tr>
<tr style='display:{AuthCodeDisplay}'><td>Auth</td><td style='text-align:right'>{AuthCode}</td></tr>
</table>
<p style='text-align:center'>{TxnStatus} {PinVerified}</p>
<p style='display:{PinValidation}'>{PinValidationMsg} {TransactionMethod}</p>
<p style='display:{InstallmentDisplay}'>{InstallmentDuration}</p>
<div style='display:{signatureDisplay}'><img src='{SignImage}'/></div>
<p style='display:{NoValidation}'>No cardholder verification</p>
{ExtraInformation}
<p style='text-align:center'>{xcopy}</p>
<p style='text-align:center;display:{FooterCopyRight}'>{CopyRight}</p>
</body></html>";

        /// <summary>
        /// Only the status placeholder is renamed, so the English text keeps every other
        /// placeholder as written in Body.
        /// </summary>
        public static string HTMLTemplate => Body.Replace("{TxnStatus}", "{TxnStatusEn}");

        /// <summary>
        /// "&lt;body " with its trailing space matches only the opening tag, not "&lt;/body&gt;",
        /// so dir='rtl' is inserted once; the status placeholder is then renamed as for English but
        /// to {TxnStatusAr}.
        /// </summary>
        public static string HTMLTemplateAr => Body.Replace("<body ", "<body dir='rtl' ").Replace("{TxnStatus}", "{TxnStatusAr}");
    }
}
