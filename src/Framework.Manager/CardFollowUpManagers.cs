using System.Linq;
using Common.Constants;
using Common.DbPropertyLayer;

namespace Framework.Manager
{
    public static partial class SysConfigurationManager
    {
        /// <summary>The NPS cutover day (yyyyMMdd) after which refunds are captured the next day.</summary>
        public static ConfigurationParameter GetCutoverNPS()
        {
            return GetConfParameter(ConfParameterConstants.CutoverNPS);
        }
    }

    public partial class CacheManager
    {
        /// <summary>The description of a host's action code (TransactionResponseCode table).</summary>
        public string GetTransactionResponse(string actionCode, bool isEnglish)
        {
            return TransactionResponseList.FirstOrDefault(r => r.TranResponseCode == actionCode)?.Description;
        }

        public string WrapTransactionTypeName(int txnTypeId, CUBELang lang)
        {
            return TransactionTypesList?.FirstOrDefault(t => t.TransactionTypeId == txnTypeId)?.DisplayName ?? string.Empty;
        }
    }

    public static partial class LogManager
    {
        /// <summary>Adds the response to the communication log given last (the host callers' twelve-value form).</summary>
        public static void LogCommunicationMessageAsync(string intRequest, string intResponse, string extRequest, string extResponse, long batchId, long? terminalNodeId,
            long? merchantRefId, long? transactionLogId, int? messageTypeId, int messageFormatId, string requestDate, long communicationLogId)
        {
            LogCommunicationMessage(intRequest, intResponse, extRequest, extResponse, batchId, terminalNodeId, merchantRefId, transactionLogId, messageTypeId, messageFormatId,
                requestDate, communicationLogId);
        }
    }
}
