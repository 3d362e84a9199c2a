/*
 * Creates a payment QR code for a PayLink request and records it as a QR order. Requests are
 * range-checked first. One path forwards the request to a UPG host: it saves an order, sends that
 * order's database id as the merchant reference, and maps the host's string fields back into the
 * response. The other path saves an order first so that its id can label the QR. It then gets the
 * QR from PWMS (Tahweel), composes it locally (mVisa or card), or makes none, and saves the order
 * again with the data decoded from the finished QR. Both paths read the request's terminal,
 * merchant, bank configuration and merchant channel from the base operation, and they record the
 * outgoing and incoming payloads in ExternalRequest and ExternalResponse.
 */
namespace Framework.Core
{
    using System;
    using Common.Constants;
    using Common.Constants.Resources;
    using Common.Message.CubeMessages.PayLink;
    using Common.Exceptions;
    using Common.DbPropertyLayer;
    using PBL.Utilities;
    using System.Collections.Generic;
    using PBL.HostsCommunicatorEngine;
    using PBL.Security;
    using PBL.DBHelper;
    using PBL.Adapters;
    using System.Linq;
    using Common.Message.IntegrationMessages.UPG;
    using Common.Message.IntegrationMessages;
    using Common.Message.IntegrationMessages.PWMS;
    using Framework.Manager;
    using MeezaDigitalIntegrationAdapter.QRParser;
    using Newtonsoft.Json;

