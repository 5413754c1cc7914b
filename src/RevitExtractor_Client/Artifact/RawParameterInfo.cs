/*
 * Builds per-parameter records for a Revit element: each holds the parameter's name, id, value,
 * unit, storage and flags. Get turns every parameter into a record, keyed and sorted by ID.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.RevitExtractor.Artifact
{
    [DebuggerDisplay("{Name} ({Type}): {Value} {Unit} ({Storage})")]
    public partial class RawParameterInfo<T> where T : Element
    {
        public string Name { get; private set; }
        public string ID { get; private set; }
        public string Value { get; private set; }
        public ForgeTypeId GroupTypeId { get; private set; }

        public ForgeTypeId Type { get; private set; }

        public StorageType Storage { get; private set; }
        public string Unit { get; private set; }
        public bool Shared { get; private set; }
        public bool ReadOnly { get; private set; }
        public Parameter Parameter { get; private set; }

        public T Element { get; private set; }

        public override string ToString()
        {
            return $"{Name} ({Type}): {Value} {Unit} ({Storage}) {ID}";
        }

        /// <summary>
        /// Returns an empty string when the unit lookup throws, instead of passing the exception
        /// on.
        /// </summary>
        public static string RawGetDUTString(Parameter p)
        {
            try { return p.GetUnitTypeId().TypeId; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Each parameter goes through the two-argument Get. If two records share an ID, the
        /// indexer keeps the later one and does not throw. Keys follow the default string
        /// comparer's order.
        /// </summary>
        public static IDictionary<string, RawParameterInfo<T>> Get(T e)
        {
            var sortedDictionary = new SortedDictionary<string, RawParameterInfo<T>>();
            var tuples = from RawParameterInfo<T> info in e.Parameters.Cast<Parameter>().Select(p => Get(p, e))
                         select new { Key = info.ID, Value = info };

            foreach (var tuple in tuples)
            {
                sortedDictionary[tuple.Key] = tuple.Value;
            }

            return sortedDictionary;
        }
    }
}
