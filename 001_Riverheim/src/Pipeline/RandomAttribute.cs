/*
 * Field attribute storing a key string; a null key throws PipelineError.
 */
using System;

namespace Riverheim.Pipeline
{

[AttributeUsage(AttributeTargets.Field)]
public sealed class RandomAttribute: Attribute
{
	public readonly string key;

	public RandomAttribute(string key)
	{
		this.key = key ?? throw new PipelineError("randomize key must not be null");
	}
}

}
