// Stand-in for the Trigno driver's SmartCache (DF.Trigno): the table of sensors this computer has seen,
// kept as SmartCache.xml in the Trigno home folder.
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace DF.Trigno
{
    public class SmartCache
    {
        private readonly string m_path = Path.Combine(WS.Home, "SmartCache.xml");
        private readonly List<SensorInfo> m_table = new List<SensorInfo>();

        public SmartCache()
        {
            if (!File.Exists(m_path)) return;
            using (FileStream file = File.OpenRead(m_path))
            {
                m_table = (List<SensorInfo>)new XmlSerializer(typeof(List<SensorInfo>)).Deserialize(file);
            }
        }

        // the sensor last recorded with this serial, or null
        public SensorInfo Find(uint serial)
        {
            return m_table.Find(si => si.Serial == serial);
        }

        public void Add(SensorInfo si, bool replace)
        {
            SensorInfo known = Find(si.Serial);
            if (known != null)
            {
                if (!replace) return;
                m_table.Remove(known);
            }
            m_table.Add(new SensorInfo { Type = si.Type, Serial = si.Serial, Firmware = si.Firmware });
        }

        public void SaveTable()
        {
            using (FileStream file = File.Create(m_path))
            {
                new XmlSerializer(typeof(List<SensorInfo>)).Serialize(file, m_table);
            }
        }
    }
}
