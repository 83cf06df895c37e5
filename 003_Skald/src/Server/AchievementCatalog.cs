/*
 * Holds the process-wide list of achievements. The list is built lazily from the built-in
 * definitions through CatalogFile.Compile, unless Use installs another list first. Defaults
 * returns plain AchievementDef records made by four factory helpers, one for each entry type, and
 * Hidden marks any of them. CatalogFile uses those same records to write the default file and as
 * its fallback. PlayerCount and WorldCount both read All, so the first of them to run also
 * triggers the lazy build if nothing else has.
 */
using System;
using System.Collections.Generic;

namespace Skald.Server
{
    /// <summary>
    /// The catalogue Skald tracks. The record keeps every number, so "first 100 kills" and a new biome are predicates
    /// over what is already saved: a new one is an entry, not a migration.
    /// </summary>
    static class AchievementCatalog
    {
        /// <summary>
        /// Stays null until All is first read or Use is called. Because All rebuilds on null,
        /// Use(null) makes the next read compile the defaults again. Code still holding an earlier
        /// list keeps that reference after a replacement.
        /// </summary>
        static List<Achievement> _all;

        /// <summary>
        /// Everything Skald knows about. Built from the defaults on first use unless it has been replaced before then.
        /// </summary>
        public static List<Achievement> All => _all ?? (_all = CatalogFile.Compile(Defaults(), new List<string>()));

        /// <summary>Replaces the catalogue, for instance with what the file on disk holds.</summary>
        public static void Use(List<Achievement> achievements) => _all = achievements;

        /// <summary>
        /// Counts entries whose Scope is Player by walking the whole list on every read. Compile
        /// leaves Scope as Player for every type except "key". So if all 39 defaults compile, this
        /// gives 32, and the 7 boss-key entries are world entries.
        /// </summary>
        public static int PlayerCount { get { int n = 0; foreach (var a in All) if (a.Scope == AchievementScope.Player) n++; return n; } }
        /// <summary>
        /// Derived by subtraction, so any entry that is not Player scope is counted as world. A
        /// read walks the list once through PlayerCount and also reads Count.
        /// </summary>
        public static int WorldCount => All.Count - PlayerCount;

