namespace Autodesk.RevitExtractor.Data
{
    /// <summary>
    /// The identities of the model: its creation GUID, the GUID of its saved version and how often it was saved.
    /// </summary>
    public class SelfDocumentIdentity
    {
        /// <summary>
        /// The GUIDs are held as strings; nothing here checks their format.
        /// </summary>
        public string DocumentId { get; set; }

        public string InstanceId { get; set; }

        public int RevitNumberOfSaves { get; set; }
    }
}
