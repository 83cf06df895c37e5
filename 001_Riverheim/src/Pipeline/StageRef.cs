/*
 * Reflection descriptor of one generation stage class, built by Registry from its attributes. It
 * records what the stage produces, which fields take lanes, random directories, resources and
 * configs, and how to construct and run the stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Riverheim.Pipeline
{
    internal class StageRef
    {
        public struct LaneFieldRef
        {
            public FieldInfo field;
        }

        public struct RandomFieldRef
        {
            public FieldInfo field;
            public string key;
        }

        public struct ResourceFieldRef
        {
            public FieldInfo field;
            public string resourceId;
        }

        public struct ConfigFieldRef
        {
            public FieldInfo field;
            public ConfigRef config;
            public bool isLaneConfig;
        }

        public Type type;
        public Type producedType;

        public List<string> producerOf;
        public string forkDimension;

        public List<LaneFieldRef> laneFields;
        public List<RandomFieldRef> randomizedFields;
        public List<ResourceFieldRef> resourceFields;
        public List<ConfigFieldRef> configFields;

        public ConstructorInfo constructor;
        public MethodInfo computeMethod;

        /// <summary>
        /// A stage counts as forked only when a fork dimension name is set.
        /// </summary>
        public bool IsForked => forkDimension != null;
        /// <summary>
        /// Both lists are rebuilt from the field lists on every access, so each call returns a new
        /// list.
        /// </summary>
        public List<string> ConsumerOf => resourceFields.Select(fieldRef => fieldRef.resourceId).ToList();
        public List<ConfigRef> Configs => configFields.Select(fieldRef => fieldRef.config).ToList();
    }
}
