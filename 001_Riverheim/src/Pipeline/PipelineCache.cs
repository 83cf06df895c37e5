/*
 * Caches computed stage resources by resource id, next to deep copies of the stage config objects,
 * for one ComputationGraph. A new seed empties the whole resource cache. A changed config drops
 * only the resources the graph reports as blocked by that config, so unaffected results survive.
 * Callers set the seed and configs before reading, then fill and query resources through Put,
 * TryGet and Drop.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Riverheim.Pipeline
{
    internal class PipelineCache
    {
        /// <summary>
        /// Nullable so that the first UpdateSeed call always differs from it and clears the cache,
        /// whatever seed it gets.
        /// </summary>
        private int? seed;

        private readonly ComputationGraph graph;
        private readonly Dictionary<ConfigRef, object> configs = new Dictionary<ConfigRef, object>();
        private readonly Dictionary<string, object> resources = new Dictionary<string, object>();

        public PipelineCache(ComputationGraph graph)
        {
            this.graph = graph;
        }

        public void UpdateSeed(int newSeed)
        {
            if (newSeed == seed)
                return;

            seed = newSeed;
            resources.Clear();
        }

        public void UpdateConfigs(Dictionary<ConfigRef, object> newConfigs)
        {
            foreach (var configRef in newConfigs.Keys)
            {
                // A config equal to the stored copy is skipped. A new or changed one is stored as
                // a deep copy, so later edits to the caller's object can't reach the cache, and
                // every resource id from graph.GetBlockedResourcesRecursive is then evicted. Keys
                // missing from newConfigs are left as they are.
                if (configs.TryGetValue(configRef, out var existingConfig) && existingConfig.Equals(newConfigs[configRef]))
                    continue;

                configs[configRef] = CopyConfig(newConfigs[configRef]);
                foreach (var resourceId in graph.GetBlockedResourcesRecursive(configRef))
                    resources.Remove(resourceId);
            }
        }


        /// <summary>
        /// Throws KeyNotFoundException for a config that was never passed to UpdateConfigs.
        /// </summary>
        public object GetConfig(ConfigRef configRef)
        {
            return configs[configRef];
        }


        public void Put(string resourceId, object resource)
        {
            resources[resourceId] = resource;
        }

        public bool TryGet(string resourceId, out object resource)
        {
            return resources.TryGetValue(resourceId, out resource);
        }

        public void Drop(string resourceId)
        {
            resources.Remove(resourceId);
        }


        /// <summary>
        /// Copies recursively. Primitives and strings are returned as they are. Other types must
        /// carry [Serializable] and have a parameterless constructor, and each non-null field
        /// declared on the runtime type is copied into the new instance. Null fields are skipped,
        /// so the copy keeps whatever the constructor gave them. Arrays are copied item by item.
        /// </summary>
        private static object CopyConfig(object config)
        {
            if (config == null)
                return null;

            var configType = config.GetType();
            if (configType.IsPrimitive || configType == typeof(string))
                return config;

            if (config is Array array)
            {
                var newArray = (Array)array.Clone();
                for (var i = 0; i < newArray.Length; i++)
                    newArray.SetValue(CopyConfig(array.GetValue(i)), i);
                return newArray;
            }

            if (!configType.IsPrimitive && !configType.IsEnum &&
                configType.GetCustomAttribute<SerializableAttribute>() == null)
                throw new PipelineError($"Config {configType.FullName} is not serializable");

            var newConfig = Activator.CreateInstance(configType);

            foreach (var field in configType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.NonPublic))
            {
                var value = field.GetValue(config);
                if (value != null)
                    field.SetValue(newConfig, CopyConfig(value));
            }

            return newConfig;
        }
    }
}
