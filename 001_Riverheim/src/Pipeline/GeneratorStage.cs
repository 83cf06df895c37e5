/*
 * Turns one stage description into a runnable task. The constructor fixes the lane count and
 * checks each resource field's type. GetPackagedTask reads configs and dependency values from the
 * cache, builds stage instances by reflection with those values injected, and returns a closure
 * that invokes the compute method. An unforked stage gets one instance. A forked stage gets one
 * instance per lane, and its closure gathers each produced resource into an array indexed by lane.
 */
using System;
using System.Collections.Generic;
using Riverheim.Util.Random;

namespace Riverheim.Pipeline
{

internal class GeneratorStage
{
	private readonly StageRef stageRef;
	private readonly int laneCount;

	private readonly struct Resource
	{
		private readonly object value;
		private readonly bool useAsArray;

		public Resource(object value, bool useAsArray)
		{
			this.value = value;
			this.useAsArray = useAsArray;
		}

		public object GetValue() 
		{
			return value;
		}

		public object GetValue(int lane)
		{
			if (!useAsArray)
				return value;
			
			return ((Array)value).GetValue(lane);
		}
	}

	/// <summary>
	/// Throws PipelineError when a forked stage's dimension has no entry in forkingLaneCounts, or
	/// when a resource field's declared type differs from the type it will be given.
	/// </summary>
	public GeneratorStage(StageRef stageRef, Dictionary<string, int> forkingLaneCounts)
	{
		this.stageRef = stageRef;

		if (stageRef.IsForked)
		{
			if (!forkingLaneCounts.TryGetValue(stageRef.forkDimension, out laneCount))
			{
				throw new PipelineError($"Pipeline forking rules don't specify lane count for dimension '{stageRef.forkDimension}'," +
				                        $" required by stage '{stageRef.type.Name}'");
			}
		}
		else
		{
			laneCount = 1;
		}
		
		foreach (var resourceRef in stageRef.resourceFields)
		{
			ResourceRef fieldResource = Registry.GetResource(resourceRef.resourceId);

			Type fieldType = resourceRef.field.FieldType;
			Type dependencyType = fieldResource.type;

			// A forked resource used outside its own dimension arrives as the whole lane array.
			// For example, a double resource forked on X needs a double[] field in an unforked
			// stage, but a double field in a stage forked on X.
			if (fieldResource.IsForked && (!stageRef.IsForked || stageRef.forkDimension != fieldResource.ForkDimension))
				dependencyType = dependencyType.MakeArrayType();

			if (fieldType != dependencyType)
			{
				throw new PipelineError($"Field '{resourceRef.field.Name}' in stage '{stageRef.type.Name}' requests resource '{resourceRef.resourceId}'" +
				                        $" of type '{dependencyType.Name}' but has type '{fieldType.Name}'");
			}
		}
	}

	private Dictionary<Type, object> GetConfigs(PipelineCache cache)
	{
		Dictionary<Type, object> configs = new Dictionary<Type, object>();

		foreach (var config in stageRef.Configs)
			configs[config.type] = cache.GetConfig(config);

		return configs;
	}

	private Dictionary<string, Resource> GetDependencies(PipelineCache cache)
	{
		Dictionary<string, Resource> dependencies = new Dictionary<string, Resource>();
		
		foreach (var depResourceId in stageRef.ConsumerOf)
		{
			if (!cache.TryGet(depResourceId, out var depValue))
			{
				throw new PipelineError($"Internal error! Cache missing for '{depResourceId}'");
			}
			// Same rule as in the constructor: only a dependency forked on this stage's own
			// dimension is split, so each lane instance takes its own element.
			dependencies[depResourceId] = new Resource(depValue, stageRef.IsForked && Registry.GetResource(depResourceId).ForkDimension == stageRef.forkDimension); 
		}

		return dependencies;
	}
	
