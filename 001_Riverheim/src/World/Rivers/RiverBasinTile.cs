/*
 * Holds per-tile river basin metrics: basin, Strahler order, catchment, width and flow direction.
 * It converts a tile's accumulated catchment into a discharge value using one fixed factor.
 */
using Riverheim.Util;

namespace Riverheim.World.Rivers
{
    public class RiverBasinTile
    {
        public int       basinId;
        public int       strahlerNumber;
        public InertFloat catchment;
        public InertFloat width;
        public Direction flowDirection;
    }

    public static class RiverBasinTileUtility
    {
        public const int NO_BASIN_ID = -1;
        public const double AVG_ANNUAL_DISCHARGE_CM = 230.0;
        public const double SECONDS_IN_YEAR = 3.1536e7;
        /// <summary>
        /// This value equals AVG_ANNUAL_DISCHARGE_CM divided by 100 and then by SECONDS_IN_YEAR
        /// (2.3 / 3.1536e7). Discharge multiplies a tile's catchment by it.
        /// </summary>
        public const double AVG_DISCHARGE_FLOW = 7.293252156265855e-08;
        
        public static double Discharge(this RiverBasinTile basinTile) =>
            basinTile.catchment * AVG_DISCHARGE_FLOW;
    }
}
