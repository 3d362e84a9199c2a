/*
 * Looks up one country row in the store by its id, returning null when no row matches.
 */
using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static class CountryDBHelper
    {
        public static Country GetCountry(long? countryId)
        {
            return Stubs.Store.Table<Country>().FirstOrDefault(c => c.Id == countryId);
        }
    }
}
