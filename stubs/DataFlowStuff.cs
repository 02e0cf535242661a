// Stand-in for the maker's DataFlowStuff library: an approximate rolling average.
namespace DataFlowStuff
{
    public class RollingAverage
    {
        private readonly int m_n;
        private int m_count;

        public RollingAverage(int n)
        {
            m_n = n;
        }

        public double Average { get; private set; }

        // Exact mean of the first n samples, then avg += (x - avg) / n.
        // Returns true once n samples are in.
        public bool ApproxRollingAverage(double x)
        {
            if (m_count < m_n)
            {
                m_count++;
            }
            Average += (x - Average) / m_count;
            return m_count >= m_n;
        }
    }
}