    public class GenerateQR<T, R> : PayLinkOperationBase<T, R>
        where T : GenerateQRReq, new()
        where R : GenerateQRRes, new()
    {
        protected override bool ValidatePWMS
        {
            get
            {
                // True only when the bank enables digital QR with Tahweel or mVisa, and the
                // terminal is Tahweel, mVisa or not a card terminal. For example, IsDigQR plus
                // DigQR_IsTahweel with a card-only terminal gives false.
                return (requestBankConfiguration.IsDigQR && (requestBankConfiguration.DigQR_IsTahweel || requestBankConfiguration.DigQR_IsmVisa) && (requestTerminal.IsTahweel || requestTerminal.IsMVisa || !requestTerminal.IsCard));
            }
        }

        /// <summary>
        /// UPG calls are allowed only when the configured environment name equals Development.
        /// </summary>
        public override bool AllowCallUPG { get => PBL_App_GlobalResources.EnvironmentName == EnvironmentName.Development.ToString(); }

        protected override bool CheckDigitalQrTerminal
        {
            get
            {
                // In production a terminal qualifies unless it is a card terminal with neither
                // Tahweel nor mVisa.
                if (PBL_App_GlobalResources.EnvironmentName == EnvironmentName.Production.ToString())
                {
                    return (!requestTerminal.IsCard || requestTerminal.IsTahweel || requestTerminal.IsMVisa);
                }
                else
                {
                    // Outside production a non-card terminal without Tahweel or mVisa does not
                    // qualify, unlike in production. A card terminal qualifies only through the
                    // UPG branch, which AllowCallUPG limits to Development.
                    if (requestTerminal.IsTahweel || requestTerminal.IsMVisa)
                    {
                        return true;
                    }
                    else if (requestMerchant.IsUPG && AllowCallUPG)// For test purpose
                    {
                        return true;
                    }
                    else
                    {
                        return (false);
                    }

                }
            }
        }

        /// <summary>
        /// Does no checks, so no request field is mandatory at this point.
        /// </summary>
        protected override void CheckRequiredFields(T requestParameter)
        {
        }

        /// <summary>
        /// Throws a PBLSystemException for the first rule that fails. Optional text fields are
        /// checked only when they are not blank, so whitespace-only values pass.
        /// </summary>
        protected override void ValidateRequestParam(T requestParameter)
        {
            if (!string.IsNullOrWhiteSpace(requestParameter.Currency))
            {
                // Currency must be the numeric id of a cached currency. A non-numeric value makes
                // Convert.ToInt32 throw its own FormatException, so "Invalid Currency." is not
                // raised for it.
                Currency currency = CacheManager.Instance.CurrencyList.Find(s => s.Id == Convert.ToInt32(requestParameter.Currency));
                if (currency == null)
                    throw new PBLSystemException("Invalid Currency.");
            }

            // The percentage fee may range from 0 to 100, both included.
            if ((requestParameter.ConvenienceFeePercentage < 0) || (requestParameter.ConvenienceFeePercentage > 100))
                throw new PBLSystemException("Invalid ConvenienceFeePercentage.");

            // Fixed fee and AmountTrxn (below) share the bound of fifteen nines. A negative value
            // or anything longer is rejected.
            if ((requestParameter.ConvenienceFeeFixed < 0) || (requestParameter.ConvenienceFeeFixed > 999999999999999))
                throw new PBLSystemException("Invalid ConvenienceFeeFixed.");

            // Validity is limited to 15 characters. CallPWMSHost later parses it as a long, and a
            // non-numeric value there means no expiry.
            if ((!string.IsNullOrWhiteSpace(requestParameter.Validity)) && (requestParameter.Validity.Length > 15))
                throw new PBLSystemException("Invalid Validity.");

            if ((!string.IsNullOrWhiteSpace(requestParameter.MerchantReference)) && (requestParameter.MerchantReference.Length > 300))
                throw new PBLSystemException("Invalid MerchantReference.");

            if ((!string.IsNullOrWhiteSpace(requestParameter.ConsumerMobileNumber)) && (requestParameter.ConsumerMobileNumber.Length > 25))
                throw new PBLSystemException("Invalid ConsumerMobileNumber.");

            if ((!string.IsNullOrWhiteSpace(requestParameter.LoyaltyNumber)) && (requestParameter.LoyaltyNumber.Length > 25))
                throw new PBLSystemException("Invalid LoyaltyNumber.");

            if ((!string.IsNullOrWhiteSpace(requestParameter.CustomerLabel)) && (requestParameter.CustomerLabel.Length > 25))
                throw new PBLSystemException("Invalid CustomerLabel.");

            if ((!string.IsNullOrWhiteSpace(requestParameter.PurposeOfTransaction)) && (requestParameter.PurposeOfTransaction.Length > 25))
                throw new PBLSystemException("Invalid PurposeOfTransaction.");

            if ((!string.IsNullOrWhiteSpace(requestParameter.BillNumber)) && (requestParameter.BillNumber.Length > 25))
                throw new PBLSystemException("Invalid BillNumber.");

            if ((requestParameter.AmountTrxn < 0) || (requestParameter.AmountTrxn > 999999999999999))
                throw new PBLSystemException("Invalid AmountTrxn.");
        }

        

        /// <summary>
        /// The UPG host is looked up by its constant name, and a missing host stops the call before
        /// anything is saved.
        /// </summary>
        protected override void CallUPGHost(T requestParameter, R responseParameter)
        {
            UPGMessagesAdapter adapter = new UPGMessagesAdapter();
            ExternalUPGRequestBase externalRequest = null;
            ExternalUPGResponseBase externalResponse = null;
            UPGReq upgReq = new UPGReq();
            HostsCommunicatorWithVariables host = MWServer.Instance.HostsFactory.GetHost(UPGConstants.UPGHost);

            if (host == null)
            {
                throw new PBLSystemException("Could not find UPG host");
            }

            // Prepares the adapter from the host before the message is converted at the next
            // steps.
            FillAdapterData(requestParameter, adapter, host);

            //save record in database
            QROrder qr = new QROrder();

            // InitQROrder copies the caller's MerchantReference into the order before the next
            // lines replace it. The stored order therefore keeps the caller's value, while UPG
            // receives the new order id as the reference.
            InitQROrder(qr, requestParameter);

            long qrorderIb = QROrderDBHelper.SaveQROrder(qr);
            requestParameter.MerchantReference = qrorderIb.ToString();

            InitMessage(requestParameter, upgReq);
            externalRequest = adapter.ConvertToExternalRequest(upgReq, MessageFormat.RestJson);
            // Serialized before ServiceURl is assigned, so the recorded JSON does not contain the
            // service path.
            ExternalRequest = JsonConvert.SerializeObject(externalRequest);
            externalRequest.ServiceURl = "paylink.svc/api/GenerateQR";
            // The "as" cast gives null when the host returns another response type, and
            // InitResponse then fails on the first field it reads.
            externalResponse = host.SendMessage(externalRequest) as ExternalUPGResponseBase;
            InitResponse(responseParameter, externalResponse);
            // Records the mapped response, not the raw host reply.
            ExternalResponse = JsonConvert.SerializeObject(responseParameter);
        }

        protected void InitQROrder(QROrder entity, T requestParameter)
        {
            entity.MerchantReference = requestParameter.MerchantReference; 
            entity.MerchantRefId = requestMerchant.MerchantRefId;
            entity.TerminalNodeId = requestTerminal.NodeId;
            entity.BillNumber = requestParameter.BillNumber;
            // The bill number also serves as the order id on this path.
            entity.OrderId = requestParameter.BillNumber;
        }

        /// <summary>
        /// The host returns several fields as strings. int.Parse, bool.Parse and long.Parse throw
        /// on null or non-numeric values, so a reply missing ReceiverCountryId, Success or TxnId
        /// fails the whole call.
        /// </summary>
        protected void InitResponse(R responseParameter, ExternalUPGResponseBase res)
        {
            responseParameter.InActiveMerchantOrTerminal = res.InActiveMerchantOrTerminal;
            responseParameter.IsmVisaQR = res.IsmVisaQR;
            responseParameter.ISOQR = res.ISOQR;
            responseParameter.IsTahweelQR = res.IsTahweelQR;
            responseParameter.MerchantReference = res.MerchantReference;
            responseParameter.Message = res.Message;
            responseParameter.MName = res.MName;
            responseParameter.ReceiverCountryId = int.Parse(res.ReceiverCountryId);
            responseParameter.ResCode = res.ResCode;
            responseParameter.Success = bool.Parse(res.Success);
            responseParameter.SystemReference = res.SystemReference;
            responseParameter.TxnDate = res.TxnDate;
            responseParameter.TxnId = long.Parse(res.TxnId);
            responseParameter.Validity = res.Validity;
        }

        protected void InitMessage(T requestParameter, UPGReq req)
        {
            req.Amount = requestParameter.Amount;
            req.BillNumber = requestParameter.BillNumber;
            req.ConsumerMobileNumber = requestParameter.ConsumerMobileNumber;
            req.ConvenienceFeeFixed = requestParameter.ConvenienceFeeFixed;
            req.ConvenienceFeePercentage = requestParameter.ConvenienceFeePercentage;
            // Currency is converted only when present. A blank but non-null string passes
            // ValidateRequestParam yet makes int.Parse throw here.
            if (requestParameter.Currency != null)
            {
                req.Currency = int.Parse(requestParameter.Currency);
            }
            req.CustomerLabel = requestParameter.CustomerLabel;
            req.DateTimeLocalTrxn = requestParameter.DateTimeLocalTrxn;
            req.LoyaltyNumber = requestParameter.LoyaltyNumber;
            // The merchant id, secret key and terminal id come from the merchant channel, not from
            // the request.
            req.MerchantId = merchantChannel.UPGMerchantId.ToString();
            req.MerchantReference = requestParameter.MerchantReference;
            req.mVisaQR = requestParameter.mVisaQR;
            req.PurposeOfTransaction = requestParameter.PurposeOfTransaction;
            req.SecureHash = merchantChannel.UPGSecretKey;
            req.TahweelQR = requestParameter.TahweelQR;
            req.TerminalId = merchantChannel.DigitalQRTerminalId;
            req.Tip = requestParameter.Tip;
            req.Validity = requestParameter.Validity;
            req.MaxNumberOfPayment = requestParameter.MaxNumberOfPayment;
        }

        protected override void CallPWMSHost(T requestParameter, R responseParameter)
        {
            // Throws when two or more of Tip, a positive fixed fee and a positive percentage fee
            // are set. For example, Tip false, fixed 5 and percentage 2 matches the second clause,
            // while Tip alone matches none.
            if ((requestParameter.Tip && (requestParameter.ConvenienceFeeFixed > 0 || requestParameter.ConvenienceFeePercentage > 0)) ||
                (requestParameter.ConvenienceFeeFixed > 0 && (requestParameter.Tip || requestParameter.ConvenienceFeePercentage > 0)) ||
                 (requestParameter.ConvenienceFeePercentage > 0 && (requestParameter.Tip || requestParameter.ConvenienceFeeFixed > 0)))
            {
                throw new PBLBusinessException(MwServerConstants.SetOnlyOneTipOrConvenienceFeeFixedOrConvenienceFeePercentage);
            }

            Terminal terminal = null;
            // Reuses the already loaded request terminal when the ids match and loads the terminal
            // from the database only otherwise. A non-numeric TerminalId makes decimal.Parse
            // throw.
            decimal terminalId = decimal.Parse(requestParameter.TerminalId);
            if (requestTerminal.TerminalId == terminalId)
            {
                terminal = requestTerminal;
            }
            else
            {
                terminal = TerminalDBHelper.GetTerminalByTerminalId(terminalId);
            }
            // Active only when the request terminal, the target terminal and the channel's
            // terminals flag are all active. An inactive terminal turns off both Tahweel and mVisa
            // generation below.
            bool terminalIsActive = requestTerminal.Status == (short)ProceduresConstants.StatusTypes.Active &&
                                    terminal.Status == (short)ProceduresConstants.StatusTypes.Active &&
                                    merchantChannel.IsTerminalsActive;
            string mccCode = Convert.ToString(requestMerchant.CategoryCodeId);
            string merchantCity = string.Empty;
            string mVisaAccount = string.Empty;
            bool generateTahweelQR = requestBankConfiguration.IsDigQR && requestBankConfiguration.DigQR_IsTahweel && requestTerminal.IsTahweel && !requestTerminal.SuspendTahweel && terminalIsActive;
            bool generateMVisaQR = requestBankConfiguration.IsDigQR && requestBankConfiguration.DigQR_IsmVisa && requestTerminal.IsMVisa && !requestTerminal.SuspendmVisa && terminalIsActive;
            // A positive AmountTrxn replaces Amount, converted with the currency's decimal
            // fraction. When it is zero, the caller's Amount is kept. A null Currency is converted
            // as 0 by Convert.ToInt32.
            if (requestParameter.AmountTrxn > 0)
            {
                int fraction = CurrencyManagement.GetDecimalFraction(Convert.ToInt32(requestParameter.Currency));
                requestParameter.Amount = AmountConverter.ConvertFromPiaster(requestParameter.AmountTrxn, fraction);
            }

            //Get merchant city
            if (requestMerchant.StateId != null)
            {
                // The merchant city stays empty when the merchant has no state or the state is not
                // in the cache.
                State state = CacheManager.Instance.StateList.FirstOrDefault(s => s.Id == requestMerchant.StateId.GetValueOrDefault());
                if (state != null)
                {
                    merchantCity = state.Name;
                }
            }

            // Client ids 203 and 205 and anonymous calls keep the caller's OrderId. Every other
            // call gets a generated one.
            bool isPosAuthenticationRequired = AllowAnonymous == false && requestParameter.ClientId != 203 && requestParameter.ClientId != 205;
            if (isPosAuthenticationRequired)
            {
                // Takes the eight characters starting at index 10 of the tick count. For an
                // 18-digit count such as 638123456789012345, that is the last eight digits,
                // 89012345.
                requestParameter.OrderId = DateTime.Now.Ticks.ToString().Substring(10, 8);
            }           

            Int16 orderSource = 0;   //0 For Pos
            QROrder qrOrder = new QROrder();
            qrOrder.MerchantRefId = requestMerchant.MerchantRefId;
            qrOrder.TerminalNodeId = requestTerminal.NodeId;
            
            // Zero means no expiry. A request value wins; TryParse leaves 0 for non-numeric text,
            // so "30" gives 30 and "abc" gives 0. Only when the request gives none and validity is
            // enabled for the bank is the configured TransactionValidityMinutes value used.
            long tranValidity = 0;//No expiry
            if (!string.IsNullOrWhiteSpace(requestParameter.Validity))
            {
                long.TryParse(requestParameter.Validity, out tranValidity);//Assign used input                
            }
            else if(SysConfigurationManager.GetConfParamBool(ConfParameterConstants.IsValidityEnabled, bankId))
            {
                if (tranValidity == 0)
                {
                    string tranValidityStr = SysConfigurationManager.GetConfParameterValue(Common.Constants.ConfParameterConstants.TransactionValidityMinutes,bankId);
                    long.TryParse(tranValidityStr, out tranValidity);//Use the config value
                }
            }           
            qrOrder.Validity = tranValidity;
            // The requesting node is recorded separately only when it differs from the request
            // terminal's node.
            if (CommunicationLogTerminalNodeId != null && requestTerminal.NodeId != CommunicationLogTerminalNodeId.Value)
                qrOrder.ReqTerminalNodeId = CommunicationLogTerminalNodeId.Value;
            // Each reference is copied only when it is not blank, so blank inputs leave the
            // order's defaults.
            if (!string.IsNullOrWhiteSpace(requestParameter.MerchantReference))
            {
                qrOrder.MerchantReference = requestParameter.MerchantReference;
            }
            if (!string.IsNullOrWhiteSpace(requestParameter.OrderId))
            {
                qrOrder.OrderId = requestParameter.OrderId;
            }
            if (!string.IsNullOrWhiteSpace(requestParameter.BillNumber))
            {
                qrOrder.BillNumber = requestParameter.BillNumber;
            }
            if (!string.IsNullOrWhiteSpace(requestParameter.TransactionReference))
            {
                qrOrder.TransactionReference = requestParameter.TransactionReference;
            }

            //MVisa
            long? mVisaOrderId = null;
            // Runs only when mVisa generation is enabled, the terminal has an mVisa account and
            // the caller asked for mVisa. The account id is RC4-decrypted for use as the PAN. An
            // mVisa order is saved as Incomplete even when no account data is found, in which case
            // the PAN stays empty.
            if (generateMVisaQR && requestTerminal.mVisaAccountId != null && requestParameter.mVisaQR)
            {
                mVisaAccount mVisaData = PBL.DBHelper.mVisaAccountDBHelper.GetmVisaAccount(requestTerminal.mVisaAccountId.Value);
                if (mVisaData != null && !string.IsNullOrWhiteSpace(mVisaData.AccountId))
                {
                    string decryptedId = RC4DataEncryption.DecryptData(mVisaData.AccountId.Trim());
                    mVisaAccount = decryptedId;
                }
                mVisaOrderId = mVisaOrderDBHelper.SavemVisaOrder(new mVisaOrder()
                {
                    OrderId = requestParameter.OrderId,
                    Amount = requestParameter.Amount,
                    Date = DateTime.Now,
                    TerminalNodeId = requestTerminal.NodeId,
                    Status = (short)ProceduresConstants.StatusTypes.Incomplete
                });

                responseParameter.IsmVisaQR = true;
            }
            qrOrder.mVisaOrderId = mVisaOrderId;

            // An IFrame source takes precedence over a QR link. Otherwise the source is QR or 0
            // for POS, and the same rule is applied again before the second save.
            if (requestParameter.IsFromLightBox)
                qrOrder.OrderSource = (Int16)PayLinkOrderSource.IFrame;
            else
                qrOrder.OrderSource = requestParameter.IsFromQRLink ? (Int16)PayLinkOrderSource.QR : orderSource;

            // Saved before any QR is built, because its id becomes the Tahweel ReferenceNumber,
            // the mVisa ReferenceLabel and the response TxnId.
            long qrorderIb = QROrderDBHelper.SaveQROrder(qrOrder);
            qrOrder.Id = qrorderIb;

            if (generateTahweelQR && requestParameter.TahweelQR)
            {
                //Fill Tahweel data
                StartMerchantTransferReq startSaleTransactionTahweel = new StartMerchantTransferReq();
                startSaleTransactionTahweel.Amount = requestParameter.Amount;
                startSaleTransactionTahweel.IsQR = true;
                // MID and StoreLabel both use the channel's support-services merchant id formatted
                // without decimals.
                startSaleTransactionTahweel.MID = merchantChannel.MerchantIdForSupportServices.ToString("0"); //only MID used in tahweel
                startSaleTransactionTahweel.TID = requestTerminal.TerminalId.ToString("0");//Tid is useless but the .net core is fail to serialize the requst if it is not set (Tid should be string)
                startSaleTransactionTahweel.MerchantCategoryCode = mccCode;
                startSaleTransactionTahweel.CountryCode = QRConstants.CountryCode;
                startSaleTransactionTahweel.MerchantName = requestMerchant.MerchantName;
                startSaleTransactionTahweel.ChannelId = CubePwmsChannelId;
                startSaleTransactionTahweel.OrderId = requestParameter.OrderId;
                startSaleTransactionTahweel.BillNumber = requestParameter.BillNumber;
                startSaleTransactionTahweel.ConsumerMobileNumber = requestParameter.ConsumerMobileNumber;
                startSaleTransactionTahweel.LoyaltyNumber = requestParameter.LoyaltyNumber;
                startSaleTransactionTahweel.CustomerLabel = requestParameter.CustomerLabel;
                startSaleTransactionTahweel.PurposeOfTransaction = requestParameter.PurposeOfTransaction;
                startSaleTransactionTahweel.Tip = requestParameter.Tip;
                startSaleTransactionTahweel.PromptBillNumber = requestParameter.PromptBillNumber;
                startSaleTransactionTahweel.PromptConsumerMobileNumber = requestParameter.PromptConsumerMobileNumber;
                startSaleTransactionTahweel.PromptStoreLabel = requestParameter.PromptStoreLabel;
                startSaleTransactionTahweel.PromptLoyaltyNumber = requestParameter.PromptLoyaltyNumber;
                startSaleTransactionTahweel.PromptCustomerLabel = requestParameter.PromptCustomerLabel;
                startSaleTransactionTahweel.PromptPurposeOfTransaction = requestParameter.PromptPurposeOfTransaction;
                startSaleTransactionTahweel.MerchantCity = merchantCity;
                startSaleTransactionTahweel.ReferenceNumber = qrOrder.Id.ToString();
                startSaleTransactionTahweel.StoreLabel = merchantChannel.MerchantIdForSupportServices.ToString("0");
                startSaleTransactionTahweel.TransactionValidity = tranValidity;
                startSaleTransactionTahweel.ConvenienceFeeFixed = requestParameter.ConvenienceFeeFixed;
                startSaleTransactionTahweel.ConvenienceFeePercentage = requestParameter.ConvenienceFeePercentage;
                // A missing MaxNumberOfPayment means a single payment.
                startSaleTransactionTahweel.MaxNumberOfPayment = requestParameter.MaxNumberOfPayment == null ? 1 : requestParameter.MaxNumberOfPayment.Value;
                //mVisa
                if (requestParameter.mVisaQR)
                {
                    // Attached whenever mVisa is requested. It stays empty if the mVisa block
                    // above did not run.
                    startSaleTransactionTahweel.mVisaAccountId = mVisaAccount;
                }

                //Encrypt Secure Hash
                Dictionary<string, string> secureHashData = new Dictionary<string, string>();
                // The hash input is the amount formatted with "N2" in the current culture, the MID
                // and the channel id, signed with CubePwmsSecretKey. Changing any of these formats
                // or keys changes the hash.
                secureHashData.Add(SecureHashKeys.Amount.ToString(), startSaleTransactionTahweel.Amount.ToString("N2"));
                secureHashData.Add(SecureHashKeys.MID.ToString(), startSaleTransactionTahweel.MID);
                secureHashData.Add(SecureHashKeys.ChannelId.ToString(), startSaleTransactionTahweel.ChannelId.ToString());
                string dataToSecure = SecureHashGenerator.ComposeData(secureHashData);
                startSaleTransactionTahweel.SecureHash = SecureHash.GenerateSecureHash(dataToSecure, CubePwmsSecretKey);

                ExternalRequest = JsonConvert.SerializeObject(startSaleTransactionTahweel);
                StartMerchantTransferRes pwmsRes = PWMSCommunicator.Instance.SendRequest<StartMerchantTransferRes>(startSaleTransactionTahweel, PWMSCommunicatorActions.StartMerchantTransfer, RequestLanguage);
                // A null reply from PWMS is reported as a connection error.
                if (pwmsRes == null)
                {
                    throw new PBLSystemException(MwServerConstants.ServerConnectionError);
                }
                ExternalResponse = JsonConvert.SerializeObject(pwmsRes);
                // A PWMS failure returns before the common response fields and the second save.
                // The order stays stored without PWMSTxnId, and the response carries no TxnId.
                if (!pwmsRes.Success)
                {
                    responseParameter.Success = pwmsRes.Success;
                    responseParameter.Message = pwmsRes.Message;
                    return;
                }

                // PWMSTxnId is persisted only by the later save, which runs only if ISOQR is not
                // blank.
                qrOrder.PWMSTxnId = pwmsRes.TxnId;
                responseParameter.ISOQR = pwmsRes.ISOQR;
                responseParameter.IsTahweelQR = true;
            }
            else if ((!generateTahweelQR || !requestParameter.TahweelQR) && generateMVisaQR && requestParameter.mVisaQR)
            {
                // The mVisa QR is composed locally with the decrypted account as PAN and the saved
                // order id as reference label.
                QRData mVisadata = new QRData(false);
                mVisadata.MerchantCategoryCode = mccCode;
                mVisadata.TransactionCurrency = QRConstants.TransactionCurrency;
                mVisadata.TransactionAmount = Convert.ToString(requestParameter.Amount);
                mVisadata.CountryCode = QRConstants.CountryCode;
                mVisadata.MerchantName = requestMerchant.MerchantName;
                mVisadata.MerchantCity = merchantCity;
                mVisadata.AdditionalDataFieldTemplate = new AdditionalDataFieldTemplate()
                {
                    ReferenceLabel = qrOrder.Id.ToString(),
                    StoreLabel = merchantChannel.MerchantIdForSupportServices.ToString("0"),
                    PurposeOfTransaction = requestParameter.PurposeOfTransaction
                };
                mVisadata.MVisaAccountInformation = new MVisaAccountInformation()
                {
                    PAN = mVisaAccount
                };

                responseParameter.ISOQR = Parser.ComposeQRISO(mVisadata, true);

            }
            else if (!generateTahweelQR && !generateMVisaQR && requestTerminal.IsCard)
            {
                QRData qrData = new QRData(false);
                qrData.MerchantCategoryCode = mccCode;
                qrData.TransactionCurrency = QRConstants.TransactionCurrency;
                qrData.TransactionAmount = Convert.ToString(requestParameter.Amount);
                qrData.CountryCode = QRConstants.CountryCode;
                qrData.MerchantName = requestMerchant.MerchantName;
                qrData.MerchantCity = merchantCity;
                qrData.AdditionalDataFieldTemplate = new AdditionalDataFieldTemplate()
                {
                    TerminalLabel = requestTerminal.TerminalId.ToString(),
                    BillNumber = requestParameter.BillNumber,
                    StoreLabel = merchantChannel.MerchantIdForSupportServices.ToString("0"),
                    CustomerLabel = requestParameter.CustomerLabel,
                    PurposeOfTransaction = requestParameter.PurposeOfTransaction
                };

                responseParameter.ISOQR = Parser.ComposeQRISO(qrData, true);
            }

            responseParameter.TxnId = qrOrder.Id;
            // A local timestamp of twelve digits, two each for year, month, day, hour, minute and
            // second.
            responseParameter.TxnDate = string.Format("{0:yyMMddHHmmss}", DateTime.Now);
            responseParameter.MName = requestMerchant.MerchantName;
            responseParameter.Validity = tranValidity.ToString();
            responseParameter.MerchantReference = requestParameter.MerchantReference;
            responseParameter.Success = true;
            // The cast keeps only the low 32 bits in an unchecked context, so order ids above
            // Int32.MaxValue produce a different number.
            responseParameter.SystemReference = (int)responseParameter.TxnId;
            responseParameter.InActiveMerchantOrTerminal = !terminalIsActive;
            // This message survives only when no QR was produced, because a non-blank ISOQR resets
            // Message to "Success" below. InActiveMerchantOrTerminal still reports the state.
            if (!terminalIsActive)
            {
                responseParameter.Message = MwServerConstants.InActiveMerchantOrTerminal;
            }

            //decompose QR and update the database with corresponding data
            if (!string.IsNullOrWhiteSpace(responseParameter.ISOQR))
            {
                // Decodes the finished QR so that its additional-data template can be stored as
                // text on the order.
                QRData qrData = Parser.ComposeQrData(responseParameter.ISOQR);
                responseParameter.Message = "Success";
                if (qrData.AdditionalDataFieldTemplate != null)
                {
                    ILVItem additionalDataTemplateHolder = Parser.ComposeAdditionalDataFieldTemplate(qrData.AdditionalDataFieldTemplate);
                    if (additionalDataTemplateHolder != null)
                    {
                        qrOrder.AdditionalDataField = additionalDataTemplateHolder.ToString();
                    }
                }

                if (requestParameter.IsFromLightBox)
                    qrOrder.OrderSource = (Int16)PayLinkOrderSource.IFrame;
                else
                    qrOrder.OrderSource = requestParameter.IsFromQRLink ? (Int16)PayLinkOrderSource.QR : orderSource;
                

                // Second save of the same order. It persists the additional data and any PWMSTxnId
                // gathered after the first save.
                QROrderDBHelper.SaveQROrder(qrOrder);
            }
        }

    }
}
