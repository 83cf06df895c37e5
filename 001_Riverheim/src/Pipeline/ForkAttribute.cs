/*
 * Class attribute naming a fork dimension; a null dimension throws PipelineError instead of being
 * stored.
 */
using System;

namespace Riverheim.Pipeline
{

[AttributeUsage(AttributeTargets.Class)]
public sealed class ForkAttribute: Attribute
{
	public readonly string forkDimension;

	public ForkAttribute(string forkDimension)
	{
		this.forkDimension = forkDimension ?? throw new PipelineError("fork dimension must not be null");
	}
}

}
