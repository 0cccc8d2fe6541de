// Stand-in for Revit's API: extensible storage (schemas, entities kept on elements), the
// project information element that carries the model's own entities, and DataStorage elements.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public }

    /// <summary>A schema: its GUID and simple fields. Schemas live for the session, by GUID.</summary>
    public class Schema
    {
        static readonly Dictionary<Guid, Schema> Registry = new();
        internal Schema(Guid guid, Dictionary<string, Type> fields) { GUID = guid; Fields = fields; }
        public Guid GUID { get; }
        internal Dictionary<string, Type> Fields { get; }

        public static Schema Lookup(Guid guid) { lock (Registry) return Registry.TryGetValue(guid, out var s) ? s : null; }

        internal static Schema Register(Schema s)
        {
            lock (Registry)
            {
                if (Registry.ContainsKey(s.GUID)) throw new Autodesk.Revit.Exceptions.ArgumentException("A schema with this GUID already exists.");
                Registry[s.GUID] = s;
                return s;
            }
        }
    }

    public class SchemaBuilder
    {
        readonly Guid _guid;
        readonly Dictionary<string, Type> _fields = new();
        public SchemaBuilder(Guid guid) { _guid = guid; }
        public SchemaBuilder SetSchemaName(string name) => this;
        public SchemaBuilder SetDocumentation(string text) => this;
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;
        public void AddSimpleField(string name, Type type) => _fields[name] = type;
        public Schema Finish() => Schema.Register(new Schema(_guid, new Dictionary<string, Type>(_fields)));
    }

    /// <summary>Values of a schema's fields; an entity made without a schema is invalid.</summary>
    public class Entity
    {
        readonly Dictionary<string, object> _values = new();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;

        public void Set<T>(string field, T value)
        {
            if (Schema == null || !Schema.Fields.TryGetValue(field, out var t) || !t.IsAssignableFrom(typeof(T)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The field " + field + " is not in the schema or has another type.");
            _values[field] = value;
        }

        public T Get<T>(string field)
        {
            if (Schema == null || !Schema.Fields.ContainsKey(field))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The field " + field + " is not in the schema.");
            return _values.TryGetValue(field, out var v) ? (T)v : default;
        }
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.ExtensibleStorage;

    public partial class Element
    {
        readonly Dictionary<Guid, Entity> _entities = new();

        /// <summary>The element's entity of the schema, or an invalid entity when it has none.</summary>
        public Entity GetEntity(Schema schema) => _entities.TryGetValue(schema.GUID, out var e) ? e : new Entity();

        public void SetEntity(Entity entity)
        {
            _entities.TryGetValue(entity.Schema.GUID, out var old);
            Change(old, v => { if (v == null) _entities.Remove(entity.Schema.GUID); else _entities[entity.Schema.GUID] = v; }, entity);
        }
    }

    public partial class ProjectInfo : Element
    {
        public ProjectInfo(Document doc) : base(doc) { }
    }

    public partial class Document
    {
        /// <summary>The model's project information element (whoever builds the model adds it).</summary>
        public ProjectInfo ProjectInformation => Elements.OfType<ProjectInfo>().FirstOrDefault();
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>An element that only carries entities (no category, not shown in any view).</summary>
    public class DataStorage : Element
    {
        public DataStorage(Document doc) : base(doc) { }
        public static DataStorage Create(Document doc) { doc.Modify(); return doc.Add(new DataStorage(doc)); }
    }
}
