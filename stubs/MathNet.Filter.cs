// Stand-in for the maker's MathNet.SignalProcessing.Filter library: online lowpass filters
// designed by NWaves.
using NWaves.Filters.Base;
using NWaves.Filters.Fda;

namespace MathNet.SignalProcessing.Filter
{
    public enum ImpulseResponse
    {
        Finite
    }

    public class OnlineFilter
    {
        private readonly IOnlineFilter m_filter;

        private OnlineFilter(IOnlineFilter filter)
        {
            m_filter = filter;
        }

        // windowed-sinc FIR (Blackman) of the given order, i.e. order + 1 taps
        public static OnlineFilter CreateLowpass(ImpulseResponse mode, double sampleRate, double cutoffRate, int order)
        {
            return new OnlineFilter(new FirFilter(DesignFilter.FirWinLp(order + 1, cutoffRate / sampleRate)));
        }
    }
}
