/*
 * Declares a data-free marker attribute for classes and structs.
 */
using System;

namespace Riverheim.Pipeline
{

[AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class)]
public sealed class CompositeConfigAttribute: Attribute {}

}
