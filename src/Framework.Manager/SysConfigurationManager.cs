/*
 * Resolves configuration parameters by name. A row for the given bank wins over the global row,
 * which has a null BankId. The helper methods wrap this lookup to return the text value, a
 * boolean, or a named parameter.
 */
using System.Linq;
using Common.Constants;
using Common.DbPropertyLayer;

namespace Framework.Manager
{
    /// <summary>Reads the configuration parameters from the store: a bank's own row first, else the global one.</summary>
    public static partial class SysConfigurationManager
    {
        public static ConfigurationParameter GetConfParameter(string paramName, long? bankId = null)
        {
            var rows = Stubs.Store.Table<ConfigurationParameter>().Where(p => p.ParamName == paramName).ToList();
            // If bank 5 has no row of its own, this returns the global row. With bankId null, only
            // the global row can match.
            return rows.FirstOrDefault(p => bankId != null && p.BankId == bankId) ?? rows.FirstOrDefault(p => p.BankId == null);
        }

        public static string GetConfParameterValue(string paramName, long? bankId = null)
        {
            // Null when neither a bank row nor a global row exists.
            return GetConfParameter(paramName, bankId)?.ParamValue;
        }

        public static bool GetConfParamBool(string paramName, long? bankId = null)
        {
            // Only text that bool.TryParse reads as true gives true (case ignored). A missing or
            // unparsable value gives false.
            return bool.TryParse(GetConfParameterValue(paramName, bankId), out bool value) && value;
        }

        public static ConfigurationParameter GetDefaultCurrency(long bankId)
        {
            return GetConfParameter(ConfParameterConstants.DefaultCurrency, bankId);
        }

        public static ConfigurationParameter GetMaintenanceMode()
        {
            // Looks up the global row only.
            return GetConfParameter(ConfParameterConstants.MaintenanceMode);
        }

        public static ConfigurationParameter GetSettlementMode(long bankId)
        {
            return GetConfParameter(ConfParameterConstants.SettlementMode, bankId);
        }
    }
}
