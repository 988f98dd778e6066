/*
 * Stand-in for the NetUtility library's extension methods (not served here): an enum value's
 * [Description], copying an object's properties into a new instance of another (usually derived)
 * type, and listing an object's property names and values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace NetUtility;

public static class ObjectExtensions
{
    public static string GetEnumDescription(this Enum e)
    {
        var field = e.GetType().GetField(e.ToString());
        return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? e.ToString();
    }

    public static T Converter<T>(this object source) where T : new()
    {
        var target = new T();
        foreach (var targetProperty in typeof(T).GetProperties().Where(p => p.CanWrite && p.GetIndexParameters().Length == 0))
        {
            var sourceProperty = source.GetType().GetProperty(targetProperty.Name);
            if (sourceProperty != null && sourceProperty.CanRead && sourceProperty.GetIndexParameters().Length == 0
                && targetProperty.PropertyType.IsAssignableFrom(sourceProperty.PropertyType))
            {
                targetProperty.SetValue(target, sourceProperty.GetValue(source));
            }
        }

        return target;
    }

    public static IEnumerable<KeyValuePair<string, object>> GetPropertiesValues(this object o)
    {
        return o.GetType().GetProperties()
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
            .Select(p => new KeyValuePair<string, object>(p.Name, p.GetValue(o)));
    }
}
