/*
 * Builds a dependency graph over every resource that Registry.GetAllResourcesFor returns for the
 * requested outputs. requires links each resource to the resources its producer consumes, blocks
 * holds the reverse links, and configDependency lists the resources whose producers use each
 * config. Roots are resources whose producer consumes nothing. GetBlockedResourcesRecursive
 * follows blocks breadth-first to collect everything downstream of a config.
 */
using System.Collections.Generic;
using System.Linq;

namespace Riverheim.Pipeline
{
internal class ComputationGraph
{
	private readonly List<string> all = new List<string>();
	private readonly List<string> roots = new List<string>();
	private readonly Dictionary<ConfigRef, List<string>> configDependency = new Dictionary<ConfigRef, List<string>>();
	private readonly Dictionary<string, List<string>> requires = new Dictionary<string, List<string>>();
	private readonly Dictionary<string, List<string>> blocks = new Dictionary<string, List<string>>();

	public ComputationGraph(string[] outputResourceIds)
	{
		var resources = Registry.GetAllResourcesFor(outputResourceIds);

		// Every resource gets empty lists before any edge is added, so blocks[requiredResource]
		// works even when the required resource comes later in iteration order.
		foreach (string resourceId in resources.Keys)
		{
			blocks[resourceId] = new List<string>();
			requires[resourceId] = new List<string>();
		}
		
		foreach (string resourceId in resources.Keys)
		{
			all.Add(resourceId);
			ResourceRef resource = resources[resourceId];

			if (resource.producer.ConsumerOf.Count == 0)
				roots.Add(resourceId);

			foreach (string requiredResource in resource.producer.ConsumerOf)
			{
				blocks[requiredResource].Add(resourceId);
				requires[resourceId].Add(requiredResource);
			}

			if (resource.producer.Configs.Count > 0)
			{
				foreach (ConfigRef config in resource.producer.Configs)
				{
					if (!configDependency.ContainsKey(config))
						configDependency[config] = new List<string>();
					configDependency[config].Add(resourceId);
				}
			}
		}

		// With no root, no resource can start, so construction fails here.
		if (roots.Count == 0)
			throw new PipelineError($"All stages required to compute {string.Join(", ",outputResourceIds)} have dependencies, nowhere to start");
	}

	public int TotalResources => all.Count;

	public IEnumerable<string> GetRoots()
	{
		return roots;
	}

	public IEnumerable<string> GetAllResources()
	{
		return all;
	}
	
	public IEnumerable<string> GetRequiredResources(string resourceId)
	{
		return requires[resourceId];
	}
	
	public IEnumerable<string> GetBlockedResources(string resourceId)
	{
		return blocks[resourceId];
	}

	/// <summary>
	/// Starts from the config's direct users and follows blocks until nothing new turns up. For
	/// example, a config used by A, where A blocks B and B blocks D, gives {A, B, D}. A config that
	/// no producer uses has no key, so the lookup throws KeyNotFoundException.
	/// </summary>
	public IEnumerable<string> GetBlockedResourcesRecursive(ConfigRef configRef)
	{
		HashSet<string> blockedResources = new HashSet<string>();
		Queue<string> resourcesToRecompute = new Queue<string>();

		foreach (string cfgResource in configDependency[configRef])
		{
			if (!blockedResources.Add(cfgResource)) 
				continue;

			resourcesToRecompute.Enqueue(cfgResource);
		}

		while (resourcesToRecompute.Count > 0)
		{
			var resource = resourcesToRecompute.Dequeue();
			foreach (string blockedResource in blocks[resource])
			{
				if (!blockedResources.Add(blockedResource))
					continue;
				resourcesToRecompute.Enqueue(blockedResource);
			}
		}

		return blockedResources.AsEnumerable();
	}
}

}
