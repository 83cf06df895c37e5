/*
 * Field attribute storing a resource id for the field; a null id throws PipelineError.
 */
using System;

namespace Riverheim.Pipeline
{

[AttributeUsage(AttributeTargets.Field)]
public sealed class ResourceAttribute: Attribute
{
	public readonly string resourceId;
	
	public ResourceAttribute(string resourceId)
	{
		this.resourceId = resourceId ?? throw new PipelineError("resource name must not be null");
	}
}

}
