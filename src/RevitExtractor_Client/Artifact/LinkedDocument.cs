/*
 * Records a Revit link instance for export as the linked document's gbXML document id, the
 * instance's unique id, and the link's total transform flattened to numbers.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace Autodesk.RevitExtractor.Artifact
{
    public class LinkedDocument
    {
        public string DocumentId { get; private set; }
        public string InstanceId { get; private set; }
        public List<double> Transform { get; private set; }

        public LinkedDocument(RevitLinkInstance link)
        {
            InstanceId = link.UniqueId;
            Autodesk.Revit.DB.Document linkedDocument = link.GetLinkDocument();
            DocumentId = ExportUtils.GetGBXMLDocumentId(linkedDocument).ToString();
            Transform transform = link.GetTotalTransform();
            // Twelve values in a fixed order: the X, Y and Z components of BasisX, then BasisY,
            // then BasisZ, then the Origin.
            Transform = new List<double> { transform.BasisX.X, transform.BasisX.Y, transform.BasisX.Z,
                                           transform.BasisY.X, transform.BasisY.Y, transform.BasisY.Z,
                                           transform.BasisZ.X, transform.BasisZ.Y, transform.BasisZ.Z,
                                           transform.Origin.X, transform.Origin.Y, transform.Origin.Z };
        }
    }
}
