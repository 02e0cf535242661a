/*
 * Extension methods manage a list of SdkConfigParams and which entry carries the Master flag: the
 * first entry added becomes master, removing the master passes the flag to the new first entry,
 * and switching master first waits for the current master's sending thread, if any.
 */
using System.Collections.Generic;
using System.Linq;

namespace SensorBaseControl
{
    public static class SdkConfigExtensions
    {
        public static void Kill(this List<SdkConfigParams> list, SdkConfigParams item)
        {
            if (item.sendDataThread != null)
            {
                item.RunStatus = SdkConfigParams.Status.DISCONNECTED;
                item.sendDataThread.Join();
            }

            // Read before removal, because UpdateMasterConfig must run after the item is gone so
            // that list[0] is a remaining entry.
            bool isMaster = item.Master;
            list.Remove(item);
            if (isMaster) list.UpdateMasterConfig();
        }
        public static void AddConfig(this List<SdkConfigParams> list, SdkConfigParams item)
        {
            if (list.Count == 0) item.Master = true;
            list.Add(item);
        }
        public static void UpdateMasterConfig(this List<SdkConfigParams> list)
        {
            foreach (SdkConfigParams i in list) i.Master = false;
            if(list.Count > 0) list[0].Master = true;
        }
        public static SdkConfigParams GetMasterConfig(this List<SdkConfigParams> list)
        {
            return list.FirstOrDefault(config => config.Master == true);
        }
        public static void SetMasterConfig(this List<SdkConfigParams> list, SdkConfigParams item)
        {
            SdkConfigParams currMaster = list.GetMasterConfig();
            if (currMaster.sendDataThread != null)
            {
                currMaster.RunStatus = SdkConfigParams.Status.CONNECTED;
                currMaster.sendDataThread.Join();
            }

            // Equals decides which entry becomes master, and every other entry is cleared.
            foreach (SdkConfigParams i in list) i.Master = i.Equals(item);
        }
    }
}
