/*
 * Builds a merchant's channel and capability profile from a request. It finds the merchant from
 * the request object, its reference id or its merchant id, then copies account ids and feature
 * flags onto a new response. When the merchant has an aggregator, most flags become the AND of
 * both accounts, and card-scheme lookups use the aggregator's reference id. Otherwise the
 * merchant's own values pass straight through. A final step uses the cached bank configuration to
 * gate card, points, Tahweel, mVisa and Benefit permissions. A merchant or aggregator that cannot
 * be found ends the call early with a partly filled response.
 */
using Common.DbPropertyLayer;
using Common.Message.Framework.core;
using PBL.DBHelper;
using PBL.Security;
using System.Linq;

namespace Framework.Core
{
    /// <summary>
    /// Binds the generic operation to the concrete request and response message types, so it can be
    /// created with no type arguments.
    /// </summary>
    public class FetchMerchantChannel : FetchMerchantChannel<FetchMerchantChannelReq, FetchMerchantChannelRes>
    {
        public FetchMerchantChannel() {}
    }

    /// <summary>
    /// Generic form, so derived request and response types can reuse the same lookup; both need
    /// parameterless constructors because the response is created with new R() and the request type
    /// carries the same constraint.
    /// </summary>
    public class FetchMerchantChannel<T, R> : PBLOperationBase<T, R> where T : FetchMerchantChannelReq, new() where R : FetchMerchantChannelRes, new()
    {
        /// <summary>
        /// Reads only the request's Merchant, MerchantRefId and MerchantId, and database and cache
        /// lookups fill in the rest; a response object is returned on every path, even when no
        /// merchant is found.
        /// </summary>
        public override R ExecuteOperation(T requestParameter)
        {
            R Response = new R();
            Merchant Merchant = requestParameter.Merchant, AggregatorAccount = null;
            UPGAccountData upgAccountData = null;
            // Lookup order is an attached Merchant first, then MerchantRefId, then MerchantId;
            // each later lookup runs only if the earlier ones left Merchant null.
            if ((Merchant == null) && requestParameter.MerchantRefId.HasValue)
            {
                Merchant = MerchantDBHelper.GetMerchant(requestParameter.MerchantRefId.Value, false);
            }
            if ((Merchant == null) && requestParameter.MerchantId.HasValue)
            {
                Merchant = MerchantDBHelper.GetMerchantByMerchantId(requestParameter.MerchantId.Value, false);
            }

            // The UPG and PayShield fields are filled only when the environment name equals PROD;
            // in other environments they keep whatever new R() gave them.
            if (Merchant != null && Common.Constants.Resources.PBL_App_GlobalResources.EnvironmentName == Common.Constants.EnvironmentName.PROD.ToString())
            {
                BankConfiguration bankConfiguration = Framework.Manager.CacheManager.Instance.GetBankConfiguration((Merchant.BankId ?? 0L));
                // PayShield needs both the bank configuration flag and the merchant flag; when the
                // bank does not allow it, IsPayShield is left untouched rather than set to false.
                if (bankConfiguration != null && bankConfiguration.IsPayShield)
                {
                    Response.IsPayShield = Merchant.IsPayShield;
                }
                Response.IsUPG = Merchant.IsUPG;
                if (Merchant.IsUPG && Merchant.UPGAccountId != null)
                {
                    Response.UPGAccountId = Merchant.UPGAccountId.Value;
                    upgAccountData = UPGAccountDataDBHelper.GetUPGAccountData(Merchant.UPGAccountId);
                    if (upgAccountData != null)
                    {
                        Response.UPGMerchantId = upgAccountData.UPGMerchantId;
                        Response.IsDigitalQR = upgAccountData.IsDigitalQR;
                        Response.WebTerminalId = upgAccountData.WebTerminalId;
                        Response.DigitalQRTerminalId = upgAccountData.DigitalQRTerminalId;
                        Response.IsMeezaDigitalEnabled = upgAccountData.IsMeezaDigitalEnabled;
                        Response.IsmVisaEnabled = upgAccountData.IsmVisaEnabled;
                        // Stored keys are decrypted before they are returned; a null, empty or
                        // whitespace stored value gives an empty string and skips the decrypt
                        // call.
                        Response.UPGSecretKey = !string.IsNullOrWhiteSpace(upgAccountData.SecretKey) ? RC4DataEncryption.DecryptData(upgAccountData.SecretKey) : string.Empty;
                        Response.UPGAccessKey = !string.IsNullOrWhiteSpace(upgAccountData.SecureKeyForUPG) ? RC4DataEncryption.DecryptData(upgAccountData.SecureKeyForUPG) : string.Empty;
                    }
                }
            }

            // A merchant that could not be found gets back the response as it was created, with no
            // channel data.
            if (Merchant == null)
            {
                return Response;
            }

            // A null BankId is looked up as bank 0; if no communicator comes back, IsBankActive
            // keeps its default.
            Common.Message.CubeMessages.BankCommunicator bankCommunicator = MWServer.Instance.BankFactory.GetBank(Merchant.BankId ?? 0L);
            if (bankCommunicator != null)
            {
                Response.IsBankActive = bankCommunicator.IsActive;
            }

            if (Merchant.AggregatorId != null)
            {
                AggregatorAccount = MerchantDBHelper.GetMerchant(Merchant.AggregatorId.Value, false);
                // If the merchant points to an aggregator that cannot be loaded, the method
                // returns before any channel fields or bank gating are set, although IsBankActive
                // and the PROD UPG fields may already be filled.
                if (AggregatorAccount == null)
                {
                    return Response;
                }
            }

            if (AggregatorAccount != null)
            {
                // Starts from the value the response already holds, so Tahweel stays allowed only
                // if that value and both accounts allow it; the bank configuration narrows it
                // again further down.
                Response.IsAllowTahweel = Response.IsAllowTahweel && AggregatorAccount.IsTahweel && Merchant.IsTahweel;
                Response.IsAllowmVisa = Response.IsAllowmVisa && AggregatorAccount.IsmVisa && Merchant.IsmVisa;
                Response.IsPresentment = Merchant.IsPresentment || AggregatorAccount.IsPresentment;

                Response.MasterPathAccountId = AggregatorAccount.MasterPathAccountId;
                // Each channel account needs the flag set on both accounts. The MiGS, MPGS and
                // CyberSource lookups use the aggregator's reference id with the merchant's bank,
                // while the TouchPoint, EPG, mVisa and wallet ids come from the merchant itself.
                // Example: aggregator IsMPGS true and merchant IsMPGS false gives a null
                // MPGSAccountId.
                Response.MiGSAccountId = (AggregatorAccount.IsMIGS && Merchant.IsMIGS) ? MiGSAccountDBHelper.GetMiGSAccountByMerchantRefId(AggregatorAccount.MerchantRefId, Merchant.BankId ?? 0L) : null;
                Response.MPGSAccountId = (AggregatorAccount.IsMPGS && Merchant.IsMPGS) ? MPGSAccountDBHelper.GetMPGSAccountByMerchantRefId(AggregatorAccount.MerchantRefId, Merchant.BankId ?? 0L) : null;
                Response.CyberSourceAccountId = (AggregatorAccount.IsCyberSource && Merchant.IsCyberSource) ? CyberSourceAccountDBHelper.GetCyberSourceAccountByMerchantRefId(AggregatorAccount.MerchantRefId, Merchant.BankId ?? 0L) : null;
                Response.TouchPointAccountId = (AggregatorAccount.IsTouchPoint && Merchant.IsTouchPoint) ? Merchant.TouchPointAccountId : null;
                Response.EPGAccountId = (AggregatorAccount.IsEPG && Merchant.IsEPG) ? Merchant.EPGAccountId : null;
                // The CyberSource and EPG auth-capture settings are copied from the aggregator
                // only when that channel actually resolved to an account.
                if(Response.CyberSourceAccountId != null && Response.CyberSourceAccountId.Any())
                {
                    Response.IsAuthCaptureCyberSource = AggregatorAccount.IsAuthCaptureCyberSource;
                }
                if(Response.EPGAccountId.HasValue)
                {
                    Response.IsAuthCaptureEPG = AggregatorAccount.IsAuthCaptureEPG;
                }
                Response.mVisaAccountId = (AggregatorAccount.IsmVisa && Merchant.IsmVisa) ? Merchant.mVisaAccountId : null;

                // These capture settings come from the merchant alone, not from the aggregator.
                Response.IsAuthCapture = Merchant.IsAuthCapture;
                Response.IsAuthCaptureMPGS = Merchant.IsAuthCaptureMPGS;
                Response.IsAuthCaptureOneShotMPGS = Merchant.IsAuthCaptureOneShotMPGS;
                Response.IsInvoiceCloud = AggregatorAccount.IsInvoiceCloud && Merchant.IsInvoiceCloud;
                Response.IsMeeza = AggregatorAccount.IsMeeza && Merchant.IsMeeza;
                Response.IsNPG = AggregatorAccount.IsNPG && Merchant.IsNPG;
                Response.IsmVisa = AggregatorAccount.IsmVisa && Merchant.IsmVisa;
               
                Response.IsPayLink = AggregatorAccount.IsPayLink && Merchant.IsPayLink;
                Response.IsSingleMessageForMeeza = AggregatorAccount.IsSingleMessageForMeeza && Merchant.IsSingleMessageForMeeza;
                Response.IsTahweel = AggregatorAccount.IsTahweel && Merchant.IsTahweel;
                Response.WalletAccountId = (AggregatorAccount.IsTahweel && Merchant.IsTahweel) ? Merchant.WalletAccountId : null;

                // Support services get the aggregator's reference id but the sub-merchant's own
                // merchant id.
                Response.MerchantRefIdForSupportServices = AggregatorAccount.MerchantRefId;
                Response.MerchantIdForSupportServices = Merchant.MerchantId;
                // Falls back to the merchant id as text when AcquirerId is null, empty or
                // whitespace.
                Response.MerchantAcqIdForSupportServices = !string.IsNullOrWhiteSpace(Merchant.AcquirerId) ? Merchant.AcquirerId : Merchant.MerchantId.ToString();
                Response.NotifyURL = Merchant.NotifyURL;
                Response.NotifySecretKey = Merchant.NotifySecretKey;
                Response.AggNotifyURL = AggregatorAccount.NotifyURL;
                Response.AggNotifySecretKey = AggregatorAccount.NotifySecretKey;
                Response.TermsAndConditionsEnabled = Merchant.TermsAndConditionsEnabled;
                Response.TermsAndConditions = Merchant.TermsAndConditions;
                Response.IsTerminalsActive = Merchant.IsTerminalsActive && AggregatorAccount.IsTerminalsActive;
                Response.MerchantSecureKey = Merchant.MerchantSecureKey;
                Response.Address1 = Merchant.Address1;
                Response.MerchantName = Merchant.MerchantName;
                Response.Lat = Merchant.Lat;
                Response.Lang = Merchant.Lang;
                Response.CategoryCodeId = Merchant.CategoryCodeId;
                Response.StateId = Merchant.StateId;
                Response.CountryId = Merchant.CountryId;
                Response.Enforce3DSecure = Merchant.Enforce3DSecure;
                Response.AmountEnforce3DS = Merchant.AmountEnforce3DS;
                Response.IsDomesticRoute = AggregatorAccount.IsDomesticRoute;
                Response.IsR2PBulk = AggregatorAccount.IsR2PBulk && Merchant.IsR2PBulk;
                // Under an aggregator the mVisa BIN range flag is always false, whatever the
                // merchant holds.
                Response.IsSetmVisaBinRange = false;

                Response.IsMeezaPreAuth = Merchant.IsMeezaPreAuth;
                Response.IsBenefit = Merchant.IsBenefit;
            }
            else
            {
                // Without an aggregator, every channel comes from the merchant alone, and the
                // account lookups run unconditionally using the merchant's own reference id.
                Response.IsAllowTahweel = Response.IsAllowTahweel && Merchant.IsTahweel;
                Response.IsAllowmVisa = Response.IsAllowmVisa && Merchant.IsmVisa;
                Response.MasterPathAccountId = Merchant.MasterPathAccountId;
                Response.MiGSAccountId = MiGSAccountDBHelper.GetMiGSAccountByMerchantRefId(Merchant.MerchantRefId, Merchant.BankId ?? 0L);
                Response.MPGSAccountId = MPGSAccountDBHelper.GetMPGSAccountByMerchantRefId(Merchant.MerchantRefId, Merchant.BankId ?? 0L);
                Response.CyberSourceAccountId = CyberSourceAccountDBHelper.GetCyberSourceAccountByMerchantRefId(Merchant.MerchantRefId, Merchant.BankId ?? 0L);
                Response.TouchPointAccountId = Merchant.TouchPointAccountId;
                Response.EPGAccountId = Merchant.EPGAccountId;
                if (Response.CyberSourceAccountId != null && Response.CyberSourceAccountId.Any())
                {
                    Response.IsAuthCaptureCyberSource = Merchant.IsAuthCaptureCyberSource;
                }
                if (Response.EPGAccountId.HasValue)
                {
                    Response.IsAuthCaptureEPG = Merchant.IsAuthCaptureEPG;
                }
                Response.IsPresentment = Merchant.IsPresentment;
                Response.mVisaAccountId = Merchant.mVisaAccountId;

                Response.IsAuthCapture = Merchant.IsAuthCapture;
                Response.IsAuthCaptureMPGS = Merchant.IsAuthCaptureMPGS;
                Response.IsAuthCaptureOneShotMPGS = Merchant.IsAuthCaptureOneShotMPGS;
                Response.IsInvoiceCloud = Merchant.IsInvoiceCloud;
                Response.IsMeeza = Merchant.IsMeeza;
                Response.IsNPG = Merchant.IsNPG;
                Response.IsmVisa = Merchant.IsmVisa;
                
                Response.IsPayLink = Merchant.IsPayLink;
                Response.IsSingleMessageForMeeza = Merchant.IsSingleMessageForMeeza;
                Response.IsTahweel = Merchant.IsTahweel;
                Response.WalletAccountId = Merchant.WalletAccountId;

                Response.MerchantRefIdForSupportServices = Merchant.MerchantRefId;
                Response.MerchantIdForSupportServices = Merchant.MerchantId;
                Response.MerchantAcqIdForSupportServices = !string.IsNullOrWhiteSpace(Merchant.AcquirerId) ? Merchant.AcquirerId : Merchant.MerchantId.ToString();
                Response.NotifyURL = Merchant.NotifyURL;
                Response.NotifySecretKey = Merchant.NotifySecretKey;
                Response.TermsAndConditionsEnabled = Merchant.TermsAndConditionsEnabled;
                Response.TermsAndConditions = Merchant.TermsAndConditions;
                Response.IsTerminalsActive = Merchant.IsTerminalsActive;
                Response.MerchantSecureKey = Merchant.MerchantSecureKey;
                Response.Address1 = Merchant.Address1;
                Response.MerchantName = Merchant.MerchantName;
                Response.Lat = Merchant.Lat;
                Response.Lang = Merchant.Lang;
                Response.CategoryCodeId = Merchant.CategoryCodeId;
                Response.StateId = Merchant.StateId;
                Response.CountryId = Merchant.CountryId;
                Response.Enforce3DSecure = Merchant.Enforce3DSecure;
                Response.AmountEnforce3DS = Merchant.AmountEnforce3DS;
                Response.IsDomesticRoute = Merchant.IsDomesticRoute;
                Response.IsR2PBulk = Merchant.IsR2PBulk;
                Response.IsSetmVisaBinRange = Merchant.IsSetmVisaBinRange;

                Response.IsMeezaPreAuth = Merchant.IsMeezaPreAuth;
                Response.IsBenefit = Merchant.IsBenefit;
            }

            // Reads the bank configuration again, whatever the environment; a missing
            // configuration turns card, Tahweel and mVisa off but leaves IsAllowPoint and
            // IsBenefit as they were.
            BankConfiguration bankConfig = Framework.Manager.CacheManager.Instance.GetBankConfiguration(Merchant.BankId ?? 0L);
            if (bankConfig == null)
            {
                Response.IsAllowCard = false;
                Response.IsAllowTahweel = false;
                Response.IsAllowmVisa = false;
            }
            else
            {
                // A card channel counts if Meeza or NPG is on, a MiGS, MPGS or CyberSource list is
                // non-null and non-empty, or an EPG or TouchPoint id is present; && binds tighter
                // than ||, so each null check pairs with its own Any().
                Response.IsAllowCard = Response.IsMeeza || Response.IsNPG || Response.MiGSAccountId != null && Response.MiGSAccountId.Any() || Response.MPGSAccountId != null && Response.MPGSAccountId.Any() ||
                    Response.CyberSourceAccountId != null && Response.CyberSourceAccountId.Any() || Response.EPGAccountId != null || Response.TouchPointAccountId != null;

                // IsEcommerce alone enables cards, while IsPos enables them only together with a
                // channel. Example: one MPGS entry with IsPos false and IsEcommerce false gives
                // false, and the same with IsPos true gives true.
                Response.IsAllowCard = (Response.IsAllowCard && bankConfig.IsPos) || bankConfig.IsEcommerce;
                // Points depend on the final card result plus a configured points host.
                Response.IsAllowPoint = Response.IsAllowCard && bankConfig.HostRefIdForPoints != null;
                // Tahweel and mVisa also need the bank's digital QR support and its switch for
                // that scheme.
                Response.IsAllowTahweel = Response.IsAllowTahweel && bankConfig.IsDigQR && bankConfig.DigQR_IsTahweel;
                Response.IsAllowmVisa = Response.IsAllowmVisa && bankConfig.IsDigQR && bankConfig.DigQR_IsmVisa;
                // Benefit needs both the merchant flag and the bank flag.
                Response.IsBenefit = Response.IsBenefit && bankConfig.IsBenefit;
            }

            return Response;
        }
    }
}
