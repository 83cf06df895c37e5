/*
 * Identifies a config by its type alone, so all stages that share a config type share one cached
 * config.
 */
using System;

namespace Riverheim.Pipeline
{
    internal struct ConfigRef : IEquatable<ConfigRef>
    {
        public Type type;

        public bool Equals(ConfigRef other) => type == other.type;
        public override bool Equals(object obj) => obj is ConfigRef configRef && Equals(configRef);
        public override int GetHashCode() => type.GetHashCode();
    }
}
