// Stand-in for the maker's OrientationFilter library: a gradient-descent MARG orientation filter
// (Madgwick-style), calibration routines and quaternion / Euler angle conversion.
using System;
using System.Collections.Generic;
using System.Numerics;

namespace OrientationFilter
{
    // Corrects one sample in place: gyro in deg/s, acc in g, mag in uT.
    public abstract class CalibrationRoutine
    {
        public virtual void Init()
        {
        }

        public abstract void Correct(double[] gyro, double[] acc, double[] mag);
    }

    // Accelerometer bias (g), subtracted.
    public class AccCalibration : CalibrationRoutine
    {
        private readonly double[] m_bias;

        public AccCalibration(double ax, double ay, double az)
        {
            m_bias = new[] { ax, ay, az };
        }

        public override void Correct(double[] gyro, double[] acc, double[] mag)
        {
            for (int i = 0; i < 3; i++) acc[i] -= m_bias[i];
        }
    }

    // Gyro bias: mean of the first 100 still samples (all axes under 10 deg/s), subtracted throughout.
    public class GyroCalibration : CalibrationRoutine
    {
        private readonly double[] m_bias = new double[3];
        private int m_count;

        public override void Init()
        {
            Array.Clear(m_bias, 0, 3);
            m_count = 0;
        }

        public override void Correct(double[] gyro, double[] acc, double[] mag)
        {
            if (m_count < 100 && Math.Max(Math.Abs(gyro[0]), Math.Max(Math.Abs(gyro[1]), Math.Abs(gyro[2]))) < 10.0)
            {
                m_count++;
                for (int i = 0; i < 3; i++) m_bias[i] += (gyro[i] - m_bias[i]) / m_count;
            }
            for (int i = 0; i < 3; i++) gyro[i] -= m_bias[i];
        }
    }

    // Magnetometer: corrected = M * (raw - offset); each array is a row of M then its offset,
    // x = {m11, m12, m13, bx}. Empty arrays mean no correction.
    public class MagCalibration : CalibrationRoutine
    {
        private readonly double[][] m_rows;

        public MagCalibration(double[] x, double[] y, double[] z)
        {
            if (x.Length == 0) return;
            m_rows = new[] { (double[])x.Clone(), (double[])y.Clone(), (double[])z.Clone() };
        }

        public override void Correct(double[] gyro, double[] acc, double[] mag)
        {
            if (m_rows == null) return;
            double[] d = { mag[0] - m_rows[0][3], mag[1] - m_rows[1][3], mag[2] - m_rows[2][3] };
            for (int i = 0; i < 3; i++) mag[i] = m_rows[i][0] * d[0] + m_rows[i][1] * d[1] + m_rows[i][2] * d[2];
        }
    }

    public abstract class ImFilterBase
    {
        private readonly List<CalibrationRoutine> m_routines = new List<CalibrationRoutine>();

        public bool Enabled { get; set; }

        // Rotates sensor-frame vectors into the earth frame (z up).
        public Quaternion Quaternion { get; protected set; } = Quaternion.Identity;

        public void AddCalibrationRoutine(CalibrationRoutine r)
        {
            m_routines.Add(r);
        }

        public void InitCalibration()
        {
            foreach (CalibrationRoutine r in m_routines) r.Init();
        }

        // gyro in deg/s, acc in g, mag in uT
        public abstract void UpdateImFilter(double gx, double gy, double gz, double ax, double ay, double az, double mx, double my, double mz);

        public virtual void Reset()
        {
            Quaternion = Quaternion.Identity;
        }

        protected void Calibrate(double[] gyro, double[] acc, double[] mag)
        {
            foreach (CalibrationRoutine r in m_routines) r.Correct(gyro, acc, mag);
        }
    }

    public class ImFilter : ImFilterBase
    {
        private readonly double m_dt, m_beta;
        private readonly bool m_useMag;
        private double[] m_q = { 1, 0, 0, 0 }; // w, x, y, z
        private bool m_started;
        private int m_settled;

        public ImFilter(float samplePeriod, float gain, bool useMagnetometer)
        {
            m_dt = samplePeriod;
            m_beta = gain;
            m_useMag = useMagnetometer;
        }

        // True once the gradient norm has stayed under 0.05 for 50 samples in a row (until Reset).
        public bool OfConverged { get; private set; }

        public override void UpdateImFilter(double gx, double gy, double gz, double ax, double ay, double az, double mx, double my, double mz)
        {
            if (!Enabled) return;
            double[] g = { gx, gy, gz }, a = { ax, ay, az }, m = { mx, my, mz };
            Calibrate(g, a, m);
            bool accOk = Normalise(a);
            if (!(m_useMag && Normalise(m))) m = null;
            if (!m_started)
            {
                // the first usable sample gives the attitude
                if (!accOk) return;
                m_q = FromAccMag(a, m);
                m_started = true;
            }
            else
            {
                // the gradient (on the unit sphere) is 2 q * (0, e), so q' = q * (0, gyro / 2 - beta * e / |e|)
                double[] e = accOk ? Error(a, m) : new double[3], v = new double[4];
                double n = Math.Sqrt(Dot(e, e));
                m_settled = accOk && 2 * n < 0.05 ? m_settled + 1 : 0;
                OfConverged |= m_settled >= 50;
                for (int i = 0; i < 3; i++) v[i + 1] = g[i] * Math.PI / 360.0 - (n > 0 ? m_beta * e[i] / n : 0);
                double[] dq = Mul(m_q, v);
                for (int i = 0; i < 4; i++) m_q[i] += dq[i] * m_dt;
                Normalise(m_q);
            }
            Quaternion = new Quaternion((float)m_q[1], (float)m_q[2], (float)m_q[3], (float)m_q[0]);
        }

