/*
 * Builds Revit element filters once and shares them through lazily created static properties. One
 * filter passes every element, and the other additionally leaves out the built-in categories
 * listed by ExcludedBuiltinCategories.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.RevitExtractor;

namespace Autodesk.RevitExtractor.Data
{
    internal static class RevitExtractorElementFilter
    {
        /// <summary>
        /// The category list is computed on first access and then reused by the excluding filter.
        /// </summary>
        private static readonly Lazy<List<BuiltInCategory>> _ExcludedBuiltInCategoryIds = new Lazy<List<BuiltInCategory>>(() => ExcludedBuiltinCategories.GetExcludedBuiltinCategories());
        public static List<BuiltInCategory> ExcludedBuiltInCategoryIds => _ExcludedBuiltInCategoryIds.Value;

        private static readonly Lazy<ElementFilter> _FilterWithAllElements = new Lazy<ElementFilter>(() => InitializeFilterWithAllElements());
        public static ElementFilter FilterWithAllElements => _FilterWithAllElements.Value;

        private static readonly Lazy<ElementFilter> _FilterForElementsExcludingCategories = new Lazy<ElementFilter>(() => InitializeFilterForElementsExcludingCategories());
        public static ElementFilter FilterForElementsExcludingCategories => _FilterForElementsExcludingCategories.Value;

        private static ElementFilter InitializeFilterForElementsExcludingCategories()
        {
            // The second argument inverts the multicategory filter, so it matches elements outside
            // the excluded categories.
            var excludedCategoriesFilter = new ElementMulticategoryFilter(ExcludedBuiltInCategoryIds, true);
            return new LogicalAndFilter(FilterWithAllElements, excludedCategoriesFilter);
        }

        private static ElementFilter InitializeFilterWithAllElements()
        {
           // The inverted filter matches non-type elements and the plain one matches types, so
           // their union passes any element.
           var elementTypeFilter = new ElementIsElementTypeFilter(true);
           var notElementTypeFilter = new ElementIsElementTypeFilter();
            return new LogicalOrFilter(elementTypeFilter, notElementTypeFilter);
        }
    }
}