        /// <summary>
        /// What you get when there is no file. All of it configuration: rewrite these with biomes, mods or trophies
        /// Skald has never heard of.
        /// </summary>
        public static List<AchievementDef> Defaults() => new List<AchievementDef>
        {
            Key("boss_eikthyr", "Antler Broken", "Eikthyr has fallen.", "defeated_eikthyr"),
            Key("boss_elder", "Root and Branch", "The Elder has fallen.", "defeated_gdking"),
            Key("boss_bonemass", "Rot Cleared", "Bonemass has fallen.", "defeated_bonemass"),
            Key("boss_moder", "Sky Torn", "Moder has fallen.", "defeated_dragon"),
            Key("boss_yagluth", "Ash of Kings", "Yagluth has fallen.", "defeated_goblinking"),
            Key("boss_queen", "Hive Silenced", "The Queen has fallen.", "defeated_queen"),
            Key("boss_fader", "Cinders", "Fader has fallen.", "defeated_fader"),

            Stat("kills_100", "Blooded", "100 creatures slain.", "EnemyKills", 100, "kills"),
            Stat("kills_1000", "Scourge of the Tenth World", "1000 creatures slain.", "EnemyKills", 1000, "kills"),
            Stat("arrows_1000", "Fletcher", "1000 arrows loosed.", "ArrowsShot", 1000, "arrows"),
            Stat("deaths_10", "Familiar with the Ferryman", "Died 10 times.", "Deaths", 10, "deaths"),
            Stat("deaths_50", "Stubborn", "Died 50 times and kept going.", "Deaths", 50, "deaths"),
            Stat("fall_10", "Gravity Wins", "Fell to your death 10 times.", "DeathByFall", 10, "falls"),
            Stat("drown_5", "Not a Swimmer", "Drowned 5 times.", "DeathByDrowning", 5, "drownings"),
            Stat("trees_500", "Woodsman", "500 trees felled.", "TreeChops", 500, "trees"),
            Stat("trees_5000", "Deforestation Incident", "5000 trees felled.", "TreeChops", 5000, "trees"),
            Stat("mines_1000", "Delver", "1000 nodes mined.", "MineHits", 1000, "nodes"),
            Stat("builds_500", "Housebuilder", "500 pieces placed.", "Builds", 500, "pieces"),
            Stat("builds_5000", "Architect of the Realm", "5000 pieces placed.", "Builds", 5000, "pieces"),
            Stat("crafts_250", "Smith", "250 items crafted or upgraded.", "CraftsOrUpgrades", 250, "crafts"),
            Stat("walk_100k", "Long Road", "100 km travelled on foot.", "DistanceWalk", 100000, "km", 1000),
            Stat("sail_50k", "Seafarer", "50 km sailed.", "DistanceSail", 50000, "km", 1000),
            Stat("portals_100", "Frequent Flyer", "100 portal trips.", "PortalsUsed", 100, "trips"),
            Stat("tame_10", "Beastfriend", "10 creatures tamed.", "CreatureTamed", 10, "tamed"),
            Stat("food_500", "Well Fed", "500 meals eaten.", "FoodEaten", 500, "meals"),
            Stat("sleep_50", "Well Rested", "Slept through 50 nights.", "Sleep", 50, "nights"),

            Biome("biome_swamp", "Into the Mire", "Set foot in the Swamp.", "Swamp"),
            Biome("biome_mountain", "Above the Treeline", "Set foot on the Mountain.", "Mountain"),
            Biome("biome_plains", "Golden Fields", "Set foot in the Plains.", "Plains"),
            Biome("biome_mistlands", "Into the Mist", "Set foot in the Mistlands.", "Mistlands"),
            Biome("biome_ashlands", "Where It Burns", "Set foot in the Ashlands.", "AshLands"),
            Biome("biome_deepnorth", "Far North", "Set foot in the Deep North.", "DeepNorth"),

            Playtime("time_24h", "A Day in Valheim", "24 hours on this server.", 24),
            Playtime("time_100h", "Resident of the Tenth World", "100 hours on this server.", 100),

            Hidden(Stat("turret_death", "Friendly Fire", "Killed by your own turret.", "DeathByTurret", 1, "deaths")),
            Hidden(Stat("drawbridge_death", "Architecturally Unfortunate", "Crushed by a drawbridge.", "DeathByDrawBridge", 1, "deaths")),
            Hidden(Stat("edge_death", "Off the Map", "Sailed off the edge of the world.", "DeathByEdgeOfWorld", 1, "deaths")),
            Hidden(Stat("tree_death", "Timber", "Killed by a tree you were chopping.", "DeathByTree", 1, "deaths")),
            Hidden(Stat("petting", "Animal Person", "Petted a tamed animal 100 times.", "TamedPetting", 100, "pats")),
        };

        /// <summary>
        /// Target stays in the stat's raw units, and Scale only divides the numbers shown. For
        /// example, walk_100k has target 100000 and scale 1000, so progress is checked in metres
        /// and displayed as 100 km. Scale defaults to 1, which Serialize leaves out of the file.
        /// </summary>
        static AchievementDef Stat(string id, string title, string desc, string stat, double target, string unit, double scale = 1)
            => new AchievementDef { Id = id, Title = title, Description = desc, Type = "stat", Stat = stat, Target = target, Unit = unit, Scale = scale };
        /// <summary>
        /// Hours are kept as hours here, and Compile multiplies them by 3600. So 24 becomes a
        /// target of 86400 seconds of PlaytimeSeconds.
        /// </summary>
        static AchievementDef Playtime(string id, string title, string desc, double hours)
            => new AchievementDef { Id = id, Title = title, Description = desc, Type = "playtime", Hours = hours };
        /// <summary>
        /// The biome string must name a Heightmap.Biome member. Compile matches it
        /// case-insensitively and rejects None or an unknown name.
        /// </summary>
        static AchievementDef Biome(string id, string title, string desc, string biome)
            => new AchievementDef { Id = id, Title = title, Description = desc, Type = "biome", Biome = biome };
        /// <summary>
        /// The key is a world flag rather than a player stat. Compile turns these entries into
        /// World scope, tested against the world's GlobalKeys.
        /// </summary>
        static AchievementDef Key(string id, string title, string desc, string key)
            => new AchievementDef { Id = id, Title = title, Description = desc, Type = "key", Key = key };
        /// <summary>
        /// Sets the flag on the same object and returns it, so it can wrap a factory call inline
        /// inside the list initializer. Serialize writes "hidden": true only for defs marked this
        /// way.
        /// </summary>
        static AchievementDef Hidden(AchievementDef def) { def.Hidden = true; return def; }
    }
}
