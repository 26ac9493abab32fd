/*
 * Builds a one-line text of an object's type name with its public instance fields and readable
 * properties, such as "Point { X=1, Y=2 }", or "null" for a null object.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Armada
{
    /// <summary>
    /// Formats an object and its public members for log lines.
    /// </summary>
    public static class ObjToStr
    {
        public enum Style
        {
            /// <summary>
            /// "TypeName { Field=value, Property=value }" on one line.
            /// </summary>
            TypeAndMembersSingleLine
        }

        public static string Format(object obj, Style style)
        {
            if (obj == null)
            {
                return "null";
            }

            var members = new List<string>();
            foreach (FieldInfo field in obj.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                members.Add(field.Name + "=" + (field.GetValue(obj) ?? "null"));
            }
            foreach (PropertyInfo property in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Indexers are skipped because GetValue without index arguments cannot read them,
                // and write-only properties have nothing to show.
                if (property.CanRead && property.GetIndexParameters().Length == 0)
                {
                    members.Add(property.Name + "=" + (property.GetValue(obj) ?? "null"));
                }
            }
            return obj.GetType().Name + " { " + string.Join(", ", members) + " }";
        }
    }
}
