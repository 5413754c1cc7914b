using System.Collections.Generic;

namespace Autodesk.RevitExtractor.Artifact
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Adds the value under the key unless the value is null.
        /// </summary>
        public static void AddIfNotNull(this IDictionary<string, object> dictionary, string key, object value)
        {
            if (value != null)
            {
                // The indexer overwrites an existing key instead of throwing, unlike Add. Boxed
                // bools are never null, so they are always stored.
                dictionary[key] = value;
            }
        }
    }
}
