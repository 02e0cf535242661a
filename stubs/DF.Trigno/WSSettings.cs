// Stand-in for the settings part of the Trigno driver library (DF.Trigno): the per-base settings that
// SensorBaseControl reads and writes, kept as WSSettings{n}.xml in the Trigno home folder (see WS.Home).
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace DF.Trigno
{
    public class WSSettings
    {
        // Trigno SDK ports
        public int CommandPort { get; set; } = 50040;
        public int HFDataPort { get; set; } = 50041;
        public int LFDataPort { get; set; } = 50042;
        public int ImuEmgDataPort { get; set; } = 50043;
        public int ImuAuxDataPort { get; set; } = 50044;

        // serve the SDK protocol (control server)
        public bool EnableDigitalOutput { get; set; } = true;
        public bool DecreaseCpuLoad { get; set; }

        // sensor modes: bit i of pin 1 enables slot i's gyro (mode bit 0), of pin 2 its acc (mode bit 1)
        public ushort DGMDigPin1 { get; set; }
        public ushort DGMDigPin2 { get; set; }

        // read off the base when it connects
        public byte[] SerialAddress { get; set; } = new byte[3];
        public byte[] FirmwareVersion { get; set; } = new byte[10];

        public bool OrientationEnabled { get; set; }
        public int OrientationOutputType { get; set; }
        public string CalibrationFileName { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Calibration.csv");

        // per slot gains and offsets of each channel
        public float[] HFChannelGain { get; set; } = Ones();
        public float[] LFChannel1Gain { get; set; } = Ones();
        public float[] LFChannel2Gain { get; set; } = Ones();
        public float[] LFChannel3Gain { get; set; } = Ones();
        public float[] HFChannelOffsets { get; set; } = new float[16];
        public float[] LFChannel1Offsets { get; set; } = new float[16];
        public float[] LFChannel2Offsets { get; set; } = new float[16];
        public float[] LFChannel3Offsets { get; set; } = new float[16];
        public float[] ImuEmgGain { get; set; } = Ones();
        public float[] ImChannel1Gain { get; set; } = Ones();
        public float[] ImChannel2Gain { get; set; } = Ones();
        public float[] ImChannel3Gain { get; set; } = Ones();
        public float[] ImChannel4Gain { get; set; } = Ones();
        public float[] ImChannel5Gain { get; set; } = Ones();
        public float[] ImChannel6Gain { get; set; } = Ones();
        public float[] ImChannel7Gain { get; set; } = Ones();
        public float[] ImChannel8Gain { get; set; } = Ones();
        public float[] ImChannel9Gain { get; set; } = Ones();

        private static float[] Ones()
        {
            return Enumerable.Repeat(1f, 16).ToArray();
        }

        // Gain of a sensor type's channel: EMG in V/V, Trigno acc in V/g; IMU (type 11) acc in counts/g,
        // gyro in counts/(degree/s), mag in counts/uTesla.
        public static float GetSensorGain(int slot, int type, int channel, int baseId)
        {
            if (channel == 0) return 909f;
            if (channel <= 3) return (type == 11) ? 2048f : 0.8f;
            if (channel <= 6) return 16.4f;
            return 6f;
        }

        // The simulated sensors report zero-centred counts.
        public static float GetSensorOffset(int slot, int type, int channel, int baseId)
        {
            return 0f;
        }
    }

    public class WSSettingsManager
    {
        private static WSSettingsManager m_instance;
        private readonly string m_home;

        // one per base
        public WSSettings[] Settings = new WSSettings[2];

        private WSSettingsManager()
        {
            m_home = WS.Home;
            for (int i = 0; i < Settings.Length; i++)
            {
                string path = FileName(i);
                if (!File.Exists(path))
                {
                    Settings[i] = new WSSettings();
                    continue;
                }
                using (FileStream file = File.OpenRead(path))
                {
                    Settings[i] = (WSSettings)new XmlSerializer(typeof(WSSettings)).Deserialize(file);
                }
            }
        }

        // the settings of the current Trigno home folder
        public static WSSettingsManager Get()
        {
            if (m_instance == null || m_instance.m_home != WS.Home) m_instance = new WSSettingsManager();
            return m_instance;
        }

        // force: the real manager skips unchanged settings; these are always written
        public void SaveSettings(bool force, int baseId)
        {
            using (FileStream file = File.Create(FileName(baseId)))
            {
                new XmlSerializer(typeof(WSSettings)).Serialize(file, Settings[baseId]);
            }
        }

        private string FileName(int baseId)
        {
            return Path.Combine(m_home, "WSSettings" + baseId + ".xml");
        }
    }
}
