/*
 * Attribute for classes, structs or enums that gives a dimension name and its lane count,
 * rejecting a null name or a count below one.
 */
using System;

namespace Riverheim.Pipeline
{

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum)]
public sealed class ForkingDimensionAttribute: Attribute
{
	public readonly string dimension;
	public readonly int laneCount;

	public ForkingDimensionAttribute(string dimension, int laneCount)
	{
		this.dimension = dimension ?? throw new PipelineError("fork dimension must not be null");
		this.laneCount = laneCount;
		if (laneCount <= 0)
			throw new PipelineError($"Lane count must be greater than 0 for dimension '{dimension}'");
	}

	/// <summary>
	/// The lane count is the number of names in enumType, so a three-member enum gives 3 and an
	/// empty one throws.
	/// </summary>
	public ForkingDimensionAttribute(string dimension, Type enumType): this(dimension,  Enum.GetNames(enumType).Length) { }
}

}
