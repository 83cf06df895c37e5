/*
 * Finds generation stages and forking dimensions by reflection over registered assemblies, and
 * keeps a global, lock-guarded map from each resource name to the ResourceRef that produces it.
 * RegisterAssembly scans every type once per assembly. Types implementing IGeneratorStage<T>
 * become StageRef descriptors whose outputs enter the map, and ForkingDimension attributes add
 * lane counts. Lookups then resolve a requested resource, and GetAllResourcesFor walks consumer
 * fields backwards to collect every stage a request needs. Malformed stages throw PipelineError
 * during registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Riverheim.Pipeline.Extensions;

namespace Riverheim.Pipeline
{
    internal static class Registry
    {
        private static readonly HashSet<Assembly> RegisteredAssemblies = new HashSet<Assembly>();

        /// <summary>
        /// Each resource name has exactly one producer, which registration enforces.
        /// </summary>
        private static readonly Dictionary<string, ResourceRef> Resources = new Dictionary<string, ResourceRef>();
        /// <summary>
        /// Lane count for each fork dimension name.
        /// </summary>
        private static readonly Dictionary<string, int> ForkingRules = new Dictionary<string, int>();

        private static readonly object RegistryLock = new object();


        public static void RegisterAssembly(Assembly assembly)
        {
            lock (RegistryLock)
            {
                // HashSet.Add returns false for an assembly that was already scanned, so
                // registering it again does nothing.
                if (!RegisteredAssemblies.Add(assembly))
                    return;
                
                RegisterAssemblyImpl(assembly);
            }
        }


        public static ResourceRef GetResource(string resourceName)
        {
            lock (RegistryLock)
            {
                if (!Resources.TryGetValue(resourceName, out var resource))
                    throw new PipelineError($"No known producer for '{resourceName}'");

                return resource;
            }
        }

        /// <summary>
        /// Walks breadth-first from the requested names back through each producing stage's
        /// consumed resources. Every output of a needed stage goes into the result, and an input is
        /// queued only when it isn't there yet, so cycles and shared inputs end the walk. Example:
        /// requesting "A" from stage S1, which consumes "B", where S2 produces "B" and "C" and
        /// consumes nothing, yields keys A, B and C, with B and C both carried by S2's entry.
        /// </summary>
        public static Dictionary<string, ResourceRef> GetAllResourcesFor(params string[] resourceNames)
        {
            lock (RegistryLock)
            {
                var result = new Dictionary<string, ResourceRef>();

                var toProcess = new Queue<(string, string)>();

                foreach (var resourceName in resourceNames)
                    toProcess.Enqueue((resourceName, "ROOT"));

                while (toProcess.Count > 0)
                {
                    var (resourceName, consumerName) = toProcess.Dequeue();
                    if (!Resources.TryGetValue(resourceName, out var resource))
                        throw new PipelineError($"No known producer for '{resourceName}', requested by '{consumerName}'");

                    foreach (var producedResource in resource.producer.producerOf)
                        result[producedResource] = resource;

                    foreach (var consumedResource in resource.producer.ConsumerOf)
                    {
                        if (!result.ContainsKey(consumedResource))
                            toProcess.Enqueue((consumedResource, resource.producer.type.Name));
                    }
                }

                return result;
            }
        }

        public static Dictionary<string, int> GetForkingRules()
        {
            // Returns a copy, so callers can't change the registered rules.
            lock (RegistryLock)
            {
                return ForkingRules.ToDictionary(kv => kv.Key, kv => kv.Value);
            }
        }


        private static void RegisterAssemblyImpl(Assembly assembly)
        {
            // Every type is checked for both roles, so one stage type may also carry a forking
            // dimension.
            foreach (var type in assembly.GetTypes())
            {
                if (type.TryGetGeneratorStageInterface(out var generatorStageInterface))
                    RegisterGeneratorStage(type, generatorStageInterface.GetGenericArguments());

                var forkingDimension = type.GetCustomAttribute<ForkingDimensionAttribute>();
                if (forkingDimension != null)
                    RegisterForkingRule(forkingDimension);
            }
        }


        /// <summary>
        /// args are the generic arguments of the stage's IGeneratorStage&lt;T&gt;, so args[0] is
        /// its output type.
        /// </summary>
        private static void RegisterGeneratorStage(Type type, Type[] args)
        {
            var producerAttribute = type.GetCustomAttribute<ProducerAttribute>();
            if (producerAttribute == null)
                throw new PipelineError($"Stage '{type.Name}' is missing 'Producer' attribute");

            var produced = new List<Type>();

            // A single resource id takes the whole output type. Several ids need a tuple output
            // whose element types match the ids by position. For example, Producer("a","b") on
            // IGeneratorStage<(int, float)> gives a as int and b as float.
            if (producerAttribute.resourceIds.Length == 1)
            {
                produced.Add(args[0]);
            }
            else
            {
                var producedTuple = args[0];
                if (!producedTuple.IsTuple())
                {
                    throw new PipelineError($"Stage '{type.Name}' declares two or more outputs, but it's output type {producedTuple} is not a tuple");
                }

                produced.AddRange(producedTuple.GetGenericArguments());
            }

            // isForked depends only on whether ForkAttribute is present, and it decides whether
            // Lane and LaneConfig fields are allowed below.
            bool isForked = false;
            var forkAttribute = type.GetCustomAttribute<ForkAttribute>();
            if (forkAttribute != null)
                isForked = true;
            var forkDimension = forkAttribute?.forkDimension;

            // The field lists are built eagerly with ToList, so attribute errors throw here.
            // constructor and computeMethod are null when the type has no public parameterless
            // constructor or no public parameterless Compute method.
            var stageRef = new StageRef
            {
                type = type,
                producedType = args[0],
                producerOf = producerAttribute.resourceIds.ToList(),
                forkDimension = forkDimension,
                laneFields = GetLaneFields(type, isForked).ToList(),
                randomizedFields = GetRandomizedFields(type).ToList(),
                resourceFields = GetResourceFields(type).ToList(),
                configFields = GetConfigFields(type, isForked).ToList(),
                constructor = type.GetConstructor(Type.EmptyTypes),
                computeMethod = type.GetMethod("Compute", Type.EmptyTypes),
            };

            for (var i = 0; i < stageRef.producerOf.Count; ++i)
            {
                var resource = new ResourceRef
                {
                    type = produced[i],
                    name = stageRef.producerOf[i],
                    producer = stageRef
                };
                // A resource name may be produced by only one stage across all registered
                // assemblies.
                if (Resources.TryGetValue(resource.name, out var existingResource))
                    throw new PipelineError($"Multiple producers for '{resource.name}': '{resource.producer.type}' and '{existingResource.producer.type}'");

                Resources[resource.name] = resource;
            }
        }

        private static void RegisterForkingRule(ForkingDimensionAttribute attr)
        {
            // Dimension names must be unique across assemblies, and the attribute's lane count is
            // stored as given.
            if (ForkingRules.ContainsKey(attr.dimension))
                throw new PipelineError($"Ambiguous forking rule for dimension '{attr.dimension}'");

            ForkingRules[attr.dimension] = attr.laneCount;
        }

        /// <summary>
        /// Lane fields must be of an integral type, enums included, and are allowed only on forked
        /// stages.
        /// </summary>
        private static IEnumerable<StageRef.LaneFieldRef> GetLaneFields(Type type, bool forkedCompute)
        {
            var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var field in fields)
            {
                if (field.GetCustomAttribute<LaneAttribute>() == null)
                    continue;

                if (!forkedCompute)
                    throw new PipelineError($"Field '{field.Name}' of type '{type}' is marked with 'Lane' attribute, but it's not a forked stage");
                if (!field.FieldType.IsIntegral())
                    throw new PipelineError($"Field '{field.Name}' of type '{type}' is marked with 'Lane' attribute, but it's not an integral type");

                yield return new StageRef.LaneFieldRef { field = field };
            }
        }

        /// <summary>
        /// Random fields must be exactly RandomDirectory, and the attribute key is kept with the
        /// field.
        /// </summary>
        private static IEnumerable<StageRef.RandomFieldRef> GetRandomizedFields(Type type)
        {
            var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var field in fields)
            {
                var attr = field.GetCustomAttribute<RandomAttribute>();
                if (attr == null)
                    continue;


                if (field.FieldType != typeof(Util.Random.RandomDirectory))
                    throw new PipelineError($"Field '{field.Name}' of type '{type}' is marked with 'Random' attribute, but it's type is not 'RandomDirectory'");

                yield return new StageRef.RandomFieldRef { field = field, key = attr.key };
            }
        }

        /// <summary>
        /// Config and LaneConfig exclude each other on one field. A plain config is keyed by the
        /// field type. A lane config is keyed by ILaneConfig of the field type, so a LaneConfig
        /// field of type T is served by the ILaneConfig&lt;T&gt; config and flagged with
        /// isLaneConfig.
        /// </summary>
        private static IEnumerable<StageRef.ConfigFieldRef> GetConfigFields(Type type, bool forkedCompute)
        {
            var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var field in fields)
            {
                var isConfig = field.GetCustomAttribute<ConfigAttribute>() != null;
                var isLaneConfig = field.GetCustomAttribute<LaneConfigAttribute>() != null;
                if (isConfig && isLaneConfig)
                    throw new PipelineError($"Field '{field.Name}' of type '{type}' is marked with both 'Config' and 'LaneConfig' attributes");
                if (isConfig)
                {
                    yield return new StageRef.ConfigFieldRef
                    {
                        field = field,
                        config = new ConfigRef { type = field.FieldType }
                    };
                }

                if (isLaneConfig)
                {
                    if (!forkedCompute)
                        throw new PipelineError($"Field '{field.Name}' of type '{type}': can't have 'LaneConfig' attribute unless it's a forked stage");

                    yield return new StageRef.ConfigFieldRef
                    {
                        field = field,
                        config = new ConfigRef { type = typeof(ILaneConfig<>).MakeGenericType(field.FieldType) },
                        isLaneConfig = true,
                    };
                }
            }
        }

        /// <summary>
        /// Resource fields are collected by id only, and the field type is not checked here.
        /// </summary>
        private static IEnumerable<StageRef.ResourceFieldRef> GetResourceFields(Type type)
        {
            var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var field in fields)
            {
                var attr = field.GetCustomAttribute<ResourceAttribute>();
                if (attr == null)
                    continue;

                yield return new StageRef.ResourceFieldRef { field = field, resourceId = attr.resourceId };
            }
        }
    }
}
