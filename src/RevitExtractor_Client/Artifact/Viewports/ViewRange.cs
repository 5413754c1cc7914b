/*
 * Pairs a level's unique id with an offset for one view range plane. Json.NET requires both
 * properties on serialization and deserialization, so a null LevelGuid makes it throw.
 */
using Newtonsoft.Json;

namespace Autodesk.RevitExtractor.Artifact.Viewports
{
    public class ViewRange
    {
        public ViewRange(string levelGuid, double offset)
        {
            LevelGuid = levelGuid;
            Offset = offset;
        }

        [JsonProperty(Required = Required.Always)]
        public string LevelGuid { get; private set; }
        [JsonProperty(Required = Required.Always)]
        public double Offset { get; private set; }
    }
}
