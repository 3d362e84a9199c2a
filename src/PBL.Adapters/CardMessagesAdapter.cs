using System;
using System.Collections.Generic;
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.CubeMessages;
using Common.Message.Framework.core;
using Common.Message.IntegrationMessages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PBL.HostsCommunicatorEngine;

namespace PBL.Adapters
{
    /// <summary>The card side of the adapter: every card host takes the transaction in one plain JSON form (CardHostReq)
    /// and answers with CardHostRes, whose fields go back into the switch's response by name.</summary>
    public partial class MessagesAdapter
    {
        public HostsCommunicator Host { get; set; }
        public Merchant TransactionMerchant { get; set; }
        public Terminal TransactionTerminal { get; set; }
        public FetchMerchantChannelRes MerchantChannel { get; set; }
        public long CommunicationLogId { get; set; }
        public List<Exception> ListExceptionLogs { get; set; } = new List<Exception>();
        public string StoreId { get; set; }
        public string ThirdPartyCertificationNumber { get; set; }
        public EPGConstants.TrasnactionType EPGTxnTypeId { get; set; }
        public CyberSourceConstants.TrasnactionType CyberSourceTxnTypeId { get; set; }
        public bool IsTransactionSearch { get; set; }
        public bool IsTimeOutVoid { get; set; }
        public bool IsTimeOutReversal { get; set; }
        public bool IsWebRequest { get; set; }

        /// <summary>The transaction in the card hosts' JSON form.</summary>
        public static CardHostReq ToCardHostRequest(ExecuteTransactionReq request)
        {
            return JObject.FromObject(request).ToObject<CardHostReq>();
        }

        /// <summary>Copies the host's answer into the switch's response, field by name.</summary>
        public void ConvertFromExternalResponse(ExternalResponseBase response, ExecuteTransactionRes txResponse)
        {
            if (response == null)
            {
                return;
            }
            if (response is Common.Message.IntegrationMessages.MOMOPay.MOMOPayExternalRes momoPayResponse)
            {
                ConvertFromMoMoPayResponse(momoPayResponse, txResponse);
                return;
            }
            if (response is Common.Message.IntegrationMessages.CyberSource.CyberSourceRes cyberSourceResponse)
            {
                ConvertFromCyberSourceResponse(cyberSourceResponse, txResponse);
                return;
            }
            JsonConvert.PopulateObject(JsonConvert.SerializeObject(response), txResponse);
            if (response is CardHostRes cardResponse)
            {
                txResponse.TxnResponseCode = cardResponse.ActionCode;
            }
        }

        /// <summary>The request names the terminal and merchant that the adapter was prepared for.</summary>
        public void CheckTerminalWithMerchant(ExecuteTransactionReq request)
        {
            if (TransactionTerminal == null || TransactionMerchant == null)
            {
                return;
            }
            if (request.CardAcceptorTerminalID != TransactionTerminal.TerminalId.ToString("0") || request.CardAcceptorIDcode != TransactionMerchant.MerchantId.ToString("0"))
            {
                throw new PBLBusinessException(MwServerConstants.TerminalNotMerchant);
            }
        }

        /// <summary>The decision manager checks the same message the host gets.</summary>
        public ExternalRequestBase ConvertToDCRequest(ExecuteTransactionReq request, ExternalRequestBase message)
        {
            return message;
        }
    }

    /// <summary>The adapter of the hosts that take a terminal's batch uploaded transaction by transaction.</summary>
    public class ISOMessagesAdapter : MessagesAdapter
    {
        public ExternalResponseBase SendBatch(ExecuteTransactionReq request, MessageFormat messageFormat)
        {
            return Host.SendMessage(ConvertToExternalRequest(request, messageFormat));
        }
    }
}
