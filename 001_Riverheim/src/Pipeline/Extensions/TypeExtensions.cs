/*
 * Reflection helpers used by stage registration to find the stage and lane-config interfaces and
 * to classify tuple and integral types.
 */
using System;
using System.Linq;

namespace Riverheim.Pipeline.Extensions
{
    internal static class TypeExtensions
    {
        /// <summary>
        /// Returns the first implemented constructed IGeneratorStage&lt;&gt; interface, or null
        /// together with false.
        /// </summary>
        public static bool TryGetGeneratorStageInterface(this Type type, out Type iface)
        {
            iface = type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IGeneratorStage<>));
            return iface != null;
        }

        public static bool TryGetLaneConfigInterface(this Type type, out Type iface)
        {
            iface = type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ILaneConfig<>));
            return iface != null;
        }


        /// <summary>
        /// Matches on the generic definition's full name, so a ValueTuple or Tuple of any arity
        /// qualifies; for example, (int, float) is System.ValueTuple`2.
        /// </summary>
        public static bool IsTuple(this Type type)
        {
            if (type == null)
                return false;

            if (!type.IsGenericType)
                return false;

            var def = type.GetGenericTypeDefinition()?.FullName;
            return def != null && (def.StartsWith("System.ValueTuple`") || def.StartsWith("System.Tuple`"));
        }

        /// <summary>
        /// Enums and every integer type code count, Char included; Boolean and Decimal don't.
        /// </summary>
        public static bool IsIntegral(this Type type)
        {
            return type.IsEnum || Type.GetTypeCode(type) switch
            {
                TypeCode.Byte or TypeCode.Char or TypeCode.Int16 or TypeCode.Int32 or TypeCode.Int64 or TypeCode.SByte or TypeCode.UInt16 or TypeCode.UInt32 or TypeCode.UInt64 => true,
                _ => false
            };
        }
    }
}
