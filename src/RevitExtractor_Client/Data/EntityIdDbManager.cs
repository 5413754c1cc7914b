/*
 * Loads a gzip-compressed JSON array from disk once, in the constructor, and keeps a dictionary
 * from each element's string form to its array index. FindEntityId answers lookups from that
 * dictionary. If the file is missing or reading fails, the error is logged and any key that was
 * not loaded returns IDbManagerBase.InvalidEntityId.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.IO.Compression;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RVT2LMV;
using log4net;

namespace Autodesk.RevitExtractor.Data
{
    class EntityIdDbManager : IDbManagerBase
    {
        public EntityIdDbManager(string objIdsGzFile)
        {

            if (File.Exists(objIdsGzFile))
            {
                try
                {
                    using (var fs = new FileStream(objIdsGzFile, FileMode.Open, FileAccess.Read))
                    using (var gz = new GZipStream(fs, CompressionMode.Decompress))
                    using (var streamReader = new StreamReader(gz, Encoding.UTF8))
                    using (var reader = new JsonTextReader(streamReader))
                    {

                        // ToArray enumerates the root's child tokens, so for an array root each
                        // element's position becomes its index.
                        var entities = JToken.ReadFrom(reader).ToArray();
                        //entity array in json file start from 0, and entity 0 == null
                        for (var i = 0L; i < entities.Length; i++)
                        {
                            var entityStr = entities[i].ToString();
                            // A repeated string overwrites the earlier entry, so the key keeps its
                            // last index; for example, elements "a","b","a" leave a mapped to 2
                            // and b to 1.
                            _entityIds[entityStr] = i;
                        }

                    }
                }
                catch (System.Exception ex)
                {
                    // Entries added before the exception stay in the dictionary, and the manager
                    // can still be queried.
                    _Log.Error(ex.Message, ex);
                }
            }
            else
            {
                _Log.Error(objIdsGzFile + " does not exist!");
            }

        }

        public long FindEntityId(string key)
        {
            return _entityIds.ContainsKey(key) ? _entityIds[key] : IDbManagerBase.InvalidEntityId;
        }

        private static readonly ILog _Log = LogManager.GetLogger(typeof(EntityIdDbManager));
        //mapping of key:(objecttype_title_location) to value:long id which not null or empty
        //used to handle special case in matching rvt elements to lmv fragments
        private readonly IDictionary<string, long> _entityIds = new Dictionary<string, long>();
    }
}
