/*
 * Keeps callback requests keyed by IdGuid. It reads one request or all with a given status, saves
 * by matching on the guid, and flips IsProcessing by a read followed by a save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static class MomoPayCallBackRequestDBHelper
    {
        public static MomoPayCallBackRequest GetMomoPayCallBackRequest(Guid id)
        {
            return Stubs.Store.Copy(Stubs.Store.Table<MomoPayCallBackRequest>().FirstOrDefault(r => r.IdGuid == id));
        }

        /// <summary>The requests with the given callback status.</summary>
        public static List<MomoPayCallBackRequest> GetAllMomoPayCallBackRequest(int callBackStatus)
        {
            return Stubs.Store.Table<MomoPayCallBackRequest>().Where(r => r.CallBackStatus == callBackStatus).Select(Stubs.Store.Copy).ToList();
        }

        /// <summary>Adds the request, or puts it in place of the stored one with its IdGuid.</summary>
        public static long SaveMomoPayCallBackRequest(MomoPayCallBackRequest request)
        {
            if (request.Id <= 0)
            {
                // The found Id is written back onto the caller's object, so later saves of it
                // reuse the same row; an unknown guid leaves 0.
                request.Id = Stubs.Store.Table<MomoPayCallBackRequest>().FirstOrDefault(r => r.IdGuid == request.IdGuid)?.Id ?? 0;
            }
            return Stubs.Store.Save(Stubs.Store.Copy(request));
        }

        public static void UpdateIsProcessing(Guid id, bool isProcessing)
        {
            // An unknown guid is ignored; otherwise the change goes through
            // SaveMomoPayCallBackRequest so the guid matching applies.
            var request = GetMomoPayCallBackRequest(id);
            if (request != null)
            {
                request.IsProcessing = isProcessing;
                SaveMomoPayCallBackRequest(request);
            }
        }
    }
}
