/*
 * Gathers ElementMetadata for non-type elements that have a category, a location, a model or
 * annotation category type and geometry, and walks into loaded linked documents as well. The
 * constructor prepares geometry options that include non-visible objects. Initialize then collects
 * candidates for each document, and ExportElements turns them into metadata, keeping only entries
 * that have a profile.
 */
using Autodesk.Revit.DB;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.RevitExtractor.Artifact.TopologyMetadata
{
    public class TopologyMetadata
    {
        private static readonly ILog log =
            LogManager.GetLogger(typeof(ElementMetadata));

        private readonly Options geoOptions;

        public TopologyMetadata(Document doc)
        {
            // These options are made from the host document and are reused for the geometry checks
            // in linked documents too.
            this.geoOptions = doc.Application.Create.NewGeometryOptions();
            geoOptions.IncludeNonVisibleObjects = true;

            Topology = new List<ElementMetadata>();
            Initialize(doc);
        }

        private void Initialize(Document doc)
        {
            try
            {
                var collector = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType();

                var elements = new List<Element>();
                foreach (Element element in collector)
                {
                    if (element == null)
                    {
                        continue;
                    }

                    if (element is RevitLinkInstance revitLinkInstance)
                    {
                        var linkDoc = revitLinkInstance.GetLinkDocument();
                        if (linkDoc == null)
                        {
                            continue;
                        }
                        // The linked document is processed first, and its metadata is added to the
                        // same Topology list; a failure inside it is logged by that call and does
                        // not stop this loop. The link instance itself is still tested as a
                        // geometry element below.
                        Initialize(linkDoc);
                    }

                    if (IsGeometryElement(element))
                    {
                        elements.Add(element);
                    }
                }

                ExportElements(elements);
            }
            catch (Exception ex)
            {
                // An exception here drops every element of this document collected so far, since
                // ExportElements has not run yet.
                log.Error("Can not collect topology metadata.", ex);
            }
        }

        private bool IsGeometryElement(Element element)
        {
            if (element != null &&
                element.Category != null &&
                element.Location != null)
            {
                if (element.Category.CategoryType == CategoryType.Model
                    || element.Category.CategoryType == CategoryType.Annotation)
                {
                    return element.get_Geometry(geoOptions) != null;
                }
            }

            return false;
        }

        private void ExportElements(List<Element> elements)
        {
            foreach (var element in elements)
            {
                // Entries are matched by UniqueId across host and linked documents, so an element
                // that is already present is not exported twice; the check scans the whole list
                // each time.
                if (Topology.Any(d => d.ElementId == element.UniqueId))
                {
                    continue;
                }

                try
                {
                    var metadata = new ElementMetadata(element);
                    if (metadata.Profile != null)
                    {
                        Topology.Add(metadata);
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Can not collect topology metadata of element.", ex);
                }
            }
        }

        public List<ElementMetadata> Topology { get; private set; }
    }
}
