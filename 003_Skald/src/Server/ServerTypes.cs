namespace Skald.Server
{
    /// <summary>What SkaldStore.TryLoad made of the world's state file.</summary>
    internal enum LoadResult { NotReady, Loaded, Failed }

    /// <summary>How bad a Discord alert is; it sets the embed's colour.</summary>
    internal enum AlertLevel { Info, Warning, Critical, Recovery }

    /// <summary>A straight line fitted to readings (Forecast.Linear).</summary>
    internal sealed class ForecastResult
    {
        public double DaysUntil, Latest, SpanDays, SlopePerDay;
        /// <summary>True once there were enough readings over enough days for the slope to mean anything.</summary>
        public bool Enough;
    }
}
