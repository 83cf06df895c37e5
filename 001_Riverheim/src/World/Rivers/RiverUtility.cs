/*
 * Classifies tiles for river placement: land tiles that are neither center tiles nor on a landmass
 * fault are split into inland candidates and coast candidates.
 */
using Riverheim.World.Landmass;

namespace Riverheim.World.Rivers
{
    public static class RiverUtility
    {
        private static bool IsSuitableForRiver(TileFlags flags, LandmassArtifacts artifacts)
        {
            return !flags.IsCenter && !artifacts.isFault;
        }

        public static bool IsSuitableLand(TileFlags flags, LandmassArtifacts artifacts)
        {
            return IsSuitableForRiver(flags, artifacts) && flags.IsLand && !flags.IsCoast;
        }

        public static bool IsSuitableCoast(TileFlags flags, LandmassArtifacts artifacts)
        {
            return IsSuitableForRiver(flags, artifacts) && flags.IsLand && flags.IsCoast;
        }
    }
}
