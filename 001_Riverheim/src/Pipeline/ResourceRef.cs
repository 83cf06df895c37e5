/*
 * Names one resource output together with its value type and the stage that produces it.
 */
using System;

namespace Riverheim.Pipeline
{
    internal struct ResourceRef : IEquatable<ResourceRef>
    {
        public Type type;
        public string name;
        public StageRef producer;

        public bool IsForked => producer.IsForked;
        public string ForkDimension => producer.forkDimension;

        /// <summary>
        /// Producer is compared by reference, since StageRef doesn't override Equals.
        /// </summary>
        public bool Equals(ResourceRef other) => type == other.type && name == other.name && producer.Equals(other.producer);
        public override bool Equals(object obj) => obj is ResourceRef resourceRef && Equals(resourceRef);
        public override int GetHashCode() => HashCode.Combine(name, type, producer);
    }
}
