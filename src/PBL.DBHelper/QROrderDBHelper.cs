/*
 * Fetches one QR order by id, passing the hit through Stubs.Store.Copy.
 */
using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static partial class QROrderDBHelper
    {
        public static QROrder GetQROrder(long id)
        {
            return Stubs.Store.Copy(Stubs.Store.Table<QROrder>().FirstOrDefault(q => q.Id == id));
        }
    }
}
