/*
 * Builds an indented text view of any object through reflection, recursing into its contents.
 * null, strings and primitives print directly, and strings are quoted. Dictionaries print key :
 * value pairs and other enumerables print their items. Any other object prints its public instance
 * fields, while properties and non-public fields are skipped.
 */
using System;
using System.Text;

namespace Riverheim.Util.Debug
{
    public static class Dump
    {
        public static string ToString(object? obj, int indent = 0)
        {
            if (obj == null) { return "null"; }

            Type type = obj.GetType();
            // Strings are matched before the interface check, so they are never dumped as
            // enumerables of characters.
            if (type == typeof(string)) { return $"\"{(string)obj}\""; }
            if (type.IsPrimitive || type.IsSubclassOf(typeof(System.Type))) { return obj.ToString()!; }

            StringBuilder sb = new();
            sb.Append(type.Name).Append(" {\n");
            // IDictionary, else IEnumerable, decides the layout, whatever order GetInterfaces lists
            // them in, and the method returns right there, so such an object never gets its fields
            // printed.
            foreach (var iface in type.GetInterfaces())
            {
                if (iface == typeof(System.Collections.IDictionary))
                {
                    var d = (System.Collections.IDictionary)obj;
                    foreach (var key in d.Keys)
                    {
                        sb.Append(new string(' ', indent + 2)).Append($"[{ToString(key, indent + 4)} : {ToString(d[key], indent + 4)}],\n");
                    }
                    return sb.Append(new string(' ', indent)).Append("}").ToString();
                }
                else if (iface == typeof(System.Collections.IEnumerable) && obj is not System.Collections.IDictionary)
                {
                    var e = (System.Collections.IEnumerable)obj;
                    foreach (var key in e)
                    {
                        sb.Append(new string(' ', indent + 2)).Append($"{ToString(key, indent + 4)},\n");
                    }
                    return sb.Append(new string(' ', indent)).Append("}").ToString();
                }
            }
            // Only public instance fields are read. An object with none prints as just its type
            // name and empty braces.
            foreach (var fieldInfo in type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                sb.Append(new string(' ', indent + 2)).Append($"{fieldInfo.Name} = {ToString(fieldInfo.GetValue(obj), indent + 2)},\n");
            }
            return sb.Append(new string(' ', indent)).Append("}").ToString();
        }
    }
}
