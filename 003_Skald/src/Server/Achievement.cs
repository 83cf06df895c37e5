using System;

namespace Skald.Server
{
    internal enum AchievementScope { Player, World }

    /// <summary>One catalogue entry as written in achievements.json, before it is checked and compiled.</summary>
    internal sealed class AchievementDef
    {
        public string Id, Title, Description, Type, Stat, Unit, Biome, Key;
        public double Target, Hours;
        public double Scale = 1;
        public bool Hidden;
    }

    /// <summary>A compiled achievement: its words and the test that earns it.</summary>
    internal sealed class Achievement
    {
        public string Id, Title, Description, BiomeName;
        public string Unit = "";
        public bool Hidden;
        public AchievementScope Scope;
        public Func<PlayerRecord, bool> PlayerTest;
        public Func<WorldRecord, bool> WorldTest;
        /// <summary>Progress towards Target, for the lists of what is next; null where there is no count.</summary>
        public Func<PlayerRecord, double> Current;
        public double Target;
        public double DisplayScale = 1;
        /// <summary>The biome a biome achievement is for; 0 for any other.</summary>
        public int BiomeId;
    }
}
