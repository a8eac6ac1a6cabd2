using System;
using System.Collections.Generic;
using CymeNia.SolidWorks.Tool;

namespace CymeNia.SolidWorks.Automation
{
    /// <summary>
    /// Turns the public API's parameters into the named arguments the Tool commands read. Keys
    /// compare case-insensitively, and a null value leaves its key absent, so the command falls
    /// back to its own default.
    /// </summary>
    internal static class ApiBridge
    {
        public static Arguments Args(params object[] keyValuePairs) { return new Arguments(Map(keyValuePairs)); }

        /// <summary>Alternating keys and values, e.g. Map("x_mm", 5, "name", null) holds only x_mm.</summary>
        public static Dictionary<string, object> Map(params object[] keyValuePairs)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 1 < keyValuePairs.Length; i += 2)
            {
                if (keyValuePairs[i + 1] != null) values[(string)keyValuePairs[i]] = keyValuePairs[i + 1];
            }
            return values;
        }

        public static void Put(Dictionary<string, object> values, string key, string value)
        {
            if (value != null) values[key] = value;
        }
    }
}
