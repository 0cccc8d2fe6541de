// Stand-in for Revit's API: extensible storage (schemas, entities, DataStorage elements), holding
// each entity's fields on the element inside the open transaction.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    public class Schema
    {
        static readonly Dictionary<Guid, Schema> Registry = new();
        internal readonly Dictionary<string, Type> Fields = new();
        internal Schema(Guid guid, string name) { GUID = guid; SchemaName = name; }
        public Guid GUID { get; }
        public string SchemaName { get; }
        public static Schema Lookup(Guid guid) { lock (Registry) return Registry.TryGetValue(guid, out var s) ? s : null; }
        internal static Schema Register(Schema s) { lock (Registry) { if (Registry.ContainsKey(s.GUID)) throw new Autodesk.Revit.Exceptions.ArgumentException("A schema with this GUID already exists."); Registry[s.GUID] = s; } return s; }
    }

    public class SchemaBuilder
    {
        readonly Guid _guid;
        readonly Dictionary<string, Type> _fields = new();
        string _name;
        public SchemaBuilder(Guid guid) { _guid = guid; }
        public SchemaBuilder SetSchemaName(string name) { _name = name; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;
        public SchemaBuilder AddSimpleField(string name, Type type) { _fields[name] = type; return this; }
        public Schema Finish()
        {
            var s = new Schema(_guid, _name);
            foreach (var f in _fields) s.Fields[f.Key] = f.Value;
            return Schema.Register(s);
        }
    }

    public class Entity
    {
        internal readonly Dictionary<string, object> Values = new();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        public void Set<T>(string field, T value)
        {
            if (Schema == null || !Schema.Fields.TryGetValue(field, out var t) || t != typeof(T))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The field is not in the schema: " + field);
            Values[field] = value;
        }
        public T Get<T>(string field)
        {
            if (Schema == null || !Schema.Fields.ContainsKey(field))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The field is not in the schema: " + field);
            return Values.TryGetValue(field, out var v) ? (T)v : default;
        }
        internal Entity Copy() { var e = new Entity(Schema); foreach (var kv in Values) e.Values[kv.Key] = kv.Value; return e; }
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.ExtensibleStorage;

    public partial class Element
    {
        Dictionary<Guid, Entity> _entities = new();

        public Entity GetEntity(Schema schema) =>
            schema != null && _entities.TryGetValue(schema.GUID, out var e) ? e.Copy() : new Entity();

        public void SetEntity(Entity entity)
        {
            var next = new Dictionary<Guid, Entity>(_entities) { [entity.Schema.GUID] = entity.Copy() };
            Change(_entities, v => _entities = v, next);
        }
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class DataStorage : Element
    {
        public DataStorage(Document doc) : base(doc) { }
        public static DataStorage Create(Document doc) { doc.Modify(); return doc.Add(new DataStorage(doc)); }
    }
}
