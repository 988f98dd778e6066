/*
 * Stand-in for NetUtility.EnumTools (NetUtility library, not served here): lists the values of an
 * enum type.
 */
using System;
using System.Collections.Generic;

namespace NetUtility;

public static class EnumTools
{
    public static IEnumerable<T> GetEnumValues<T>() where T : struct, Enum
    {
        return Enum.GetValues<T>();
    }
}
