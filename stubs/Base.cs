// Stand-in for the maker's Base library: user messages and the calibration CSV loader.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Base
{
    public enum EMessageSeverity
    {
        Information
    }

    public class Sysout
    {
        private static readonly Sysout mInstance = new Sysout();

        private Sysout()
        {
        }

        public static Sysout Get()
        {
            return mInstance;
        }

        public void DisplayUserMessage(EMessageSeverity severity, string message)
        {
            Trace.WriteLine("[" + severity + "] " + message);
        }
    }

    public static class CsvLoaders
    {
        // One header line, then rows "sensor,ax,ay,az,m11,m12,m13,bx,m21,m22,m23,by,m31,m32,m33,bz": sensor 1..16,
        // acc bias (g), then each magnetometer soft-iron row with its hard-iron offset (uT). A row of only
        // "sensor,ax,ay,az" means no mag correction; unlisted sensors get none at all.
        // A missing or malformed file returns false.
        public static bool LoadCalCsv(string path, ref List<double>[] Mx, ref List<double>[] My, ref List<double>[] Mz,
            ref double[] Ax, ref double[] Ay, ref double[] Az)
        {
            if (!File.Exists(path)) return false;
            try
            {
                foreach (string line in File.ReadAllLines(path).Skip(1).Where(l => l.Trim().Length > 0))
                {
                    double[] v = line.Split(',').Select(f => double.Parse(f, CultureInfo.InvariantCulture)).ToArray();
                    int s = (int)v[0] - 1;
                    Ax[s] = v[1];
                    Ay[s] = v[2];
                    Az[s] = v[3];
                    if (v.Length == 4) continue;
                    Mx[s] = new List<double>(v.Skip(4).Take(4));
                    My[s] = new List<double>(v.Skip(8).Take(4));
                    Mz[s] = new List<double>(v.Skip(12).Take(4));
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
            {
                return false;
            }
            return true;
        }
    }
}