	/// <summary>
	/// Every dependency must already be cached or PipelineError is thrown. Configs and dependencies
	/// are read and instances are built now, so the returned closure never touches the cache again.
	/// </summary>
	public Func<Dictionary<string, object>> GetPackagedTask(RandomDirectory random, PipelineCache cache)
	{
		Dictionary<Type, object> configs = GetConfigs(cache);
		var dependencies = GetDependencies(cache);
		
		if (!stageRef.IsForked)
		{
			object instance = ConstructInstance(random, configs, dependencies);

			return () => Compute(instance);
		}
		else
		{
			object[] instances = new object[laneCount];

			for (int i = 0; i < laneCount; i++)
			{
				instances[i] = ConstructInstanceForLane(random, i, configs, dependencies);
			}

			// Lanes run in order, and each value lands at its lane index, so lane 2 of a 4-lane
			// stage fills element 2 of every output array.
			return () =>
			{
				var cachedResult = new Dictionary<string, object>();

				for (int lane = 0; lane < laneCount; lane++)
				{
					var laneComputation = Compute(instances[lane]);

					foreach (var (producedResourceId, producedResource) in laneComputation)
					{
						// The array's element type is the runtime type of the value the first lane
						// produced for that id; a null value throws here.
						Type producedResourceType = producedResource.GetType();
						if (!cachedResult.ContainsKey(producedResourceId))
							cachedResult[producedResourceId] = Array.CreateInstance(producedResourceType, laneCount);

						((Array)cachedResult[producedResourceId]).SetValue(producedResource, lane);
					}
				}

				return cachedResult;
			};
		}
	}

	/// <summary>
	/// A stage producing one resource takes the result as is. A stage producing several expects a
	/// tuple whose items map by position onto producerOf, so producerOf [a, b] with result (x, y)
	/// gives {a: x, b: y}.
	/// </summary>
	private Dictionary<string, object> Compute(object instance)
	{
		object result = stageRef.computeMethod!.Invoke(instance, Array.Empty<object>());

		var output = new Dictionary<string, object>();
		
		if (stageRef.producerOf.Count == 1)
		{
			output[stageRef.producerOf[0]] = result;
		}
		else
		{
			var tuple = (System.Runtime.CompilerServices.ITuple)result;
			for (int i = 0; i < stageRef.producerOf.Count; i++)
			{
				output[stageRef.producerOf[i]] = tuple[i];
			}
		}

		return output;
	}

	/// <summary>
	/// Uses the parameterless constructor, then fills random, config and dependency fields; each
	/// random field gets a sub-directory under its own key.
	/// </summary>
	private object ConstructInstance(RandomDirectory random, Dictionary<Type, object> configs, Dictionary<string, Resource> dependencies)
	{
		object instance = stageRef.constructor!.Invoke(Array.Empty<object>());
		
		foreach (var randomField in stageRef.randomizedFields)
			randomField.field.SetValue(instance, random.Sub(randomField.key));
		
		foreach (var cfgField in stageRef.configFields)
			cfgField.field.SetValue(instance, configs[cfgField.config.type]);

		foreach (var dependencyResource in stageRef.resourceFields)
			dependencyResource.field.SetValue(instance, dependencies[dependencyResource.resourceId].GetValue());

		return instance;
	}

	private object ConstructInstanceForLane(RandomDirectory random, int lane, Dictionary<Type,object> configs, Dictionary<string, Resource> dependencies)
	{
		object instance = stageRef.constructor!.Invoke(Array.Empty<object>());

		foreach (var laneField in stageRef.laneFields)
			laneField.field.SetValue(instance, lane);
		
		foreach (var randomField in stageRef.randomizedFields)
			randomField.field.SetValue(instance, random.Sub($"{randomField.key}/{stageRef.forkDimension}/{lane}"));

		foreach (var cfgField in stageRef.configFields)
		{
			object config = configs[cfgField.config.type];
			// Lane configs are cast to ILaneConfig and asked for this lane's value; other configs
			// are shared by all lanes.
			cfgField.field.SetValue(instance, cfgField.isLaneConfig ? ((ILaneConfig)config).Get(lane) : config);
		}

		foreach (var dependencyResource in stageRef.resourceFields)
			dependencyResource.field.SetValue(instance, dependencies[dependencyResource.resourceId].GetValue(lane));

		return instance;
	}	
}

}
