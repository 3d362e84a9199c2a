/*
 * Builds a customer receipt for one stored transaction. It finds the receipt by token, numeric
 * transaction id or external receipt number, then checks the caller's merchant identity against
 * it. It fills an English or Arabic HTML template, renders that to a bitmap on a separate STA
 * thread and returns the image as base64, together with receipt fields and, when the bank has
 * templates for it, a ready email subject and body. Execute drives the whole flow, and the private
 * helpers supply the card brand, the approval text, the extra payment lines and the rendering.
 * Amounts stay in the receipt's stored units until AmountConverter.ConvertFromPiaster turns them
 * into display values using the currency's decimal fraction.
 */
using Framework.Definitions.Transform;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Web;
using Common.Constants;
using Common.Exceptions;
using Common.Message.TransactionMessages;
using Common.Message.UserMessages;
using PBL.DBHelper;
using PBL.DBHelper.Base;
using PBL.Utilities;
using Newtonsoft.Json;
using KellermanSoftware.CompareNetObjects;
using Framework.Definitions;
using static Common.Constants.EnumMobileAppName;
using Framework.Manager;
using PBL.HostsCommunicatorEngine;
using PBL.HostsCommunicatorEngine.HostMessages;
using Common.Message.WebsiteMessages;
using Framework.Manager.PBL.Core;
using Common.DbPropertyLayer;
using System.Web.UI.WebControls;
using System.Web.UI;
using Resources = Common.Constants.Resources;

