/*
 * Wraps a Revit element together with a display name for JSON serialization, so that the element's
 * unique id and its name are written first and the element object itself is left out.
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.DB;
using Newtonsoft.Json;

namespace Autodesk.RevitExtractor.Artifact
{
    /// <summary>
    /// Helper class providing uniform access to Element in Index
    /// </summary>
    [DebuggerDisplay("{Id}: {Name}")]
    public class ElementReference<T> where T : Element
    {
        protected ElementReference(T element) : this(element, element.Name)
        {
        }

        /// <summary>
        /// The name is kept separately from the element, so a caller can supply a name other than
        /// element.Name.
        /// </summary>
        protected ElementReference(T element, string name)
        {
            Element = element;
            Name = name;
        }

        [JsonIgnore]
        public T Element { get; }

        
        [JsonProperty(Order = -100)]
        public string Guid => Element.UniqueId;

        [JsonProperty(Required = Required.Always, Order = -50)]
        public string Name { get; }

        /// <summary>
        /// Builds a reference whose Name is element.Name, through the one-argument constructor.
        /// </summary>
        public static ElementReference<T> Get(T element)
        {
            return new ElementReference<T>(element);
        }
    }
}
