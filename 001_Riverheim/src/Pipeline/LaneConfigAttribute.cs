/*
 * Declares another data-free marker attribute limited to fields.
 */
using System;

namespace Riverheim.Pipeline
{

[AttributeUsage(AttributeTargets.Field)]
public sealed class LaneConfigAttribute: Attribute { }

}
