/*
 * Finds the view types of a module assembly with the shell's naming rule: the namespace ends with
 * "Views" and the type name ends with "View", ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace melveVik.SharedModule.Utils
{
    public static class ModuleTypeExtractor
    {
        public static IEnumerable<Type> GetModuleViews(Assembly assembly)
        {
            return assembly.GetTypes().Where(type =>
                !string.IsNullOrEmpty(type.Namespace) &&
                type.Namespace.EndsWith("Views", StringComparison.OrdinalIgnoreCase) &&
                type.Name.EndsWith("View", StringComparison.OrdinalIgnoreCase));
        }
    }
}
