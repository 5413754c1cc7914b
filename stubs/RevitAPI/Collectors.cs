// Stand-in for Revit's element and workset queries (Autodesk.Revit.DB.FilteredElementCollector, FilteredElementIterator, the
// element filters, FilteredWorksetCollector, Workset, WorksetId, WorksetConfiguration).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private readonly Document _document;
        private readonly ElementId _viewId;
        private readonly List<ElementFilter> _filters = new List<ElementFilter>();

        public FilteredElementCollector(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        // Over the elements that the view shows (View.ShownElements).
        public FilteredElementCollector(Document document, ElementId viewId)
            : this(document)
        {
            if (!(document.GetElement(viewId) is View))
            {
                throw new ArgumentException($"Element {viewId} is not a view of the document.", nameof(viewId));
            }
            _viewId = viewId;
        }

        public FilteredElementIterator GetElementIterator()
        {
            return new FilteredElementIterator(this.ToList());
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            return WherePasses(new ElementCategoryFilter(category));
        }

        public FilteredElementCollector OfClass(Type type)
        {
            return WherePasses(new ElementClassFilter(type));
        }

        public ICollection<ElementId> ToElementIds()
        {
            return this.Select(e => e.Id).ToList();
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            return WherePasses(new ElementIsElementTypeFilter(true));
        }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            _filters.Add(filter ?? throw new ArgumentNullException(nameof(filter)));
            return this;
        }

        public IEnumerator<Element> GetEnumerator()
        {
            // With no filter applied, the stub enumerates every element (or every shown element),
            // whereas Revit throws when a collector with no filter is iterated.
            var source = _viewId == null ? _document.Elements.ToList() : ((View)_document.GetElement(_viewId)).ShownElements();
            return source.Where(e => _filters.All(f => f.Passes(e))).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Empty in the stub. Revit's collector releases its native resources here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class FilteredElementIterator
    {
        private readonly IList<Element> _elements;
        private int _index = -1;

        internal FilteredElementIterator(IList<Element> elements)
        {
            _elements = elements;
        }

        public Element Current => _index >= 0 && _index < _elements.Count ? _elements[_index] : null;

        public bool MoveNext()
        {
            if (_index < _elements.Count)
            {
                _index++;
            }
            return _index < _elements.Count;
        }
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    // Elements of the class or of a class derived from it.
    public class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;

        public ElementClassFilter(Type type)
        {
            _type = type ?? throw new ArgumentNullException(nameof(type));
            if (!typeof(Element).IsAssignableFrom(type))
            {
                throw new ArgumentException($"{type.FullName} is not an element class.", nameof(type));
            }
        }

        internal override bool Passes(Element element)
        {
            return _type.IsInstanceOfType(element);
        }
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly ElementId _categoryId;

        public ElementCategoryFilter(BuiltInCategory category)
        {
            _categoryId = new ElementId(category);
        }

        internal override bool Passes(Element element)
        {
            return element._categoryId == _categoryId;
        }
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<ElementId> _categoryIds;
        private readonly bool _inverted;

        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories)
            : this(categories, false)
        {
        }

        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted)
        {
            if (categories == null)
            {
                throw new ArgumentNullException(nameof(categories));
            }
            _categoryIds = new HashSet<ElementId>(categories.Select(c => new ElementId(c)));
            _inverted = inverted;
        }

        internal override bool Passes(Element element)
        {
            return _categoryIds.Contains(element._categoryId) != _inverted;
        }
    }

    public class ElementIsElementTypeFilter : ElementFilter
    {
        private readonly bool _inverted;

        public ElementIsElementTypeFilter()
            : this(false)
        {
        }

        public ElementIsElementTypeFilter(bool inverted)
        {
            _inverted = inverted;
        }

        internal override bool Passes(Element element)
        {
            return element._isElementType != _inverted;
        }
    }

    public class LogicalAndFilter : ElementFilter
    {
        private readonly List<ElementFilter> _filters;

        public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2)
        {
            _filters = new List<ElementFilter> { filter1 ?? throw new ArgumentNullException(nameof(filter1)), filter2 ?? throw new ArgumentNullException(nameof(filter2)) };
        }

        internal override bool Passes(Element element)
        {
            return _filters.All(f => f.Passes(element));
        }
    }

    public class LogicalOrFilter : ElementFilter
    {
        private readonly List<ElementFilter> _filters;

        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2)
            : this(new List<ElementFilter> { filter1, filter2 })
        {
        }

        public LogicalOrFilter(IList<ElementFilter> filters)
        {
            if (filters == null || filters.Count == 0 || filters.Any(f => f == null))
            {
                throw new ArgumentException("The filters are empty or hold null.", nameof(filters));
            }
            _filters = filters.ToList();
        }

        internal override bool Passes(Element element)
        {
            return _filters.Any(f => f.Passes(element));
        }
    }

    public class WorksetId : IEquatable<WorksetId>
    {
        internal WorksetId(int value)
        {
            Value = value;
        }

        internal int Value { get; }

        public bool Equals(WorksetId other)
        {
            return !ReferenceEquals(other, null) && other.Value == Value;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as WorksetId);
        }

        public override int GetHashCode()
        {
            return Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }

        public static bool operator ==(WorksetId a, WorksetId b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(WorksetId a, WorksetId b)
        {
            return !(a == b);
        }
    }

    public class Workset
    {
        internal Workset(WorksetId id, string name, bool isOpen)
        {
            Id = id;
            Name = name;
            IsOpen = isOpen;
        }

        public WorksetId Id { get; }
        public bool IsOpen { get; }

        internal string Name { get; }
    }

    public class FilteredWorksetCollector
    {
        private readonly Document _document;

        public FilteredWorksetCollector(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        public IList<Workset> ToWorksets()
        {
            return _document._worksets.ToList();
        }
    }

    // Which worksets to open when loading a link; only ever passed as null.
    public class WorksetConfiguration
    {
    }
}
