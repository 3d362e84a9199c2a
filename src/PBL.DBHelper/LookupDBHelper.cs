/*
 * Lists every lookup row whose Entity string equals the given enum value's name; an unmatched name
 * gives an empty list.
 */
using System.Collections.Generic;
using System.Linq;
using Common.Constants;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static class LookupDBHelper
    {
        public static List<Lookup> GetLookup(LookupEntities entity)
        {
            return Stubs.Store.Table<Lookup>().Where(l => l.Entity == entity.ToString()).ToList();
        }
    }
}
