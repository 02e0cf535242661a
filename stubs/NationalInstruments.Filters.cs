// Stand-in for the maker's NationalInstruments.Analysis.Dsp.Filters library: the Butterworth
// lowpass used before upsampling, handed on to NWaves.
using NWaves.Filters.Base;

namespace NationalInstruments.Analysis.Dsp.Filters
{
    public abstract class IirFilterBase
    {
        protected IOnlineFilter m_filter;

        // Clears the filter state (delay line).
        public void Reset()
        {
            m_filter.Reset();
        }

        // Filters one sample, keeping state between calls.
        public float FilterSample(float x)
        {
            return m_filter.Process(x);
        }
    }

    public class ButterworthLowpassFilter : IirFilterBase
    {
        public ButterworthLowpassFilter(int order, double samplingRate, double cutoff)
        {
            // NWaves takes the cutoff as a fraction of the sampling rate
            m_filter = new NWaves.Filters.Butterworth.LowPassFilter(cutoff / samplingRate, order);
        }
    }
}