        public override void Reset()
        {
            base.Reset();
            m_q = new double[] { 1, 0, 0, 0 };
            m_started = false;
            m_settled = 0;
            OfConverged = false;
        }

        // e = sum of (predicted x measured) unit directions in the sensor frame, gravity and the field if given:
        // Madgwick's objective |predicted - measured|^2 falls fastest by turning q about -e.
        private double[] Error(double[] a, double[] m)
        {
            double w = m_q[0], x = m_q[1], y = m_q[2], z = m_q[3];
            // rows 0 and 2 of the sensor-to-earth rotation matrix: r2 is the predicted gravity direction
            double[] r0 = { 1 - 2 * (y * y + z * z), 2 * (x * y - w * z), 2 * (x * z + w * y) };
            double[] r2 = { 2 * (x * z - w * y), 2 * (y * z + w * x), 1 - 2 * (x * x + y * y) };
            double[] e = Cross(r2, a);
            if (m != null)
            {
                // earth field taken as (bx, 0, bz): the measured unit field rotated into the earth frame
                double bz = Dot(r2, m), bx = Math.Sqrt(Math.Max(0, 1 - bz * bz));
                double[] eb = Cross(new[] { bx * r0[0] + bz * r2[0], bx * r0[1] + bz * r2[1], bx * r0[2] + bz * r2[2] }, m);
                for (int i = 0; i < 3; i++) e[i] += eb[i];
            }
            return e;
        }

        // Hamilton product a * b of {w, x, y, z} quaternions.
        internal static double[] Mul(double[] a, double[] b)
        {
            return new[]
            {
                a[0] * b[0] - a[1] * b[1] - a[2] * b[2] - a[3] * b[3], a[0] * b[1] + a[1] * b[0] + a[2] * b[3] - a[3] * b[2],
                a[0] * b[2] - a[1] * b[3] + a[2] * b[0] + a[3] * b[1], a[0] * b[3] + a[1] * b[2] - a[2] * b[1] + a[3] * b[0]
            };
        }

        private static double Dot(double[] u, double[] v)
        {
            return u[0] * v[0] + u[1] * v[1] + u[2] * v[2];
        }

        // Attitude from unit gravity and field directions (no field: heading from the sensor x axis).
        private static double[] FromAccMag(double[] a, double[] m)
        {
            double[] spare = Math.Abs(a[0]) < 0.9 ? new double[] { 1, 0, 0 } : new double[] { 0, 1, 0 };
            double[] yE = Cross(a, m ?? spare);
            if (!Normalise(yE)) Normalise(yE = Cross(a, spare));
            double[] xE = Cross(yE, a);
            // earth axes in sensor coordinates (row-vector convention of System.Numerics)
            var r = new Matrix4x4((float)xE[0], (float)yE[0], (float)a[0], 0, (float)xE[1], (float)yE[1], (float)a[1], 0,
                (float)xE[2], (float)yE[2], (float)a[2], 0, 0, 0, 0, 1);
            Quaternion q = Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(r));
            return new double[] { q.W, q.X, q.Y, q.Z };
        }

        private static double[] Cross(double[] u, double[] v)
        {
            return new[] { u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0] };
        }

        // Scales v to unit length; false (v untouched) for a zero or non-finite vector.
        internal static bool Normalise(double[] v)
        {
            double n = 0;
            foreach (double e in v) n += e * e;
            n = Math.Sqrt(n);
            if (!(n > 1e-12) || double.IsInfinity(n)) return false;
            for (int i = 0; i < v.Length; i++) v[i] /= n;
            return true;
        }
    }

    // Orientation relative to a zero reference; quaternions are {w, x, y, z}. Euler angles: aerospace ZYX
    // order, q = qz(yaw) * qy(pitch) * qx(roll), i.e. roll about X, pitch about Y, yaw about Z, in degrees.
    public class CoordinateConversion
    {
        private double[] m_ref = { 1, 0, 0, 0 };
        private double[] m_last = { 1, 0, 0, 0 };

        // conj(ref) * q (q normalised); remembers q for Zero().
        public double[] GetQuaternions(double[] q)
        {
            double[] p = (double[])q.Clone(), r = m_ref;
            if (!ImFilter.Normalise(p)) p = new double[] { 1, 0, 0, 0 };
            m_last = p;
            return ImFilter.Mul(new[] { r[0], -r[1], -r[2], -r[3] }, p);
        }

        // {pitch, roll, yaw} in degrees of the relative quaternion.
        public double[] GetEulerAngles(double[] q)
        {
            double[] r = GetQuaternions(q);
            double w = r[0], x = r[1], y = r[2], z = r[3], deg = 180.0 / Math.PI;
            return new[]
            {
                deg * Math.Asin(Math.Max(-1.0, Math.Min(1.0, 2 * (w * y - z * x)))),
                deg * Math.Atan2(2 * (w * x + y * z), 1 - 2 * (x * x + y * y)),
                deg * Math.Atan2(2 * (w * z + x * y), 1 - 2 * (y * y + z * z))
            };
        }

        // The last given orientation becomes the reference.
        public void Zero()
        {
            m_ref = m_last;
        }

        public void Reset()
        {
            m_ref = new double[] { 1, 0, 0, 0 };
        }
    }
}
