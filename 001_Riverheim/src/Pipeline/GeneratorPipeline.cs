/*
 * Computes a set of requested resources by running generator stages in dependency order, seeded by
 * an integer and driven by config objects. Builder gathers the result ids, extra assemblies,
 * lane-count overrides and flags, registers the assemblies with Registry, and then constructs the
 * pipeline, which builds a ComputationGraph, a PipelineCache over it and a GeneratorStage for each
 * producing StageRef. Compute stores the seed and validated configs in the cache and then walks
 * the graph, either through a queue or with concurrent tasks. A stage starts only once the stages
 * producing all of its required resources have finished, and its outputs are put into the shared
 * cache that GetResult later reads. Progress events are raised along the way, and inputs can
 * optionally be dropped once every stage consuming them is done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Riverheim.Pipeline.Extensions;
using Riverheim.Util.Debug;
using Riverheim.Util.Random;

namespace Riverheim.Pipeline
{
    /// <summary>
    /// All events are raised on the thread that calls Compute, even in parallel mode, because only
    /// the stage work itself runs inside Task.Run.
    /// </summary>
    public class GeneratorPipeline
    {
        /// <summary>
        /// Raised at the start of Compute, before the seed and configs reach the cache, so it still
        /// fires when config validation later throws.
        /// </summary>
        public event Action<PipelineStartEvent> PipelineStarted;

        /// <summary>
        /// Raised just before a stage is computed, or in parallel mode when its task is spawned,
        /// with the number of resources finished so far.
        /// </summary>
        public event Action<TaskStartEvent> TaskStarted;

        public event Action<TaskCompletionEvent> TaskCompleted;

        /// <summary>
        /// Raised when the StopWatch in Compute is disposed, so its duration covers only the graph
        /// walk, not config unpacking or validation.
        /// </summary>
        public event Action<PipelineCompletionEvent> PipelineCompleted;
        
        private readonly ComputationGraph graph;
        private readonly PipelineCache cache;

        /// <summary>
        /// Keyed by the producing stage, so several resources made by one stage share a single
        /// entry.
        /// </summary>
        private readonly Dictionary<StageRef, GeneratorStage> stages;

        // Configuration //
        private bool parallel;
        /// <summary>
        /// Both flags are set only by Builder.Build through an object initializer, after the
        /// constructor has run.
        /// </summary>
        private bool clearUnneededCache;
        
        private GeneratorPipeline(
            string[] resultResourceIds,
            Dictionary<string, int> forkingRuleOverrides
        ) {
            graph = new ComputationGraph(resultResourceIds);
            cache = new PipelineCache(graph);
            stages = CreateStages(graph, GetForkingLaneCounts(forkingRuleOverrides));
        }
        
        private static StageRef GetStageRef(string resourceId)
        {
            // A resource id maps to the StageRef that produces it, and several ids can map to the
            // same stage.
            return Registry.GetResource(resourceId).producer;
        } 
        
        private static Dictionary<string, int> GetForkingLaneCounts(
            Dictionary<string, int> forkingRuleOverrides
        ) {
            var laneCounts = Registry.GetForkingRules();

            // Overrides replace registry values for the same dimension or add new ones. For
            // example, a registry rule "x"=4 with an override "x"=2 yields 2.
            foreach (var (dimension, laneCount) in forkingRuleOverrides) {
                laneCounts[dimension] = laneCount;
            }

            return laneCounts;
        }

        private static Dictionary<StageRef, GeneratorStage> CreateStages(
            ComputationGraph graph,
            Dictionary<string, int> forkingLaneCounts
        ) {
            var stages = new Dictionary<StageRef, GeneratorStage>();

            // One StageRef can produce several resources, so the same key may be written more than
            // once here, and the last GeneratorStage created for it wins.
            foreach (var resourceId in graph.GetAllResources()) {
                var stageRef = GetStageRef(resourceId);

                var stage = new GeneratorStage(
                    stageRef,
                    forkingLaneCounts
                );
                
                stages[stageRef] = stage;
            }

            return stages;
        }
        
        /// <summary>
        /// Counted in resources rather than stages, which matches the units in which the progress
        /// values of the task events grow.
        /// </summary>
        public int Length => graph.TotalResources;

        public T GetResult<T>(string resourceId) {
            // Throws if the resource was never computed or was removed by Drop. A wrong T makes
            // the cast throw instead.
            if (!cache.TryGet(resourceId, out var result)) {
                throw new PipelineError($"No result with id '{resourceId}' in cache");
            }

            return (T) result;
        }
        
        public void Compute(int seed, object masterConfig) {
            // Only a config type marked with CompositeConfigAttribute is accepted here, and it is
            // then flattened into its parts.
            if (masterConfig.GetType().GetCustomAttribute(typeof(CompositeConfigAttribute)) == null) {
                throw new PipelineError($"Type '{masterConfig.GetType().Name}' is not a composite config");
            }
            
            Compute(seed, new List<object> { masterConfig });
        }
        
        public void Compute(int seed, List<object> configs) {
            PipelineStarted?.Invoke(new PipelineStartEvent {
                seed = seed
            });
            
            cache.UpdateSeed(seed);
            // Configs are flattened and matched to every stage's requirements before any stage
            // runs, so a missing config fails the call before work starts.
            cache.UpdateConfigs(GetValidatedConfigs(UnpackAllConfigs(configs)));

            using var _ = new StopWatch(span =>
                PipelineCompleted?.Invoke(new PipelineCompletionEvent {
                    duration = span
                })
            );

            // Both paths get a fresh RandomDirectory built from the same seed.
            if (parallel) {
                ComputeAllParallel(new RandomDirectory(seed));
            } else {
                ComputeAll(new RandomDirectory(seed));
            }
        }

        private static List<object> UnpackAllConfigs(List<object> configs) {
            // Keeps the input order, so when two configs share a type the later one wins in
            // GetValidatedConfigs.
            return configs.SelectMany(UnpackCompositeConfig).ToList();
        }
        
        private static IEnumerable<object> UnpackCompositeConfig(object config) {
            var type = config.GetType();

            // A config without the attribute is a leaf and is returned unchanged.
            if (type.GetCustomAttribute(typeof(CompositeConfigAttribute)) == null) {
                yield return config;
                yield break;
            }

            // Composite configs are expanded recursively through their public instance fields. For
            // example, a master with fields A and an inner composite holding B and C yields A, B,
            // C.
            var subConfigs = type.GetFields(BindingFlags.Public | BindingFlags.Instance)
                .SelectMany(field => UnpackCompositeConfig(field.GetValue(config)));

            foreach (var subConfig in subConfigs) {
                yield return subConfig;
            }
        }
        
        private Dictionary<ConfigRef, object> GetValidatedConfigs(
            List<object> configs
        ) {
            var possibleConfigs = new Dictionary<Type, object>();
            foreach (var config in configs) {
                var configType = config.GetType();
                // Indexed by exact runtime type; a later config of the same type overwrites an
                // earlier one.
                possibleConfigs[configType] = config;
                
                // Check if this config also implements a lane config interface
                if (configType.TryGetLaneConfigInterface(out var interfaceType)) {
                    possibleConfigs[interfaceType] = config;
                }
            }

            var validatedConfigs = new Dictionary<ConfigRef, object>();
            // Each distinct ConfigRef needed by any stage is resolved once, so the Add below
            // cannot see a duplicate key.
            foreach (var config in stages.Keys.SelectMany(stageRef => stageRef.Configs).Distinct()) {
                if (!possibleConfigs.TryGetValue(config.type, out var instance)) {
                    // Only used to name one of the stages that needs the config in the error
                    // message.
                    var stage = stages.Keys.First(stageRef => stageRef.Configs.Contains(config));
                    throw new PipelineError($"Missing config '{config.type.Name}' required by stage '{stage.type.Name}'");
                }
                
                validatedConfigs.Add(config, instance);
            }
            
            return validatedConfigs;
        }
        
        /// <summary>
        /// Runs stages one after another in breadth-first order, starting from the stages that
        /// produce the graph's root resources.
        /// </summary>
        private void ComputeAll(RandomDirectory random) {
            var completed = new HashSet<StageRef>();
            var active = new Queue<StageRef>();
            
            foreach (var stage in graph.GetRoots().Select(GetStageRef).Distinct()) {
                active.Enqueue(stage);
            }

            // We will not know the actual progress when we start, so we will keep track of progress manually
            var progress = 0;
            
            while (active.Count > 0) {
                var stageRef = active.Dequeue();
                // A stage can be enqueued once by each of its inputs' producers, so repeats are
                // skipped here.
                if (!completed.Add(stageRef)) {
                    continue;
                }

                TaskStarted?.Invoke(new TaskStartEvent {
                    resources = stageRef.producerOf.ToArray(),
                    progress = progress
                });
                
                // A cached result carries an empty resource map, so nothing is written back to the
                // cache for it.
                var result = ComputeSingleSync(stageRef, random);
                
                foreach (var (resourceId, resource) in result.resources) {
                    cache.Put(resourceId, resource);
                }
                
                // Advances even for cached stages, so progress still reaches Length when earlier
                // results are reused.
                progress += stageRef.producerOf.Count;
                TaskCompleted?.Invoke(result.ToEvent(progress));
                
                // Queue up newly initialized stages
                foreach (var resourceId in stageRef.producerOf) {
                    foreach (var blocked in graph.GetBlockedResources(resourceId)) {
                        var required = graph.GetRequiredResources(blocked);

                        // A dependent stage is queued only when every resource it needs comes from
                        // a stage that has already completed.
                        if (!required.All(resourceId => completed.Contains(GetStageRef(resourceId)))) continue;
                        
                        var stage = GetStageRef(blocked);
                        if (!completed.Contains(stage)) {
                            active.Enqueue(stage);
                        }
                    }
                }

                if (clearUnneededCache) {
                    // Drop resources that are no longer needed
                    foreach (var resourceId in stageRef.ConsumerOf) {
                        // An input of the finished stage is dropped only when every resource that
                        // needs it has a completed producer. A resource with no dependents passes
                        // this check as well, since All is true over an empty set.
                        if (graph.GetBlockedResources(resourceId).All(resId => completed.Contains(GetStageRef(resId)))) {
                            cache.Drop(resourceId);
                        }
                    }
                }
            }
        }

        private void ComputeAllParallel(RandomDirectory random) {
            // pending holds every stage that has not finished yet; a stage stays in it while it is
            // running.
            var pending = new HashSet<StageRef>();
            var running = new Dictionary<StageRef, Task<StageResult>>();

            foreach (var resourceId in graph.GetAllResources()) {
                pending.Add(GetStageRef(resourceId));
            }
            
            // Spawn initial stages
            foreach (var stage in graph.GetRoots().Select(GetStageRef).Distinct()) {
                // Root stages are announced and started before the loop, all with progress 0.
                TaskStarted?.Invoke(new TaskStartEvent {
                    resources = stage.producerOf.ToArray(),
                    progress = 0
                });
                running.Add(stage, ComputeSingleAsync(stage, random));
            }
            
            // We will not know the actual progress when we start, so we will keep track of progress manually
            var progress = 0;
            
            // Spawn new tasks as they become available
            while (pending.Count > 0) {
                // A snapshot lets the index returned by WaitAny be mapped back to its StageRef.
                var taskArray = running.ToArray();
                
                var (stageRef, task) = taskArray[Task.WaitAny(taskArray.Select(pair => (Task) pair.Value).ToArray())];
                // If the stage threw, reading Result rethrows its exception wrapped in an
                // AggregateException, which ends Compute.
                var result = task.Result;
                running.Remove(stageRef);
                pending.Remove(stageRef);

                foreach (var resourceId in result.resources.Keys) {
                    cache.Put(resourceId, result.resources[resourceId]);
                }

                progress += stageRef.producerOf.Count;
                TaskCompleted?.Invoke(result.ToEvent(progress));
                
                // Queue up newly initialized stages
                foreach (var resourceId in stageRef.producerOf) {
                    foreach (var blocked in graph.GetBlockedResources(resourceId)) {
                        var required = graph.GetRequiredResources(blocked);

                        // A stage is ready once none of the stages producing its inputs is still
                        // pending.
                        if (!required.All(resourceId => !pending.Contains(GetStageRef(resourceId)))) continue;
                    
                        var stage = GetStageRef(blocked);
                        // Checking running stops a stage that several finishing inputs unblock
                        // from being started twice.
                        if (pending.Contains(stage) && !running.ContainsKey(stage)) {
                            TaskStarted?.Invoke(new TaskStartEvent {
                                resources = stage.producerOf.ToArray(),
                                progress = progress
                            });
							running.Add(stage, ComputeSingleAsync(stage, random));
                        }
                    }
                }
                
                if (clearUnneededCache) {
                    // Drop resources that are no longer needed
                    foreach (var resourceId in stageRef.ConsumerOf) {
                        // The same drop rule as the sequential path, but a stage counts as
                        // finished here once it has left pending.
                        if (graph.GetBlockedResources(resourceId).All(resId => !pending.Contains(GetStageRef(resId)))) {
                            cache.Drop(resourceId);
                        }
                    }
                }
            }
        }

        private StageResult ComputeSingleSync(
            StageRef stageRef,
            RandomDirectory random
        ) {
            // If every resource of the stage is already in the cache, the stage is not rerun and a
            // Cached result is returned.
            if (stageRef.producerOf.All(resourceId => cache.TryGet(resourceId, out _))) {
                return StageResult.Cached;
            }

            return ComputeSingle(stages[stageRef].GetPackagedTask(random, cache));
        }
        
        private Task<StageResult> ComputeSingleAsync(
            StageRef stageRef,
            RandomDirectory random
        ) {
            if (stageRef.producerOf.All(resourceId => cache.TryGet(resourceId, out _))) {
                return Task.FromResult(StageResult.Cached);
            }
            
            // The packaged task is built on the calling thread; only running it moves onto the
            // thread pool.
            var packagedTask =  stages[stageRef].GetPackagedTask(random, cache);
            
            return Task.Run(() => ComputeSingle(
                packagedTask,
                Thread.CurrentThread.ManagedThreadId.ToString()
            ));
        }
        
        private record StageResult
        {
            /// <summary>
            /// Stays null for cached results and for sequential runs, which call ComputeSingle
            /// without a thread id.
            /// </summary>
            public string tid;
            public Dictionary<string, object> resources;
            public TimeSpan duration;
            public bool cached;
            
            /// <summary>
            /// Each access builds a new instance, so callers never share its resource dictionary.
            /// </summary>
            public static StageResult Cached => new StageResult {
                tid = null,
                resources = new Dictionary<string, object>(),
                duration = TimeSpan.Zero,
                cached = true
            };

            public TaskCompletionEvent ToEvent(int progress) {
                return new TaskCompletionEvent {
                    tid = tid,
                    resources = resources.Keys.ToArray(),
                    duration = duration,
                    cached = cached,
                    progress = progress
                };
            }
        }
        
        private static StageResult ComputeSingle(
            Func<Dictionary<string, object>> packagedTask,
            string tid = null
        ) {
            // Measures elapsed wall-clock time around the packaged task only.
            var before = DateTime.Now;
            var result = packagedTask.Invoke();
            
            return new StageResult {
                tid = tid,
                resources = result,
                duration = DateTime.Now - before,
                cached = false
            };
        }
        
        public class Builder
        {
            private readonly Dictionary<string, int> laneCounts = new Dictionary<string, int>();

            private readonly List<string> resultResourceIds;
            private readonly List<Assembly> assemblies = new List<Assembly>();

            private bool parallel = false;
            private bool clearUnneededCache = false;
            
            /// <summary>
            /// At least one result id is required, so an empty params list throws here.
            /// </summary>
            public Builder(params string[] resultResourceIds) {
                this.resultResourceIds = resultResourceIds.ToList();

                if (resultResourceIds.Length == 0) {
                    throw new PipelineError("No result resource ids specified");
                }
            }

            public Builder AddResult(string resourceId) {
                resultResourceIds.Add(resourceId);
                return this;
            }
            
            public Builder SetParallel(bool value) {
                parallel = value;
                return this;
            }
            
            public Builder SetClearUnneededCache(bool value) {
                clearUnneededCache = value;
                return this;
            }
            
            public Builder AddAssembly(Assembly assembly) {
                assemblies.Add(assembly);
                return this;
            }
            
            public Builder SetLaneCount(string forkDimension, int laneCount) {
                // Zero or negative lane counts are rejected; a repeated dimension keeps its last
                // value.
                if (laneCount <= 0) {
                    throw new PipelineError($"Lane count must be greater than 0 for dimension '{forkDimension}'");
                }
                
                laneCounts[forkDimension] = laneCount;
                return this;
            }

            public Builder SetLaneCount<TEnum>(string forkDimension)
                where TEnum : Enum {

                // The lane count equals the number of values in the enum; for example, an enum
                // with three members gives 3.
                return SetLaneCount(forkDimension, Enum.GetValues(typeof(TEnum)).Length);
            }
            
            public GeneratorPipeline Build() {
                // The assembly containing the pipeline is registered first, then the added
                // assemblies in the order they were added.
                Registry.RegisterAssembly(GetType().Assembly);
                foreach (var assembly in assemblies) {
                    Registry.RegisterAssembly(assembly);
                }
                
                return new GeneratorPipeline(
                    resultResourceIds.ToArray(),
                    laneCounts
                ) {
                    parallel = parallel,
                    clearUnneededCache = clearUnneededCache
                };
            }
        }
        
        public record PipelineStartEvent {
            public int seed;
        }

        public record TaskStartEvent {
            /// <summary>
            /// Holds the ids of the resources the starting stage produces; progress counts the
            /// resources finished before it.
            /// </summary>
            public string[] resources;

            public int progress;
        }
        
        public record TaskCompletionEvent {
            public string tid;

            public string[] resources;

            public TimeSpan duration;
            
            public bool cached;

            /// <summary>
            /// Includes the resources of the stage just finished, and also counts stages whose
            /// results came from the cache.
            /// </summary>
            public int progress;
        }

        public record PipelineCompletionEvent {
            public TimeSpan duration;
        }
    }
}
