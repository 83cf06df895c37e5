/*
 * Plain data holders with no behaviour: HealthSample and CensusLine are time-stamped readings, and
 * HealthSummary gathers peaks, Zdos counts now and at start, and a ForecastResult.
 */
namespace Skald.Server
{
    internal sealed class HealthSample
    {
        public long Time;
        public int Zdos;
        public long ProcessMb;
        public float FrameMs;
        public int Peers;
    }

    internal sealed class CensusLine
    {
        public long Time;
        public string Category;
        public int Count;
    }

    internal sealed class HealthSummary
    {
        public long PeakMb;
        public float WorstFrameMs;
        public double SlowestSaveSeconds;
        public int ZdosNow;
        public int ZdosAtStart;
        public bool HaveZdoHistory;
        public ForecastResult ZdoForecast;
    }
}