namespace Framework.Core
{
    /// <summary>
    /// Receipt lookup operation, generic over request and response types that derive from
    /// FetchCustomerReceiptReq and FetchCustomerReceiptRes so derived operations can extend both.
    /// </summary>
    public class FetchCustomerReceipt<T, R> : TransformOperationBase<T, R>
       where T : FetchCustomerReceiptReq, new()
       where R : FetchCustomerReceiptRes, new()
    {
        /// <summary>
        /// Marked as open to anonymous callers, so the only check on which receipt a caller gets
        /// back is the merchant matching inside Execute.
        /// </summary>
        public override bool AllowAnonymous
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// Fills responseParameter from one receipt or throws PBLBusinessException. It throws
        /// TransactionNotFound when no receipt matches and TransactionNotRelatedToThisMerchant when
        /// the merchant checks fail. Success is set only at the very end, so any exception leaves
        /// it unset.
        /// </summary>
        protected override void Execute(T requestParameter, R responseParameter)
        {
            // Only the first non-blank key is used, in this order: ReceiptToken, then
            // TransactionId, then ExternalReceiptNo. A blank token falls through to the id, but a
            // non-blank token that matches nothing does not.
            TransactionReceipt receipt = null;
            if (!string.IsNullOrWhiteSpace(requestParameter.ReceiptToken))
            {
                receipt = TransactionDBHelper.GetTransactionReceipt(requestParameter.ReceiptToken);
            }
            else if (!string.IsNullOrWhiteSpace(requestParameter.TransactionId))
            {
                long trxId = 0;
                // A non-numeric id, or one that parses to zero or less, leaves trxId at or below
                // zero, skips the lookup and ends in TransactionNotFound.
                long.TryParse(requestParameter.TransactionId, out trxId);
                if (trxId > 0)
                {
                    receipt = TransactionDBHelper.GetTransactionReceipt(trxId);
                }
            }
            else if (!string.IsNullOrWhiteSpace(requestParameter.ExternalReceiptNo))
            {
                // Several receipts can share one external number, and only the first one returned
                // is used. A null or empty result leaves receipt null.
                var receipts = TransactionDBHelper.GetTransactionReceiptByExternalReceiptNo(requestParameter.ExternalReceiptNo);
                if (receipts != null && receipts.Any())
                {
                    receipt = receipts.First();
                }
            }

            if (receipt != null)
            {
                #region Response Header
               
                responseParameter.ResponseCode = receipt.ResponseCode;
                // Builds the standard "N" numeric format from the currency's decimal fraction. For
                // example, a fraction of 2 gives "N2", which prints 1234.5 as 1,234.50 with the
                // separators of the current culture.
                int currencyDecimalFraction = CurrencyManagement.GetDecimalFraction(receipt.CurrencyId);
                string decimalFractionStr = "N" + currencyDecimalFraction.ToString();
                // Merchant binding. When MerchantId is given it must equal the receipt's
                // MerchantId. Otherwise a non-null MerchantRefId must equal either the receipt's
                // MerchantRefId or its AggregatorId. With neither given, only a token lookup is
                // accepted, so an id or external-number lookup without merchant identity throws.
                if (!string.IsNullOrEmpty(requestParameter.MerchantId))
                {
                    if (receipt.MerchantId != requestParameter.MerchantId)
                    {
                        throw new PBLBusinessException(MwServerConstants.TransactionNotRelatedToThisMerchant);
                    }
                }
                else if (requestParameter.MerchantRefId != null)
                {
                    if (!(receipt.MerchantRefId == requestParameter.MerchantRefId || receipt.AggregatorId == requestParameter.MerchantRefId))
                    {
                        throw new PBLBusinessException(MwServerConstants.TransactionNotRelatedToThisMerchant);
                    }
                }
                else if (string.IsNullOrWhiteSpace(requestParameter.ReceiptToken))
                {
                    throw new PBLBusinessException(MwServerConstants.TransactionNotRelatedToThisMerchant);
                }
                // The currency cache is filled on first use. The First call below throws if no
                // cached currency has a Describtion equal to receipt.Currency.
                if (CacheManager.Instance.CurrencyList == null)
                    CacheManager.Instance.Init();
                Currency currency = CacheManager.Instance.CurrencyList.First(s => s.Describtion == receipt.Currency);
                // The currency name is chosen by the language in effect now. A later switch to
                // Arabic from the Lng parameter does not change this value or amountFormatted.
                string defCurrencyDescription = RequestLanguage == CUBELang.Arabic ? currency.DescriptionAr : currency.Describtion;
                // Header amount in the form "{description} {value}". For example, with description
                // D, "N2" and a converted value of 150.5, the result is "D 150.50". Point-split
                // receipts may overwrite it below with a combined amount.
                string amountFormatted = string.Format("{0} {1:" + decimalFractionStr + "}", defCurrencyDescription, AmountConverter.ConvertFromPiaster(receipt.Amount, currencyDecimalFraction));
                string txnTotalAmountormatted = null;
                long relatedTxnAmount = 0;
                long relatedTipAmount = 0;
                // True only when the type is RetailPurchase, FullRedeemPurchase or
                // PurchaseReversal. Only these types can be one half of a card-plus-points
                // payment.
                if (!(receipt.TxnTypeId != (int)(TxnType.RetailPurchase) && receipt.TxnTypeId != (int)(TxnType.FullRedeemPurchase) && receipt.TxnTypeId != (int)(TxnType.PurchaseReversal)))
                {
                    // The split lookup runs only when the receipt's bank has a HostRefIdForPoints
                    // configured. Otherwise relatedTxnAmount and relatedTipAmount stay 0 and the
                    // amounts shown are this receipt's alone.
                    var bankConfiguration = CacheManager.Instance.BankConfigurationlist.FirstOrDefault(s => s.BankId == receipt.BankId);
                    if (bankConfiguration != null && bankConfiguration.HostRefIdForPoints.HasValue)
                    {
                        long? cardTxnId = null;
                        long? pointTxnId = null;
                        // The point detail is keyed by the current receipt's id: as the card-side
                        // id for FullRedeemPurchase, and as the point-side id for the other two
                        // types. The other key is left null.
                        if (receipt.TxnTypeId == (int)TxnType.FullRedeemPurchase)
                        {
                            cardTxnId = receipt.Id;

                        }
                        else
                        {
                            pointTxnId = receipt.Id;
                        }
                        var pointDetail = PointDetailDBHelper.GetPointDetail(cardTxnId, pointTxnId);
                        if (pointDetail != null)
                        {
                            // FullRedeemPurchase branch. The related amount is TotalAmountByCard.
                            // If the linked card transaction's receipt exists, the header amount
                            // becomes the sum of both receipts' amounts and that receipt's
                            // positive tip is carried over. For example, amounts 3000 and 7000 are
                            // converted as 10000.
                            if (receipt.TxnTypeId == (int)TxnType.FullRedeemPurchase && pointDetail.TotalAmountByCard > 0)
                            {
                                relatedTxnAmount = pointDetail.TotalAmountByCard;
                                txnTotalAmountormatted = string.Format("{0} {1:" + decimalFractionStr + "}", currency, AmountConverter.ConvertFromPiaster(pointDetail.TotalAmountByCard, currencyDecimalFraction));
                                if (pointDetail.CardTransactionId != null)
                                {
                                    // CardTransactionId is nullable here. When it is null, the
                                    // related amount is still recorded but the header amount stays
                                    // this receipt's own.
                                    var cardTxnRcipt = TransactionDBHelper.GetTransactionReceipt(pointDetail.CardTransactionId.Value);
                                    if (cardTxnRcipt != null)
                                    {
                                        if (cardTxnRcipt.TipAmount.GetValueOrDefault() > 0)
                                        {
                                            relatedTipAmount = (long)cardTxnRcipt.TipAmount.GetValueOrDefault();
                                        }
                                        amountFormatted = string.Format("{0} {1:" + decimalFractionStr + "}", currency, AmountConverter.ConvertFromPiaster(receipt.Amount + cardTxnRcipt.Amount, currencyDecimalFraction));
                                    }
                                }
                            }
                            else if (receipt.TxnTypeId != (int)TxnType.FullRedeemPurchase && pointDetail.TotalAmountByPoint > 0)
                            {
                                // Other types take the point side. The related amount is
                                // TotalAmountByPoint, and the point transaction's receipt supplies
                                // the extra amount and tip in the same way as the card branch. A
                                // zero or negative TotalAmountByPoint skips the branch entirely.
                                relatedTxnAmount = pointDetail.TotalAmountByPoint;
                                txnTotalAmountormatted = string.Format("{0} {1:" + decimalFractionStr + "}", currency, AmountConverter.ConvertFromPiaster(pointDetail.TotalAmountByPoint, currencyDecimalFraction));
                                var pointTxnRcipt = TransactionDBHelper.GetTransactionReceipt(pointDetail.PointTransactionId);
                                if (pointTxnRcipt != null)
                                {
                                    if (pointTxnRcipt.TipAmount.GetValueOrDefault() > 0)
                                    {
                                        relatedTipAmount = (long)pointTxnRcipt.TipAmount.GetValueOrDefault();
                                    }
                                    amountFormatted = string.Format("{0} {1:" + decimalFractionStr + "}", currency, AmountConverter.ConvertFromPiaster(receipt.Amount + pointTxnRcipt.Amount, currencyDecimalFraction));
                                }
                            }
                        }
                    }
                }

                string lblReceiptNo = string.Empty;
                // Subscription purchases and their reversals label the reference as a UPG
                // transaction id, and all other types use the RRN label. EDC-channel receipts
                // replace the label again further down.
                if (receipt.TxnTypeId == (int)TxnType.SubscriptionPurchase || receipt.TxnTypeId == (int)TxnType.SubscriptionPurchaseReversal)
                    lblReceiptNo = RRNTitle.UPGTxnId;
                else
                    lblReceiptNo = RRNTitle.RRN;
                // Set from the stored receipt number first. For EDC-channel transactions it is
                // overwritten below with the last six characters of the reference.
                responseParameter.ReceiptNo = receipt.ReceiptNo;
                string htmlReceiptView = string.Empty;
                // A request Lng of "Arabic" (any case) switches RequestLanguage and the thread
                // culture from here on. That affects the template, the titles, the labels, and the
                // number and date formatting that follow.
                if (!string.IsNullOrWhiteSpace(requestParameter.Lng) && requestParameter.Lng.Equals(CUBELang.Arabic.ToString(), StringComparison.InvariantCultureIgnoreCase))
                {
                    RequestLanguage = CUBELang.Arabic;
                    Thread.CurrentThread.CurrentCulture = GetCulture(RequestLanguage);
                }
                if (RequestLanguage == CUBELang.Arabic)
                {
                    htmlReceiptView = ReceiptTemplate.HTMLTemplateAr;
                }
                else
                {
                    htmlReceiptView = ReceiptTemplate.HTMLTemplate;
                }
                // The SMS type uses " - " between address and city instead of " , ". Trim(',')
                // strips commas only at the two ends of the string.
                string merchAddrss = string.Format("{0} , {1}", receipt.MerchantAddress, receipt.MerchantCity).Trim(',');
                if (requestParameter.Type == "SMS")
                {
                    merchAddrss = string.Format("{0} - {1}", receipt.MerchantAddress, receipt.MerchantCity).Trim(',');
                }
                // In a .NET custom format the "/" and ":" characters become the current culture's
                // date and time separators, so an Arabic culture set above can change how these
                // strings look.
                string date = receipt.Date.ToString("dd/MM/yy");
                string time = receipt.Date.ToString("HH:mm:ss");
                string receiptNo = string.Empty;
                string merchRef = string.Empty;
                string rrn = string.Empty;
                // Three reference layouts. With an RRN, the receipt number, the merchant reference
                // (MerchRefTxn, or STAN when that is blank) and the RRN are all shown.
                // Subscription types without an RRN show only the receipt id as the reference. Any
                // other receipt shows STAN as the receipt number and the receipt number as the
                // reference.
                if (!string.IsNullOrWhiteSpace(receipt.RRN))
                {
                    receiptNo = receipt.ReceiptNo;
                    merchRef = string.IsNullOrWhiteSpace(receipt.MerchRefTxn) ? receipt.STAN : receipt.MerchRefTxn;
                    rrn = receipt.RRN;
                }
                else if (receipt.TxnTypeId == (int)TxnType.SubscriptionPurchase || receipt.TxnTypeId == (int)TxnType.SubscriptionPurchaseReversal)
                {
                    rrn = receipt.Id.ToString();
                }
                else
                {
                    receiptNo = receipt.STAN;
                    rrn = receipt.ReceiptNo;
                }
                // Looks up the transaction type in the cache to get its channel. The channel
                // decides the EDC handling and several display flags in the template.
                var transactionType = CacheManager.Instance.TransactionTypesList.FirstOrDefault(x => x.TransactionTypeId == receipt.TxnTypeId);
                int TransactionChannel = transactionType.TransactionChannel;
                if (TransactionChannel == (int)TransactionChannelEnum.EDC)
                {
                    lblReceiptNo = RRNTitle.TahweelRef;
                    // EDC references longer than six characters are cut to their last six. For
                    // example, "123456789012" becomes "789012", and that value is also returned as
                    // ReceiptNo. References of six characters or fewer are kept as they are.
                    if (!string.IsNullOrWhiteSpace(rrn) && rrn.Length > 6)
                    {
                        rrn = rrn.Substring(rrn.Length - 6);
                        responseParameter.ReceiptNo = rrn;
                    }
                }

                // Localized text for the chosen reference label and the customer-copy caption,
                // resolved through the notification message lookup for RequestLanguage.
                string rrnTitle = GetNotificationMessage(lblReceiptNo, RequestLanguage);
                string xCopy = GetNotificationMessage("**CustomerCopy**", RequestLanguage);
                string tipAmountFormatted = string.Empty;
                // The tip shown in the notification is this receipt's tip plus any tip taken from
                // the linked split transaction. For example, 500 plus 200 is converted as 700. It
                // stays empty when both are zero or less.
                if (receipt.TipAmount.GetValueOrDefault() > 0 || relatedTipAmount > 0)
                {
                    tipAmountFormatted = string.Format("{0} {1:" + decimalFractionStr + "}", currency, AmountConverter.ConvertFromPiaster(receipt.TipAmount.GetValueOrDefault() + relatedTipAmount, currencyDecimalFraction));
                }
                // This total adds the linked transaction's amount to this receipt's amount and
                // tip. The line after it computes the same total without the linked amount, and
                // both go into the notification object.
                string totalAmountFormatted = string.Format("{0} {1:" + decimalFractionStr + "}", currency, AmountConverter.ConvertFromPiaster(receipt.Amount + receipt.TipAmount.GetValueOrDefault() + relatedTxnAmount, currencyDecimalFraction));
                string txnAmountFormattedIfNotForCash = string.Format("{0} {1:" + decimalFractionStr + "}", currency, AmountConverter.ConvertFromPiaster(receipt.Amount + receipt.TipAmount.GetValueOrDefault(), currencyDecimalFraction));
                string messageFormatStr = string.Empty;
                var hostCommunicator = MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(x => x.HostRefId == receipt.HostRefID);
                if (hostCommunicator != null)
                {
                    messageFormatStr = hostCommunicator.MessageFormat.ToString();
                }
                string txnType = CacheManager.Instance.WrapTransactionTypeName(receipt.TxnTypeId, RequestLanguage);
                // Shortens the MOTO sale label to "Sale (M)" on the receipt. Every other type name
                // is used as it comes back from WrapTransactionTypeName.
                txnType = txnType == "Sale MOTO" ? "Sale (M)" : txnType;
                string txnStatusEn = string.Empty;
                string txnStatusAr = string.Empty;
                GetTransactionStatus(receipt, out txnStatusEn, out txnStatusAr);
                string cardType = GetCardType(receipt);
                // The signature and the logo are embedded as GIF data URIs so the template can
                // show them without a separate fetch. The signature is used only when it has at
                // least one byte.
                string base64Sign = string.Empty;
                if (receipt.Signature != null && receipt.Signature.Length > 0)
                {
                    base64Sign = string.Format("data:image/gif;base64,{0}", Convert.ToBase64String(receipt.Signature));
                }
                string base64MonoLogo = string.Empty;
                if (receipt.MonoLogo != null)
                {
                    base64MonoLogo = string.Format("data:image/gif;base64,{0}", Convert.ToBase64String(receipt.MonoLogo));
                }
                string MIDTitle = string.Empty;
                string TIDTitle = string.Empty;
                string pinValidation = string.Empty;
                string transMethod = string.Empty;
                // MID and TID captions depend on the language and on whether the configured
                // environment name equals Production. English uses "UPG MID"/"UPG TID" in
                // production and "MID"/"TID" elsewhere.
                if (RequestLanguage == CUBELang.Arabic)
                {
                    MIDTitle = Resources.PBL_App_GlobalResources.EnvironmentName == EnvironmentName.Production.ToString() ? "رقم التاجر" : "رقم التاجر";
                    TIDTitle = Resources.PBL_App_GlobalResources.EnvironmentName == EnvironmentName.Production.ToString() ? "نقطة البيع" : "نقطة البيع";
                }
                else
                {
                    MIDTitle = Resources.PBL_App_GlobalResources.EnvironmentName == EnvironmentName.Production.ToString() ? "UPG MID" : "MID";
                    TIDTitle = Resources.PBL_App_GlobalResources.EnvironmentName == EnvironmentName.Production.ToString() ? "UPG TID" : "TID";
                }

                // PIN text needs a non-blank transaction method. When both flags are true, online
                // PIN takes priority over offline, and when neither is true the text stays empty.
                if (!string.IsNullOrWhiteSpace(receipt.TransactionMethod) && receipt.IsOnlinePinValid.HasValue && receipt.IsOnlinePinValid.Value)
                {
                    pinValidation = "Online PIN Verified";
                }
                else if (!string.IsNullOrWhiteSpace(receipt.TransactionMethod) && receipt.IsOfflinePinValid.HasValue && receipt.IsOfflinePinValid.Value)
                {
                    pinValidation = "Offline PIN Verified";
                }
                if (receipt.TransactionMethod != null)
                {
                    transMethod = receipt.TransactionMethod;
                }

                // Fills every placeholder in one chain. string.Replace replaces all occurrences,
                // does nothing when a token is absent, and removes the token when the value passed
                // is null. The *Display tokens take CSS display values: "none" hides a block,
                // while "", "block" or "table-row" show it.
                htmlReceiptView = htmlReceiptView.Replace("{MerchantName}", receipt.MerchantName)
                                                 .Replace("{TerminalName}", !string.IsNullOrWhiteSpace(receipt.TerminalName) ? receipt.TerminalName : string.Empty)
                                                 .Replace("{MerchantAsddress}", merchAddrss)
                                                 .Replace("{TxnDate}", date)
                                                 .Replace("{txnTime}", time)
                                                 .Replace("{MIDTitle}", MIDTitle)
                                                 .Replace("{TIDTitle}", TIDTitle)
                                                 .Replace("{MerchantId}", Convert.ToString(receipt.MerchantId))
                                                 .Replace("{TerminalId}", Convert.ToString(receipt.TerminalId))
                                                 .Replace("{ReceiptNo}", receiptNo)
                                                 .Replace("{ReceiptNoDisplay}", !string.IsNullOrWhiteSpace(receipt.ReceiptNo) && TransactionChannel != (int)TransactionChannelEnum.EDC ? "" : "none")
                                                 .Replace("{BatchNo}", receipt.BatchNo)
                                                 .Replace("{Amount}", amountFormatted)
                                                 .Replace("{AuthCode}", receipt.AuthCode)
                                                 .Replace("{AuthCodeDisplay}", string.IsNullOrEmpty(receipt.AuthCode) ? "none" : "table-row")
                                                 .Replace("{MerchRefDisplay}", string.IsNullOrEmpty(receipt.STAN) ? "none" : "")
                                                 .Replace("{RRN}", rrn)
                                                 .Replace("{RRNDisplay}", string.IsNullOrEmpty(rrn) ? "none" : string.Empty)
                                                 .Replace("{IsTahweel}", TransactionChannel == (int)TransactionChannelEnum.EDC ? "none" : string.Empty)
                                                 .Replace("{RRNTitle}", rrnTitle)
                                                 .Replace("{MerchRef}", merchRef)
                                                 .Replace("{TxnType}", txnType)
                                                 .Replace("{TxnStatusEn}", txnStatusEn)
                                                 .Replace("{TxnStatusAr}", txnStatusAr)
                                                 .Replace("{CardNo}", receipt.CardNo)
                                                 .Replace("{CardType}", cardType)
                                                 .Replace("{CardHolderName}", receipt.CardHolderName)
                                                 .Replace("{xcopy}", xCopy)
                                                 .Replace("{TransactionMethod}", transMethod)
                                                 .Replace("{PinValidationMsg}", pinValidation)
                                    .Replace("{PinValidation}", string.IsNullOrEmpty(pinValidation) ? "none" : "block")
                                                 .Replace("{InstallmentDisplay}", string.IsNullOrWhiteSpace(receipt.InstallCampaign) ? "none" : "block")
                                                 .Replace("{InstallmentDuration}", receipt.InstallCampaign);


                if (!string.IsNullOrWhiteSpace(merchRef))
                {
                    htmlReceiptView = htmlReceiptView.Replace("{MerchRefDisplay}", "block");
                }
                else
                {
                    htmlReceiptView = htmlReceiptView.Replace("{MerchRefDisplay}", "none");
                }

                // The batch block is shown only when BatchNo is non-blank and not the string "0".
                if (!string.IsNullOrWhiteSpace(receipt.BatchNo) && receipt.BatchNo != Convert.ToString(0))
                {
                    htmlReceiptView = htmlReceiptView.Replace("{batchNoDisplay}", "block");
                }
                else
                {
                    htmlReceiptView = htmlReceiptView.Replace("{batchNoDisplay}", "none");
                }

                // True when the type is RetailPurchase, ECashPurchaseReversal or PurchaseReversal.
                // Only these show the authorization block.
                if (!(transactionType.TransactionTypeId != (int)TxnType.RetailPurchase && transactionType.TransactionTypeId != (int)TxnType.ECashPurchaseReversal) || transactionType.TransactionTypeId == (int)TxnType.PurchaseReversal)
                {

                    htmlReceiptView = htmlReceiptView.Replace("{AuthorizationDisplay}", "block");
                }
                else
                {
                    htmlReceiptView = htmlReceiptView.Replace("{AuthorizationDisplay}", "none");
                }

                // The "- PIN Verified" suffix is added only for a Chip transaction that has
                // neither PIN flag set and no signature.
                if (!receipt.IsOnlinePinValid.HasValue && !receipt.IsOfflinePinValid.HasValue && string.IsNullOrWhiteSpace(base64Sign) && receipt.TransactionMethod == "Chip")
                    htmlReceiptView = htmlReceiptView.Replace("{PinVerified}", "- PIN Verified");
                else
                    htmlReceiptView = htmlReceiptView.Replace("{PinVerified}", "");

                // Tip and fee are added to the amount in stored units before one conversion. For
                // example, amount 10000, tip 500 and fee 200 are converted as 10700. Here the
                // format puts the value before the currency.
                decimal totalDecimalAmount = receipt.Amount;
                if (receipt.TipAmount != null && receipt.TipAmount.GetValueOrDefault() > 0)
                {
                    //Add TipAmount
                    totalDecimalAmount = totalDecimalAmount + receipt.TipAmount.GetValueOrDefault();

                    string tipAmountStr = string.Format("{0:" + decimalFractionStr + "} {1}", AmountConverter.ConvertFromPiaster(receipt.TipAmount, currencyDecimalFraction), currency);
                    htmlReceiptView = htmlReceiptView.Replace("{TipAmountDisplay}", "block")
                                                     .Replace("{TipAmount}", tipAmountStr);
                }
                else
                {
                    htmlReceiptView = htmlReceiptView.Replace("{TipAmountDisplay}", "none");
                }

                if (receipt.FeeAmount != null && receipt.FeeAmount.GetValueOrDefault() > 0)
                {
                    //Add FeeAmount
                    totalDecimalAmount = totalDecimalAmount + receipt.FeeAmount.GetValueOrDefault();

                    string feeStr = string.Format("{0:" + decimalFractionStr + "} {1}", AmountConverter.ConvertFromPiaster(receipt.FeeAmount, currencyDecimalFraction), currency);
                    htmlReceiptView = htmlReceiptView.Replace("{FeeAmountDisplay}", "block")
                                                     .Replace("{FeeAmount}", feeStr);
                }
                else
                {
                    htmlReceiptView = htmlReceiptView.Replace("{FeeAmountDisplay}", "none");
                }

                // The total block is shown only when there is a positive tip or fee. Otherwise the
                // header amount already equals what was paid on this receipt.
                if ((receipt.TipAmount != null && receipt.TipAmount.GetValueOrDefault() > 0) ||
                    (receipt.FeeAmount != null && receipt.FeeAmount.GetValueOrDefault() > 0))
                {
                    string totalStr = string.Format("{0:" + decimalFractionStr + "} {1}", AmountConverter.ConvertFromPiaster(totalDecimalAmount, currencyDecimalFraction), currency);
                    htmlReceiptView = htmlReceiptView.Replace("{TotalAmountDisplay}", "block")
                                                     .Replace("{TotalAmount}", totalStr);
                }
                else
                {
                    htmlReceiptView = htmlReceiptView.Replace("{TotalAmountDisplay}", "none");
                }

                // The rendered image starts at 510 by 720 and grows for each optional section. The
                // logo adds 100, the signature adds 140, each extra-information account adds 40
                // and each service adds 34, and the footer always adds 150. For example, a logo, a
                // signature, 2 accounts and 3 services give a height of 720+100+140+80+102+150 =
                // 1292.
                Size imgSize = new Size(510, 720);
                if (!string.IsNullOrWhiteSpace(base64MonoLogo))
                {

                    htmlReceiptView = htmlReceiptView.Replace("{MonoLogo}", base64MonoLogo);

                    htmlReceiptView = htmlReceiptView.Replace("{MonoLogoDisplay}", "block");

                    imgSize.Height += 100;
                }
                else
                {
                    htmlReceiptView = htmlReceiptView.Replace("{MonoLogo}", string.Empty);
                    htmlReceiptView = htmlReceiptView.Replace("{MonoLogoDisplay}", "none");
                }

                if (!string.IsNullOrWhiteSpace(base64Sign))
                {
                    htmlReceiptView = htmlReceiptView.Replace("{SignImage}", base64Sign);

                    htmlReceiptView = htmlReceiptView.Replace("{signatureDisplay}", "block");

                    imgSize.Height += 140;
                }
                else
                {
                    htmlReceiptView = htmlReceiptView.Replace("{SignImage}", string.Empty);
                    htmlReceiptView = htmlReceiptView.Replace("{signatureDisplay}", "none");
                }
                // The "no validation" notice appears only when a transaction method is known but
                // there is neither a signature nor any PIN text.
                if (!string.IsNullOrWhiteSpace(transMethod) && string.IsNullOrWhiteSpace(base64Sign) && string.IsNullOrWhiteSpace(pinValidation))
                    htmlReceiptView = htmlReceiptView.Replace("{NoValidation}", "block");
                else
                    htmlReceiptView = htmlReceiptView.Replace("{NoValidation}", "none");

                int lineSpaceToBig = 0, linesSpaceToLittle = 0;
                // The stored ExtraInformation is replaced on this receipt object by its HTML
                // rendering. The two out counts feed the height calculation just below.
                receipt.ExtraInformation = GetExtraInformationInfoHTML(receipt.ExtraInformation, out lineSpaceToBig, out linesSpaceToLittle);
                if (!string.IsNullOrWhiteSpace(receipt.ExtraInformation))
                {
                    htmlReceiptView = htmlReceiptView.Replace("{ExtraInformation}", receipt.ExtraInformation);

                    imgSize.Height += (lineSpaceToBig * 40) + (linesSpaceToLittle * 34);
                }
                else
                {
                    htmlReceiptView = htmlReceiptView.Replace("{ExtraInformation}", string.Empty);
                }

                // The footer text depends on the configured CustomerReceiptPoweredBy value,
                // compared without case. The footer block is shown and the height grows by 150 in
                // both branches.
                if (Resources.PBL_App_GlobalResources.CustomerReceiptPoweredBy.ToLower() == PoweredBy.BraroNia.ToString().ToLower())
                {
                    htmlReceiptView = htmlReceiptView.Replace("{FooterCopyRight}", "block")
                        .Replace("{CopyRight}", "Powered by BraroNia Payment Solutions - www.BraroNia.example");

                    imgSize.Height += 150;
                }
                else
                {
                    htmlReceiptView = htmlReceiptView.Replace("{FooterCopyRight}", "block")
                                     .Replace("{CopyRight}", "Powered by " + Resources.PBL_App_GlobalResources.CustomerReceiptPoweredBy.ToString());
                    imgSize.Height += 150;
                }

                Bitmap receiptImage = null;
                // Rendering runs on a new thread set to the single-threaded apartment. The calling
                // thread waits on the event, which is set in finally, so the wait also ends when
                // rendering throws. A failure is logged and leaves receiptImage null, so Receipt
                // is not set.
                ManualResetEvent mre = new ManualResetEvent(false);
                Thread t = new Thread(() =>
                {
                    try
                    {
                        receiptImage = GetReceiptImage(htmlReceiptView, imgSize);
                    }
                    catch (Exception ex)
                    {
                        LogManager.LogException(ex, 0);
                    }
                    finally
                    {
                        mre.Set();
                    }
                });
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                mre.WaitOne();
                t.Abort();
                if (receiptImage != null)
                {
                    // The bitmap is turned into bytes by HtmlToBitmapConverter.ImageToByteArray
                    // and returned as a plain base64 string, with no data-URI prefix.
                    byte[] receiptBytes = HtmlToBitmapConverter.ImageToByteArray(receiptImage);
                    responseParameter.Receipt = Convert.ToBase64String(receiptBytes);
                }

                // Email templates are per bank. The body is looked up only when the subject is
                // non-blank, and MailSubject, MailBody and BankHasTemplate are set only when both
                // are non-blank.
                string subject = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.OrderPaymentSubjectEmailTemplate, receipt.BankId);
                // The full transaction is loaded only to read its OrderId. When it is missing or
                // has a blank OrderId, the notification gets an empty order id.
                Transaction trx = TransactionDBHelper.GetTransaction(receipt.Id);
                FetchCustomerReceiptRes fetchCustomerReceiptRes = responseParameter;
                // The same NotificationObject is stored on the response and filled through the
                // local name. PaidDate uses a 12-hour clock with an AM/PM designator, unlike the
                // 24-hour time printed on the receipt.
                NotificationObject notObj = fetchCustomerReceiptRes.NotificationObject = new NotificationObject()
                {
                    AmountFormatted = amountFormatted,
                    PayerName = "Customer",
                    MerchantName = receipt.MerchantName,
                    MerchantReference = receiptNo,
                    PaidDate = receipt.Date.ToString("dd/MM/yyyy hh:mm:ss tt"),
                    PaymentRefNumber = rrn
                };
                // VAS purchases show "Benefit" as the payment method. Other receipts show brand
                // and masked card, for example "VISA-" followed by CardNo, or just "-" and the
                // card number when GetCardType returns empty.
                notObj.InvoicePaymentMethod = receipt.TxnTypeId == (int)TxnType.VasPurchase ? "Benefit" : cardType + "-" + receipt.CardNo;
                notObj.TransactionType = transactionType.TransactionTypeId;
                notObj.OrderId = trx != null && !string.IsNullOrWhiteSpace(trx.OrderId) ? (trx.OrderId) : string.Empty;
                notObj.TipFormatted = tipAmountFormatted;
                notObj.RelatedTxnTotalAmount = txnTotalAmountormatted;
                notObj.TotalAmountFormatted = totalAmountFormatted;
                notObj.TotalAmountWithoutAnotherTxnFormatted = txnAmountFormattedIfNotForCash;
                notObj.IsArabic = RequestLanguage == CUBELang.Arabic;
                if (!string.IsNullOrWhiteSpace(subject))
                {
                    var bodystring = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.OrderPaymentBodyEmailTemplate, receipt.BankId);
                    if (!string.IsNullOrWhiteSpace(bodystring))
                    {
                        responseParameter.MailBody = bodystring.ReplaceMailTemplete(notObj);
                        responseParameter.BankHasTemplate = true;
                        responseParameter.MailSubject = subject.ReplaceMailTemplete(notObj);
                    }
                }
                responseParameter.BankId = receipt.BankId;
                responseParameter.MerchantName = receipt.MerchantName;
                responseParameter.TerminalId = receipt.TerminalId;
                // This total is in stored units and includes the fee and tip, with null treated as
                // 0. It does not include any linked split-payment amount.
                responseParameter.TransTotalAmount = (receipt.Amount) + (receipt.FeeAmount ?? 0) + (receipt.TipAmount ?? 0);
                responseParameter.MerchantId = receipt.MerchantId;
                responseParameter.MerchantRefId = receipt.MerchantRefId.ToString();
                // MerchantRefId and TerminalNodeId are returned as strings through ToString.
                responseParameter.TerminalNodeId = receipt.TerminalNodeId.ToString();
                responseParameter.TransactionId = receipt.Id;
                responseParameter.MaskCard = receipt.CardNo;
                responseParameter.CardHolderName = receipt.CardHolderName;
                responseParameter.TransactionDateTime = receipt.Date;
                responseParameter.CurrencyId = receipt.CurrencyId;
                #endregion
                // The receipt's token is returned so a caller who looked it up by id or external
                // number can fetch it again by token.
                responseParameter.ReceiptToken = receipt.ReceiptToken;
            }
            else
            {
                // Reached when no lookup key was usable or the lookup found nothing.
                throw new PBLBusinessException(MwServerConstants.TransactionNotFound);
            }
            responseParameter.Success = SuccessEnum.Success;
        }

        /// <summary>
        /// Renders the filled HTML at the given pixel size through a new HtmlToBitmapConverter.
        /// Execute calls it only from its STA worker thread and handles its exceptions there.
        /// </summary>
        private Bitmap GetReceiptImage(string htmlReciptView, Size imgSize)
        {
            var receiptImage = new HtmlToBitmapConverter().Render(htmlReciptView, imgSize);
            return receiptImage;
        }
        /// <summary>
        /// Returns an empty string when there is no card number. A Meeza message format on the
        /// receipt's host always gives "Meeza". Otherwise a leading 4 gives "VISA", a leading 5
        /// gives "MASTERCARD", and any other prefix gives an empty string.
        /// </summary>
        private static string GetCardType(TransactionReceipt receipt)
        {
            string cardType = string.Empty;
            if (!string.IsNullOrWhiteSpace(receipt.CardNo))
            {
                var hostCommunicator = MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(x => x.HostRefId == receipt.HostRefID);
                string messageFormatStr = string.Empty;
                if (hostCommunicator != null)
                {
                    messageFormatStr = hostCommunicator.MessageFormat.ToString();
                }
                if (receipt.CardNo.StartsWith("4") && !messageFormatStr.Equals(MessageFormat.Meeza.ToString()))
                {
                    cardType = "VISA";
                }
                else if (receipt.CardNo.StartsWith("5") && !messageFormatStr.Equals(MessageFormat.Meeza.ToString()))
                {
                    cardType = "MASTERCARD";
                }
                else if (messageFormatStr.Equals(MessageFormat.Meeza.ToString()))
                {
                    cardType = "Meeza";
                }
            }
            return cardType;
        }
        /// <summary>
        /// Maps ResponseCode 0 to the approved texts and every other code to the declined texts, in
        /// English and Arabic together, because the template has a placeholder for each language.
        /// </summary>
        private static void GetTransactionStatus(TransactionReceipt receipt, out string StatusEn, out string StatusAr)
        {
            if (receipt.ResponseCode == 0)
            {
                StatusEn = "Approved";
                StatusAr = "عملية مقبولة";
            }
            else
            {
                StatusEn = "Decliend";
                StatusAr = "العملية مـرفـوضـة";
            }
        }
        /// <summary>
        /// Turns ExtraInformation into receipt HTML and reports the number of accounts and the
        /// total number of services. Blank input or "0" returns an empty string with both counts at
        /// 0. Valid JSON is read as a list of AccountPaymentDetails and formatted by
        /// InvoiceReceiptUtility in the current language.
        /// </summary>
        private string GetExtraInformationInfoHTML(string extraInfo, out int accounts, out int services)
        {
            accounts = 0;
            services = 0;
            if (string.IsNullOrWhiteSpace(extraInfo) || extraInfo == "0")
                return string.Empty;
            try
            {
                var payments = JsonConvert.DeserializeObject<List<AccountPaymentDetails>>(extraInfo);
                if (payments != null && payments.Any())
                {
                    accounts = payments.Count();
                    // Sums the service counts across all accounts. For example, two accounts with
                    // 1 and 2 services give accounts = 2 and services = 3.
                    services = payments.Sum(a => a.Services.Count());
                }
                return InvoiceReceiptUtility.GetAccountPaymentsInfoHTML(payments, RequestLanguage);
            }
            catch (Exception ex)
            {
                // When the JSON cannot be read, the exception is logged and the raw text is shown
                // centred in a single paragraph. Any counts already set by then are kept.
                LogManager.LogException(ex, 0);
            }
            return string.Format(@"<p class='MsoNormal LineHeightTen' align='center' style='text-align: center'>
                            <span>{0}</span></p>", extraInfo);
        }

        /// <summary>
        /// Returns one of two embedded PNG data URIs. The first is used only when responseCode has
        /// a value equal to 0, and the second for any other code, including null.
        /// </summary>
        private string GetTxnStatusImg(int? responseCode)
        {
            string base64NotificationIcon = string.Empty;         
            if (responseCode.HasValue && responseCode == 0)
            {
                base64NotificationIcon = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAMgAAADHCAYAAABcDhxLAAAAGXRFWHRTb2Z0d2FyZQBBZG9iZSBJbWFnZVJlYWR5ccllPAAACmNJREFUeNrs3ctxG0cQxvFdlO9GBoYiEJ2ACUYg8ugTwasvIiOQGAGli68ETz6KjECgEhAUgaAIDGfgHbOhgik8dhfz6J75f1UoSGWJBrDzU3fvC1VFCCGEEEI8p+YjCJs/Pv0+bJ6O5Ldjef6leYzW/tj6n9mUhTxWWTaPL/Lrufx+8edvfy34xAGiHcJ4DcA4wUuZC6Yv8us5cACSAsQKw7HAGCl+uUvB8tg8Zg2YGVsQIL5BOACnAmIsbZHlzATMfQNmzhYGSN8qcS4wRhm/VVdh7pvHQ4Plni0PEFCABSAdB+xJ83hdKIpdWKbN432pg35dOIyxVIsJFlrNLHcNlClA8oexqhZHrPvOcZXkrnm8a7AsAZIfjDe0Ud7ar/euBcu5/aoLgXEpMIas6yBxbddVjhWlzhwGFSN+Rcmq9aozheGG71tgJINy3SB5BxB9MEYCY8w6VTHMX1g/raXOCMdbaaeIrtwLlCVAaKdIZm1XbRjGUCrGJevPTGZSTRYACYvDHeD7QNUwW02urByRrw3iYNZgNgHIlpbKVY0xayubuFbrTPP1KLURHK6l+lhxJDzXXGhtuQYGcEyap8/gyDq3zXa+pYJ0x+E+tAnrp5i4VutE01xSK4XBvMFcMgfIdhxu3uBajXKzFCQzZpAfh/Gv4Cg+//0jKfMnFWQNB3uqyPMk3cNVg4OARDEQcBDNSGpwEJAoBAIOYgFJDQ4CEkVA5DiHO3VkxHYmB+QkxnGSQQIcH8FBPOSDdCL5AKmeLo3lICDxkaEgGWYBpHkjN9XTHdMJ8ZWRdCS2gcgpA1w7TkLkKOSp8nUEHOyxIjESZM9WHRgHe6xIzPzq+zT50C0W96siMeN9aA8GRO6ozlBOYg/tXueROhAO5g6SxTwSqoLcgoMkzI3cyFwfELmxGwcDScoMfbVatWccDsZntg9RkqtDb5jtu4LcsE2Iorw5dK+WNyCy12rMNiE5tVq1JxzuhXxlMCdK0/vUeF8V5AYcRHF6V5GDgchgPmEbEMUZyQiQpIIwmJNsB/aDgMj3AzKYEysD+2VUIBXf9ERs5XXXKtIbCNWDGK0iN1GAUD2I0Uy6VJFeQKgeZEsu5KE9l0GBUD3IJhzuFHM5zVw7ktazSGcgVA+yDcfqNwaQtN6j1aeCnLMeyDYchpCcewciF6FMWBNkFw4jSEZtvsGqawUBB2mFwwiSc99AaK9IaxwGkIz3XZrbGkjzg9wdSkasDXD0uSGCYiSvfVWQV6wNcBxytxClSHaODa0umJJ9xn+zPsDh4wfJcHyr6L2572S/P6SCcAM4cEx9/TCFleTVoS0W7RU4vEYZktPeQKS9ooKAo8oYyVB2QvWqIOAAR1UAkld9gdBegSN0jrW2WW2AjFkv4AgV+XaoiZI266gTEDlzl9v5gCN3HFuryL4KQvUARyk4NrZ6g65/gYAjUxwbCwIVhIDjx7FiP5Dnf5CAI3ccm4rCgOoBDnBsHyt2AXnJGgJHYThcjtoC4WvUwFEaDpfh+kVUgy1vyh37GLGWwFEYjh+Kw4DqAQ5wAAQc4OiSl/uA/MKaAkehOKr18YIKAg5w9GixGNDBUSqO1fsZAQQc4NjTZg02vFlObwdH6ThchtsqCPMHOErH8d3BgDUFDnBsz4D5Axzg2JiXJQCZgQMcvmeQnBbOSfM8BQc4fLZYWS2c5vkiUyTgSATk59wWToZIwBE+o20AjnJcOBkhAUdiINkunAyQgIMZJOzCMYwEHACJs3AMIgEHQOIuHENIwAGQNAvHABJwACTtwlGMBBxKgTyW1nIoRAKO9JlbrCDBFo4iJODQkaU1IMEXjgIk4GAG6ZVprIWTEAk4jACZK3ydE/ny+SpTJODQl8U2IEulL/g2UyTg0JlvFof03JCAw1qL1WywGUiiIAGH7swsVpBckIDD8JCudVDPBQk4bGTngcKlkTdhDQk4jKTZTjsPFD4aei9WkIDD2PyxC8iCmcQrEnDYyiI3IJqRgMNevu0EYmBXrxUk4Mi0xfo+xYOkNxKw2M08ZyAakIDD8Pyx2oO1D8gX4280FRJwZFI9XH5q04cZR1JFPlW+Aofp/O8Qx2DHxnaSlpkgyW4RgSP8gL6vxcqlimSHBBzBspTC0BrIY0ZvPgsk4IhXPUqqIFkgAUfc+WMvECk3C5CAo5Dcd60gOVYRc0jAESXu+MeiD5CHTD8QE0jAka56tALSqHJ/cQkScGSeu15AdukCCTgyaq/mhwB5yPwDUoUEHDraq9ZAMm+zVCEBh572qksFcZkW8EElRQKOJJlva6+6Arkr5ANLggQc+qpHJyCibA4ScGSWqRcgkvcFfXBRkIAjLY71i6N8AClhWI+GBBy626vOQETbtLAPMQgScKgYzmdegRTYZgVBAg4VabWOOwORE7qmIAGH4SzaXobd9+7u14V+sAchAYeatF6/vYAUXEV6IwGHvepxSAUpuYp0RgIOm9XjICCFV5HWSMBht3ocWkFKryJ7kYDDdvU4GAhVZDsScNivHj4qiMtVVdbR9b1IwKEyve56Wfv4PzcL4rJ5umEb/LcRjsGhLrOmepwkAyJIvjZPI7YFUZgXm+5YEqvFOqiEERJ6MO+Lw2sFofcmSgfzF4f8gIHnF8TATswP5sGAyOnwtFpEQ975+K5N3xVkdQeUe7YPSdlaVZ4OYg8CvcCLKr+bXhM7Odt3KW1SILRaJGGud93GR0sFWX3X+jXbi0SMOyD41ucPHIR8tfJiZ2w3EiGuaznz/UMHEV74GfMIiZATX3NHVCDyos8qjo+QcLnwOXfEriCruzJesR1JgEz7nMbeNnXMd/LHp9/dTPKGbUo8DuUnIf8Hg5jvRob2KduVeMg8xFCetIKsVZKPzdOYbUx6xs2zL0IM5UkryFrOqnLuFE/84ziJgSNZBZEqMmyeXCU5YpuTjjii/eNap3y3ICGacSQHAhKiGYcKICAhWnGoAQISohGHy0DLJyF7JdxBnxnrglRP5+8lxaGqgjyrJtz8oezMq4i7ck1UkGfVxF1sxbUkZeZeCw61FWStkrgq4u7YOGTdFBF3owVVJ7XW2j+xBokb2j9U3LUx92H8KuRZudkCESRDQTJmLWU5jJ+lHsZNA1mD8rbidPnc5o0LLfOGeSCCxFWRW1ou8y2Vu/vIO+0vtLb46UrL5ZCcstbMZV4FvEQWIP+HcipQ2MtlI9e+b8sDkHbVxO0KnrD+1GZWPe2lMncNUJ3LFmA2YdYASDso7uvg3tB2Jc9Uqobp2z3VOW4Z2i7aKYC0gzKSagKUODCufXwnB0CAAgyAAAUYALEM5bVAYZjvPnzf5Q6jaCDPhvlTwcKlvtuzcCiqp/vgLkp64zXb/jsWB+ScqvJDtXiQ750sMgDZjMVVlVdSXUrD4jA8uGfrxzAAEhfLuMrzKP1SBm5QAMRLG+agHMuz1eriQDxWT18fMGPLAiQ0mJcy5Gsc9N1Q7Y5qfwEEQDSgWbViI6k0VRXnUuG5tEvu+Zs8z2mZAGINTyWt2fNqc7xn8f/zrCosVv8NBISQJPlXgAEAHJoqJw9GeccAAAAASUVORK5CYII=";
            }
            else
            {
                base64NotificationIcon = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAMgAAADICAYAAACtWK6eAAAAGXRFWHRTb2Z0d2FyZQBBZG9iZSBJbWFnZVJlYWR5ccllPAAADA1JREFUeNrsnbtyG0cWhmdQ3sDlKht2sBuwZIOxA0NPQDBSKDJwTOAJRDwBxSeg+ASiYgemQkUEn8Bw4FiwVEo28NKucm2wLnvnUGd2IRK3GXTPdJ/+/qrx0LREoy8f/3P6mmfIi97s7PSLV7d4Bvqtr4qnp1/L9/sVf+S0eG7061nx/KxfT+T7X757N6XW3SunCpyA0NfOv6fvXksfZ6bPtb6ngAMgTcJQOsKeQjGI5KNP1IEEnEkBzQ2tCSCuoDhQIAY1wqJQNVVoXhawTGhlAKnqEgLFY4Wia7zINyUsxXOJuwDIOigOEq+OS2ABkBIMcYgjhaLLr4p7ziKwvEg5DMsThEJAGBbPk6y90abYNCue8+K5SM1V8oTAEBhOcAsnrnJagDIDEBtg9NUthvRvp7pIIfzKDYMxUMcY0Je9aqKOMgGQeEKps4zRqKYlodfYWuiVGwKjq2AQSrUfeo2tJPO5ETieap5B8h1OMn9eQPIUQNrPM55nDNeGKgm3RjHnJ3mkYHQVDPKMePKTUYxhVx4hHAcKB+FUfGGXQHIJILgGMuImeSRwSK7xPa5hyk0OY8hNOhHAIUO3V8BhStKWV9q2OEhNMHrqGn36k2lN1U1mAEJIhSILuToBwjEkpEo25BriIKvhkFGqIf0lacmekxGAfAhGV0OqAf0DZe9XCB+GMBScBwLHFck4WpC877cNSadlOASKH4ADLdBt39A+kp6DaMFJxtE63aiTTJMBBDhQLJDkwIGAJBBAgAPFBkkOHAhIWgZEh3JltKpH+yIHmhXPwyaGgDsNwXEFHMihpC9dad+KG5CMFbnIj/rat+IFRNdWDWhL5EkD7WPxAVJ88OOMhYfIv4ba1+JJ0nU/xxVthxrUvo/9JLkHOCSBkhErhnNRk5IRrYeudyb6CLHYCYjaUNdH0u4UEN2Ez4gVakt91wdB5A7hOMgaGHZDaAMdujqgLncEh9jba0IrFFA+sutipt1ViMVRoCi0fMTJ/MjWgOgYNMeBotB04GJ+JN8SDkIrZDrU2tZBCK2Q6VCrNiA6akVohWIItWr307wmHOzvQDFpltXcP1LXQY6BA0WknvZZ/w7CWisUccJeea1WHQc5AQ4UacJ+4jXE0mXsQ8u1+NGDB8n2oATKPtQ+7M1BTizX3hdnZ9k/Xr3K/vb118nBIWWWsksdGNeJF0CUvIFlOD759tus8+mn2d+/+y4pSKSsUmYpu9SBcUgGVVyk44u8GOH4X6UkBMk8HKUSgOTEKSCW3eMuHClBsgiORCDZ2EU6romzAEcKkKyCIxFINurTa+dBdN7jdWpwzOvP337L/ln82f/89FMycMzr9+LP/jIeW4Rkd928SMcVaVbhsOYkVeEw7iRr+3a+xj1kcuVfKcNhyUnqwJGAk3y+ao3WOgc5Bg4bTrItHIad5HibEOsIOOKHxAUchiE5qgWIrqHvAUfckLiEwygkvVX7RTrW3cM1HDFB4gMOo5AcVUrSrSTnvuCIIXH3CYfRxH1hsr7MQQ6AI14naQoOY05yUCXEegIccULSJBzGIHmyESA6cx7t+bqyp+HjR48a//+GAEkbcJSSOo98P0lf+/5aB4k6vPrj7dvbnEByg5QgaROOMg+TurcWZi0CZC/2UkrCnBIkIcBhZJ3avb6f3wmvTC0tSaHjAIdzfTCadddBBpZKat1JgMOLBqtCrMfWSmsVEuDwpserABlYLLE1SICjBQfRIa6e1VJbgQQ4vKs3P9zbse4eliABjuZdZB6QvRRKHiskwNGo9hYBkszttLFBAhyNq/8BIDr/kdT1zbFAAhwBAJIlerd56JAAR3sqz81KGpCQIQGOMFykBOSblGsiNEiAIwh9Mw9IL/XaCAUS4AhGt0zkGm/9RX2E8du7BAY42teX797lucXD4WKGpA0Bx1J93kk5QQ8x3AKOsBL1DvlHupAAx/o8BEAShQQ4NgfkM+ohLUiAY2N9Rg6SGCTAUT0HQYlAAhzVJYB0qQb7kABHLXUJsRKABDgIsYAEOLyFWMgoJMABIEACHAACJMABIEACHAACJMABIAgBCPpQIewhifkedwABDiABEOAIolGBBECAA0gABDiABECAA0jCBmRKNdiEA0i21lQAuaEe7MIBJFvphhArATiAhBALOIDEW4j1K/WQBhxAUlm/CiAz6iEdOICkkmYAkiAcQFINEHKQBOEAks1yEK4/CAgOrj8IS3L9QTnMO6E6wrjZKeZ73I3plokSkBlwhHGzU6z3uFvMP+YB+RE4wrn2DEiC0I/zgEyBI6y4H0jaT9DlH3n5bykm6jFcmMmlnu0l6PMOkpyLxNLxcJL23CNZQGL7rQwkYQByDRzhhixA0qiuFwEyAY6w43kgaUyTe4AUScksMzwfYiXZBRLvmikL9xzErItYGwkCkmbcYxEgL4EjbDiAxLtergJkAhzhwwEkLTlIEXvJAQ6XwBE+HEDiRZfKwFIHEV0DRxxwAIlz3ev7iwCJ2kE+evAgyaUZIUAidR+7g6wFRIe4op1V/+Pt2+zfr14lBUcIkEidS91HrOn88O4qBxGdx1zSX8bj7PfiN1pKcLQJidS11HnkWtjnO5taDZCED0cbkBiBY2mfXwiIldEs35CEvBy8CUgswXF39Gqdg4heWCi5L0hi2CvhExJDcKzs6/mqv/VmZ+d18epZqIEvzs6yT4rOkgoc83I97G0MDll7tbvsP3bqkpWqk8S4y86lkxiDY20fXwfIM0s1sS0kMW9BdQGJQTjW9vGVgGjicgEkNvZnbwOJUTguliXnmzqI6NRarVSFxNLhBXUgMQrHRn17LSA6uzhJFRKLJ3tUgcQwHJNFM+d1HMSki2wCieVjbzaBxDAcG/fpjQApSJtkRncbLoMkhTOhVkFiHI6J9mk3gFh2kUWQpHRg2iJIjMNRqS/nVX7qm52dq+I1sFprMpn48aNHSZ4mWE4myqpc43CIe+z7AkTguLJce7KnIfJl25R9tfY3Da8qA6KQPC9ewwyh+CTzHqMqf6HOPekSv91Q1ygy3dTJoysDomPH59Q3ikznm8x7uHAQkaxfmVHnKBLNsprrCmsBoutXxtQ7ikTjdWuuXDuIQCI7Di+pexS4LrWvZo0CohqRsKPAE/PRNj9gK0DUtk5pBxSoTuuGVqVyF5/izc7O98XrgPZAgYVWh9v+kI6jD0OohUyFVk4BURsb0S4oEI22Da1cO0g5qvWMtkEt69k2o1ZecpA7+cgPxatPO6EWJOfrPnT5AzsePuQh+QhqKe84dP1DnQOi610OaS/UsA7rrLVqw0HKLbosRUFNaVxlj0erOcidfIS9I8i3Ku/xCAYQhcT0Nl3Uqiptnw0mxFqQtE9pS+RY0yZy3byJkhQu0i1eMvzbo12RA0ky/tDVZGDbDlLOtDP8i1zoti81AUdjDjLnJDKBKDlJl3ZGNeGQU0kaC9nzpksIJCgWOFoBBEhQLHC0BgiQoBjgaCxJX5K4S4H3M05HQcs1axOOVh1kzkm66iSsAEbzmiocrY58dtquBa0AcZIJfQKpJiHAEYSD3HET1m4hr2urogZEIRFAntNPkpRslb0I6QPlIdaSXrMgJ6UwwpWGytnx4MLsPNQaKyDpKSQk7yTjALIClLPidUw/Mik5YCHojXV5DLVIyEVI1ZY6MdSmVuRuxmHZFiRtuBsDHNE4yB03kSNOn+MmUbrGyOWZVQCyHJKuQsJ5wPG4xijURNwcIHdyEwGlRx8MUjMFYxJrAXILrVCA8rR4PSHsCiqckjsBn8ZekNxKi2jYJUPCQ/pnq7rItrjyDED8g9JTUMhPms8zxj5ONwQQf/nJScaZXL4l+cVpzHlGkoDMgdLX/ITQy30odd7mZiYAcR96nWjoRTJfP/m+VMeYpVDgPLUW1mR+qK7So89vJIHhPHu/VyOps83ylFtd85QjXGWlW7ywml8ASDVXEUgeZ4x+CRQvs/e3xCZ/EiaArIZlkICzCAQToACQbcKwEhYrm7emJRQph08A4sddBJQ9hWUQyUefKBTX2fs7NXAJAGkMmr7C0lNwell7o2Mzfa71PbU+TwEgcYPTnXOZr+bA6dYI16bZ/6+PkM7/85w73ACCH/1XgAEAYrUYecqE0N4AAAAASUVORK5CYII=";
            }
            return base64NotificationIcon;
        }
    }
}
