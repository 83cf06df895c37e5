/*
 * Class attribute storing the resource ids a stage produces; supplying no ids throws
 * PipelineError.
 */
using System;

namespace Riverheim.Pipeline
{

[AttributeUsage(AttributeTargets.Class)]
public sealed class ProducerAttribute: Attribute
{
	public readonly string[] resourceIds;
	
	public ProducerAttribute(params string[] resourceIds)
	{
		if (resourceIds.Length == 0)
			throw new PipelineError("stage must produce at least one resource");
		
		this.resourceIds = resourceIds;
	}
}

}
