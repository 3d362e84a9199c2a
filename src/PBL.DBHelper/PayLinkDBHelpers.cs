/*
 * Pay-link storage helpers: save QR orders and mVisaOrder rows, and read channels and mVisaOrder
 * rows by id.
 */
using System.Collections.Generic;
using System.Linq;
using Common.Constants;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static partial class QROrderDBHelper
    {
        public static long SaveQROrder(QROrder qrOrder)
        {
            // The order goes through Stubs.Store.Copy before Save, unlike SavemVisaOrder below,
            // which saves the object it was passed.
            return Stubs.Store.Save(Stubs.Store.Copy(qrOrder));
        }
    }

    public static class ChannelDBHelper
    {
        public static Channel GetChannel(int channelId)
        {
            return Stubs.Store.Table<Channel>().FirstOrDefault(c => c.Id == channelId);
        }
    }

    public static class mVisaOrderDBHelper
    {
        public static long SavemVisaOrder(mVisaOrder order)
        {
            return Stubs.Store.Save(order);
        }

        public static mVisaOrder GetmVisaOrder(long id)
        {
            return Stubs.Store.Table<mVisaOrder>().FirstOrDefault(o => o.Id == id);
        }
    }
}
