// Replaces the property database writer of the maker's RVT2LMV library (DbManager, IDbManager, IDbManagerBase, LinkedDocInfo).
// Entities: entity 0 is the null entity; 1..n are the document's elements that are not element types and pass
// customElementFilter, in collector order, then the elements of each loaded link (same filter), then - when
// exportInstanceofAttribute is set - the element types those elements are instances of. An entity's key (external id)
// is RevitIdUtils.GenerateGlobalUniqueId(link, element): the element's UniqueId, "<link UniqueId>/<UniqueId>" for linked ones.
// Attributes (LMV data types 1 boolean, 2 integer, 3 double, 11 db key, 20 string): "name"/"__name__" (element name),
// "Category"/"__category__" ("Revit <category>", hidden), "instanceof_objid"/"__instanceof__" (entity of the element's type,
// hidden), "viewable_in"/"__viewable_in__" (unique id of each view the element was exported in, hidden) and every property of
// the IPropertyProvider (name, category, description = PropertyDefinition.DataType, data_type_context = unit or "hyperlink"
// for a URL, flags, precision).
// SaveProperties(idsOnly, directory) writes gzip JSON arrays: objects_ids.json.gz [0, key1, key2, ...];
// objects_attrs.json.gz [0, [name, category, dataType, dataTypeContext, description, displayName, flags, precision], ...];
// objects_vals.json.gz [0, value1, ...]; objects_avs.json.gz [attrId, valId, attrId, valId, ...];
// objects_offs.json.gz [0, start1, start2, ..., total]: entity i owns the pairs offs[i] .. offs[i+1]-1 (pair units).
// ConstructPropertyDB() writes the same data as SQLite (DBPath): _objects_id(id, external_id, viewable_id),
// _objects_attr(id, name, category, data_type, data_type_context, description, display_name, flags, display_precision),
// _objects_val(id, value), _objects_eav(id, entity_id, attribute_id, value_id).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using log4net;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace RVT2LMV
{
    public interface IDbManagerBase
    {
        const long InvalidEntityId = 0;

        long FindEntityId(string key);
    }

    public interface IDbManager : IDbManagerBase
    {
        object AnalyticalMetrics { get; }
        string DBPath { get; }
        List<string> FailedElementInfo { get; }
        IEnumerable<LinkedDocInfo> LinkedDocInfo { get; }
        void BeginTransaction();
        void CommitTransaction();
        void ConstructPropertyDB();
        void FreeUnmanagedMemory();
        string GetMetricsReport();
        void OnExportViewableIdToDb(string elementUniqueId, string viewUniqueId);
        void SaveProperties(bool idsOnly, string directory);
    }

    public class LinkedDocInfo
    {
        public LinkedDocInfo(string modelName, long modelSize)
        {
            ModelName = modelName;
            ModelSize = modelSize;
        }

        public string ModelName { get; }
        public long ModelSize { get; }
    }

    public class DbManager : IDbManager
    {
        private const string DbFileName = "model.sdb";
        private const string ExtendedDbFileName = "extended_properties.sdb";
        private const int TypeBoolean = 1, TypeInteger = 2, TypeDouble = 3, TypeDbKey = 11, TypeString = 20;
        private const int FlagHidden = 1;
        private static readonly ILog Log = LogManager.GetLogger(typeof(DbManager));

        private readonly string _rvtPath;
        private readonly IParamDefManager _paramDefManager;
        private readonly IPropertyProvider _propertyProvider;
        private readonly List<Entity> _entities = new List<Entity> { null };
        private readonly Dictionary<string, long> _entityIds = new Dictionary<string, long>();
        private readonly List<Attr> _attributes = new List<Attr> { null };
        private readonly Dictionary<string, int> _attributeIds = new Dictionary<string, int>();
        private readonly List<object> _values = new List<object> { null };
        private readonly Dictionary<object, int> _valueIds = new Dictionary<object, int>();
        private readonly Dictionary<long, List<string>> _viewables = new Dictionary<long, List<string>>();
        private readonly List<LinkedDocInfo> _linkedDocInfo = new List<LinkedDocInfo>();
        private readonly Stopwatch _duration = new Stopwatch();
        private List<KeyValuePair<string, string>> _pendingViewables;
        private bool _propertiesCollected;
        private bool _dbConstructed;
        private int _unknownViewableElements;

        private class Entity
        {
            public string ExternalId;
            public Element Element;
            public long TypeEntity;
            public readonly List<int> Avs = new List<int>();
        }

        private class Attr
        {
            public string Name, Category, Unit, Description;
            public int DataType, Flags, Precision;
        }

        // outputFolder: folder of the database (resource or extended folder); rvtPath: the model file (resolves relative
        // link paths, named in the metrics); indexJsonFile: the job's index.json (logged); isExtendedDb: false writes
        // model.sdb, true extended_properties.sdb.
        public DbManager(Document document, string outputFolder, string rvtPath, string indexJsonFile, bool exportInstanceofAttribute,
            bool isExtendedDb, IParamDefManager paramDefManager, IPropertyProvider propertyProvider, ElementFilter customElementFilter = null)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }
            _rvtPath = rvtPath;
            _paramDefManager = paramDefManager;
            _propertyProvider = propertyProvider ?? throw new ArgumentNullException(nameof(propertyProvider));
            DBPath = Path.Combine(outputFolder ?? string.Empty, isExtendedDb ? ExtendedDbFileName : DbFileName);

            _duration.Start();
            foreach (var element in CollectElements(document, customElementFilter))
            {
                AddEntity(RevitIdUtils.GenerateGlobalUniqueId(null, element), element);
            }
            var linkPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var link in LoadedLinks(document))
            {
                var linkDoc = link.GetLinkDocument();
                foreach (var element in CollectElements(linkDoc, customElementFilter))
                {
                    AddEntity(RevitIdUtils.GenerateGlobalUniqueId(link, element), element);
                }
                var path = linkDoc.PathName;
                if (!string.IsNullOrEmpty(path) && !Path.IsPathRooted(path) && !string.IsNullOrEmpty(rvtPath))
                {
                    path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(rvtPath)), path);
                }
                if (!string.IsNullOrEmpty(path) && linkPaths.Add(path))
                {
                    _linkedDocInfo.Add(new LinkedDocInfo(Path.GetFileName(path), File.Exists(path) ? new FileInfo(path).Length : 0));
                }
            }
            if (exportInstanceofAttribute)
            {
                AddTypeEntities();
            }
            _duration.Stop();
            Log.InfoFormat("Property database {0} of {1} (index {2}): {3} entities, {4} linked models", DBPath, rvtPath, indexJsonFile,
                _entities.Count - 1, _linkedDocInfo.Count);
        }

        public string DBPath { get; }

        public List<string> FailedElementInfo { get; } = new List<string>();

        public IEnumerable<LinkedDocInfo> LinkedDocInfo => _linkedDocInfo;

        public object AnalyticalMetrics => Metrics();

        public string GetMetricsReport()
        {
            return JsonConvert.SerializeObject(Metrics());
        }

        public long FindEntityId(string key)
        {
            return key != null && _entityIds.TryGetValue(key, out var id) ? id : IDbManagerBase.InvalidEntityId;
        }

        public void BeginTransaction()
        {
            if (_pendingViewables == null)
            {
                _pendingViewables = new List<KeyValuePair<string, string>>();
            }
        }

        public void CommitTransaction()
        {
            var pending = _pendingViewables;
            _pendingViewables = null;
            var added = pending != null && pending.Count(p => AddViewable(p.Key, p.Value)) > 0;
            if (added && _dbConstructed)
            {
                WriteSqlite();
            }
        }

        // Outside a transaction the viewable id is applied at once (and the database file rewritten if already built).
        public void OnExportViewableIdToDb(string elementUniqueId, string viewUniqueId)
        {
            if (_pendingViewables != null)
            {
                _pendingViewables.Add(new KeyValuePair<string, string>(elementUniqueId, viewUniqueId));
            }
            else if (AddViewable(elementUniqueId, viewUniqueId) && _dbConstructed)
            {
                WriteSqlite();
            }
        }

        public void ConstructPropertyDB()
        {
            CollectProperties();
            WriteSqlite();
            _dbConstructed = true;
        }

        public void SaveProperties(bool idsOnly, string directory)
        {
            Directory.CreateDirectory(directory);
            WriteJsonGz(Path.Combine(directory, "objects_ids.json.gz"), w =>
            {
                w.WriteValue(0);
                for (var i = 1; i < _entities.Count; i++)
                {
                    w.WriteValue(_entities[i].ExternalId);
                }
            });
            if (idsOnly)
            {
                return;
            }
            CollectProperties();
            var pairs = BuildPairs();
            WriteJsonGz(Path.Combine(directory, "objects_attrs.json.gz"), w =>
            {
                w.WriteValue(0);
                foreach (var a in _attributes.Skip(1))
                {
                    w.WriteStartArray();
                    w.WriteValue(a.Name);
                    w.WriteValue(a.Category);
                    w.WriteValue(a.DataType);
                    w.WriteValue(a.Unit);
                    w.WriteValue(a.Description);
                    w.WriteNull();
                    w.WriteValue(a.Flags);
                    w.WriteValue(a.Precision);
                    w.WriteEndArray();
                }
            });
            WriteJsonGz(Path.Combine(directory, "objects_vals.json.gz"), w =>
            {
                w.WriteValue(0);
                foreach (var v in _values.Skip(1))
                {
                    w.WriteValue(v);
                }
            });
            WriteJsonGz(Path.Combine(directory, "objects_avs.json.gz"), w =>
            {
                foreach (var v in pairs.SelectMany(p => p))
                {
                    w.WriteValue(v);
                }
            });
            WriteJsonGz(Path.Combine(directory, "objects_offs.json.gz"), w =>
            {
                var offset = 0;
                foreach (var p in pairs)
                {
                    w.WriteValue(offset);
                    offset += p.Count / 2;
                }
                w.WriteValue(offset);
            });
        }

        // Releases pooled SQLite connections and, once the properties are collected, the element references.
        public void FreeUnmanagedMemory()
        {
            SqliteConnection.ClearAllPools();
            if (_propertiesCollected)
            {
                foreach (var entity in _entities.Skip(1))
                {
                    entity.Element = null;
                }
            }
        }

        private static IEnumerable<Element> CollectElements(Document document, ElementFilter filter)
        {
            var collector = new FilteredElementCollector(document).WhereElementIsNotElementType();
            if (filter != null)
            {
                collector = collector.WherePasses(filter);
            }
            return collector.ToList();
        }

        private static IEnumerable<RevitLinkInstance> LoadedLinks(Document document)
        {
            return new FilteredElementCollector(document).OfClass(typeof(RevitLinkInstance)).OfType<RevitLinkInstance>()
                .Where(link => link.GetLinkDocument() != null).ToList();
        }

        private long AddEntity(string key, Element element)
        {
            if (string.IsNullOrEmpty(key) || _entityIds.ContainsKey(key))
            {
                return key == null ? IDbManagerBase.InvalidEntityId : FindEntityId(key);
            }
            _entities.Add(new Entity { ExternalId = key, Element = element });
            return _entityIds[key] = _entities.Count - 1;
        }

        private void AddTypeEntities()
        {
            var count = _entities.Count;
            for (var i = 1; i < count; i++)
            {
                var entity = _entities[i];
                var typeId = entity.Element.GetTypeId();
                if (typeId == null || typeId == ElementId.InvalidElementId)
                {
                    continue;
                }
                var type = entity.Element.Document.GetElement(typeId);
                if (type == null)
                {
                    continue;
                }
                var slash = entity.ExternalId.IndexOf('/');
                var key = slash < 0 ? type.UniqueId : entity.ExternalId.Substring(0, slash + 1) + type.UniqueId;
                entity.TypeEntity = AddEntity(key, type);
            }
        }

        private void CollectProperties()
        {
            if (_propertiesCollected)
            {
                return;
            }
            _duration.Start();
            for (var i = 1; i < _entities.Count; i++)
            {
                var entity = _entities[i];
                var element = entity.Element;
                try
                {
                    if (!string.IsNullOrEmpty(element.Name))
                    {
                        AddPair(entity, AttributeId("name", "__name__", TypeString, null, null, 0, 0), element.Name);
                    }
                    var category = element.Category?.Name;
                    if (!string.IsNullOrEmpty(category))
                    {
                        AddPair(entity, AttributeId("Category", "__category__", TypeString, null, null, FlagHidden, 0), "Revit " + category);
                    }
                    if (entity.TypeEntity != IDbManagerBase.InvalidEntityId)
                    {
                        AddPair(entity, AttributeId("instanceof_objid", "__instanceof__", TypeDbKey, null, null, FlagHidden, 0), entity.TypeEntity);
                    }
                    // the element's own parameters; what it shows of its type is for the provider to add
                    var paramIds = element.Parameters.Cast<Parameter>()
                        .Where(p => p.Element == element && (_paramDefManager == null || _paramDefManager.GetParamDef(p) != null))
                        .Select(p => p.Id).ToList();
                    foreach (var property in _propertyProvider.GetProperties(element, paramIds) ?? new List<PropertyBase>())
                    {
                        AddProperty(entity, property);
                    }
                }
                catch (Exception ex)
                {
                    FailedElementInfo.Add($"{element.Id.Value}: {ex.Message}");
                    Log.Warn($"Failed to get the properties of element {entity.ExternalId}", ex);
                }
            }
            _propertiesCollected = true;
            _duration.Stop();
        }

        private void AddProperty(Entity entity, PropertyBase property)
        {
            var def = property?.Definition;
            if (property is InvalidProperty || def == null || string.IsNullOrEmpty(def.Name))
            {
                return;
            }
            switch (property)
            {
                case StringProperty s:
                    // a hyperlink is a string whose data type context says so
                    AddPair(entity, AttributeId(def.Name, def.Category, TypeString, s.IsHyperLink ? "hyperlink" : def.Unit, def.DataType, def.Flags, 0), s.Value ?? string.Empty);
                    break;
                case DoubleProperty d:
                    var unit = string.IsNullOrEmpty(d.Unit) ? def.Unit : d.Unit;
                    AddPair(entity, AttributeId(def.Name, def.Category, TypeDouble, unit, def.DataType, def.Flags, d.Precision), d.Value);
                    break;
                case IntegerProperty n:
                    AddPair(entity, AttributeId(def.Name, def.Category, TypeInteger, def.Unit, def.DataType, def.Flags, 0), n.Value);
                    break;
                case BooleanProperty b:
                    AddPair(entity, AttributeId(def.Name, def.Category, TypeBoolean, def.Unit, def.DataType, def.Flags, 0), b.Value ? 1 : 0);
                    break;
            }
        }

        private void AddPair(Entity entity, int attributeId, object value)
        {
            entity.Avs.Add(attributeId);
            entity.Avs.Add(ValueId(value));
        }

        private int AttributeId(string name, string category, int dataType, string unit, string description, int flags, int precision)
        {
            unit = string.IsNullOrEmpty(unit) ? null : unit;
            var key = string.Join("\u0001", name, category, dataType, unit, description, flags, precision);
            if (!_attributeIds.TryGetValue(key, out var id))
            {
                _attributes.Add(new Attr { Name = name, Category = category, DataType = dataType, Unit = unit, Description = description, Flags = flags, Precision = precision });
                id = _attributeIds[key] = _attributes.Count - 1;
            }
            return id;
        }

        private int ValueId(object value)
        {
            if (value is double d && (double.IsNaN(d) || double.IsInfinity(d)))
            {
                value = d.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            if (!_valueIds.TryGetValue(value, out var id))
            {
                _values.Add(value);
                id = _valueIds[value] = _values.Count - 1;
            }
            return id;
        }

        private bool AddViewable(string elementUniqueId, string viewUniqueId)
        {
            var id = FindEntityId(elementUniqueId);
            if (id == IDbManagerBase.InvalidEntityId || string.IsNullOrEmpty(viewUniqueId))
            {
                _unknownViewableElements++;
                return false;
            }
            if (!_viewables.TryGetValue(id, out var views))
            {
                _viewables[id] = views = new List<string>();
            }
            if (views.Contains(viewUniqueId))
            {
                return false;
            }
            views.Add(viewUniqueId);
            return true;
        }

        // Attribute/value id pairs per entity (index 0 = null entity): collected properties plus viewable ids.
        private List<List<int>> BuildPairs()
        {
            var pairs = new List<List<int>> { new List<int>() };
            for (var i = 1; i < _entities.Count; i++)
            {
                var list = new List<int>(_entities[i].Avs);
                if (_viewables.TryGetValue(i, out var views))
                {
                    var attributeId = AttributeId("viewable_in", "__viewable_in__", TypeString, null, null, FlagHidden, 0);
                    foreach (var view in views)
                    {
                        list.Add(attributeId);
                        list.Add(ValueId(view));
                    }
                }
                pairs.Add(list);
            }
            return pairs;
        }

        private static void WriteJsonGz(string path, Action<JsonTextWriter> writeItems)
        {
            using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (var gz = new GZipStream(file, CompressionLevel.Optimal))
            using (var text = new StreamWriter(gz, new UTF8Encoding(false)))
            using (var writer = new JsonTextWriter(text) { FloatFormatHandling = FloatFormatHandling.String })
            {
                writer.WriteStartArray();
                writeItems(writer);
                writer.WriteEndArray();
            }
        }

        private void WriteSqlite()
        {
            var pairs = BuildPairs();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(DBPath)));
            SqliteConnection.ClearAllPools();
            if (File.Exists(DBPath))
            {
                File.Delete(DBPath);
            }
            var connectionString = new SqliteConnectionStringBuilder { DataSource = DBPath, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString();
            using (var connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    Execute(connection, transaction,
                        "CREATE TABLE _objects_id (id INTEGER PRIMARY KEY, external_id BLOB UNIQUE, viewable_id BLOB);" +
                        "CREATE TABLE _objects_attr (id INTEGER PRIMARY KEY, name TEXT, category TEXT, data_type INTEGER, data_type_context TEXT, " +
                        "description TEXT, display_name TEXT, flags INTEGER, display_precision INTEGER);" +
                        "CREATE TABLE _objects_val (id INTEGER PRIMARY KEY, value BLOB);" +
                        "CREATE TABLE _objects_eav (id INTEGER PRIMARY KEY, entity_id INTEGER, attribute_id INTEGER, value_id INTEGER);");
                    InsertRows(connection, transaction, "INSERT INTO _objects_id (id, external_id, viewable_id) VALUES ($1, $2, NULL)",
                        Enumerable.Range(1, _entities.Count - 1).Select(i => new object[] { i, _entities[i].ExternalId }));
                    InsertRows(connection, transaction, "INSERT INTO _objects_attr VALUES ($1, $2, $3, $4, $5, $6, NULL, $7, $8)",
                        Enumerable.Range(1, _attributes.Count - 1).Select(i => _attributes[i])
                            .Select((a, i) => new object[] { i + 1, a.Name, a.Category, a.DataType, a.Unit, a.Description, a.Flags, a.Precision }));
                    InsertRows(connection, transaction, "INSERT INTO _objects_val (id, value) VALUES ($1, $2)",
                        Enumerable.Range(1, _values.Count - 1).Select(i => new object[] { i, _values[i] }));
                    InsertRows(connection, transaction, "INSERT INTO _objects_eav (entity_id, attribute_id, value_id) VALUES ($1, $2, $3)",
                        pairs.SelectMany((p, entity) => Enumerable.Range(0, p.Count / 2).Select(k => new object[] { entity, p[2 * k], p[2 * k + 1] })));
                    Execute(connection, transaction, "CREATE INDEX idx_eav_entity ON _objects_eav (entity_id);");
                    transaction.Commit();
                }
            }
        }

        private static void Execute(SqliteConnection connection, SqliteTransaction transaction, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        private static void InsertRows(SqliteConnection connection, SqliteTransaction transaction, string sql, IEnumerable<object[]> rows)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                SqliteParameter[] parameters = null;
                foreach (var row in rows)
                {
                    if (parameters == null)
                    {
                        parameters = row.Select((_, i) => command.Parameters.Add(new SqliteParameter("$" + (i + 1), null))).ToArray();
                        command.Prepare();
                    }
                    for (var i = 0; i < row.Length; i++)
                    {
                        parameters[i].Value = row[i] ?? DBNull.Value;
                    }
                    command.ExecuteNonQuery();
                }
            }
        }

        private Dictionary<string, object> Metrics()
        {
            return new Dictionary<string, object>
            {
                { "model", string.IsNullOrEmpty(_rvtPath) ? null : Path.GetFileName(_rvtPath) },
                { "database", Path.GetFileName(DBPath) },
                { "elements", _entities.Count - 1 },
                { "properties", _entities.Skip(1).Sum(e => e.Avs.Count / 2) + _viewables.Values.Sum(v => v.Count) },
                { "attributes", _attributes.Count - 1 },
                { "values", _values.Count - 1 },
                { "viewableIds", _viewables.Values.Sum(v => v.Count) },
                { "unknownViewableElements", _unknownViewableElements },
                { "failedElements", FailedElementInfo.Count },
                { "linkedModels", _linkedDocInfo.Count },
                { "durationMs", _duration.ElapsedMilliseconds }
            };
        }
    }
}
