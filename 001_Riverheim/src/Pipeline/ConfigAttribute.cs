/*
 * Declares a data-free marker attribute that applies only to fields.
 */
using System;

namespace Riverheim.Pipeline
{

[AttributeUsage(AttributeTargets.Field)]
public sealed class ConfigAttribute: Attribute { }

}
