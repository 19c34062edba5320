// Stand-in for Realm .NET (storage): the objects of one database file by type and primary key,
// transactions, and the file itself (JSON, AES-encrypted with an HMAC so a wrong key fails to open).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Realms.Schema;

namespace Realms
{
    /// <summary>
    /// The persisted members of a stored class: value, reference and list properties, and the
    /// primary key. Lock the store around every use of its objects.
    /// </summary>
    internal class ObjectSchema
    {
        static readonly ConcurrentDictionary<Type, ObjectSchema> Cache = new ConcurrentDictionary<Type, ObjectSchema>();

        readonly List<Action<RealmObject>> _initializers = new List<Action<RealmObject>>();

        internal readonly PropertyInfo Key;
        internal readonly PropertyInfo[] Persisted, Links, Lists;
        internal readonly string[] Names;

        internal static ObjectSchema Of(Type type) => Cache.GetOrAdd(type, t => new ObjectSchema(t));

        internal static bool IsList(PropertyInfo p) => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(IList<>);

        ObjectSchema(Type type)
        {
            var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0).ToArray();
            foreach (var p in props.Where(p => !p.CanWrite))
            {
                var field = p.DeclaringType.GetField($"<{p.Name}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                var backlink = p.GetCustomAttribute<BacklinkAttribute>();
                if (field == null || !p.PropertyType.IsGenericType)
                {
                    continue;
                }
                var itemType = p.PropertyType.GetGenericArguments()[0];
                if (backlink != null)
                {
                    var results = typeof(RealmResults<>).MakeGenericType(itemType);
                    var child = itemType.GetProperty(backlink.Property);
                    _initializers.Add(o => field.SetValue(o, Activator.CreateInstance(results, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { o, child }, null)));
                }
                else if (IsList(p))
                {
                    _initializers.Add(o => field.SetValue(o, Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType))));
                }
            }
            Persisted = props.Where(p => (p.CanWrite || IsList(p)) && !typeof(IQueryable).IsAssignableFrom(p.PropertyType)
                && !p.IsDefined(typeof(IgnoredAttribute)) && !p.IsDefined(typeof(BacklinkAttribute))).ToArray();
            Key = Persisted.FirstOrDefault(p => p.IsDefined(typeof(PrimaryKeyAttribute)));
            Links = Persisted.Where(p => typeof(RealmObject).IsAssignableFrom(p.PropertyType)).ToArray();
            Lists = Persisted.Where(IsList).ToArray();
            Names = Persisted.Select(p => p.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        internal void Initialize(RealmObject obj) => _initializers.ForEach(i => i(obj));

        internal IEnumerable<RealmObject> Linked(RealmObject obj) =>
            Links.Select(p => p.GetValue(obj)).Concat(Lists.SelectMany(p => ((IEnumerable)p.GetValue(obj) ?? new object[0]).Cast<object>())).OfType<RealmObject>();
    }

    internal class RealmStore
    {
        static readonly object NullKey = new object();
        static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

        readonly string _path;
        Dictionary<Type, List<RealmObject>> _objects = new Dictionary<Type, List<RealmObject>>();
        readonly Dictionary<Type, Dictionary<object, RealmObject>> _keys = new Dictionary<Type, Dictionary<object, RealmObject>>();
        string _committed;
        Dictionary<Type, RealmObject[]> _committedObjects = new Dictionary<Type, RealmObject[]>();
        ulong _schemaVersion;

        internal readonly byte[] Key;
        internal bool InWrite;
        /// <summary>Changes on every commit and rollback, so cached query results know they are stale.</summary>
        internal int Stamp;
        internal event Action Committed;

        RealmStore(string path, byte[] key)
        {
            _path = path;
            Key = key;
        }

        /// <summary>
        /// Loads the file if there is one, runs the migration callback inside an implicit write when
        /// the configuration's schema version is higher, and saves the result.
        /// </summary>
        internal static RealmStore Open(string path, RealmConfigurationBase config)
        {
            var store = new RealmStore(path, config.EncryptionKey);
            if (File.Exists(path))
            {
                var json = Parse(Encoding.UTF8.GetString(Decrypt(File.ReadAllBytes(path), config.EncryptionKey)));
                var oldVersion = (ulong)json["version"];
                if (oldVersion > config.SchemaVersion)
                {
                    throw new InvalidOperationException($"Realm at {path} has schema version {oldVersion}, higher than {config.SchemaVersion}.");
                }
                var objects = new Dictionary<Type, RealmObject[]>();
                foreach (var entry in ((JObject)json["schema"]).Properties())
                {
                    var type = ResolveType(entry.Name);
                    if (oldVersion == config.SchemaVersion && (type == null || !entry.Value.ToObject<string[]>().SequenceEqual(ObjectSchema.Of(type).Names)))
                    {
                        throw new InvalidOperationException($"Migration is required for {entry.Name}: the schema changed without a higher SchemaVersion.");
                    }
                    if (type != null)
                    {
                        objects[type] = json["objects"][entry.Name].Select(_ => (RealmObject)Activator.CreateInstance(type, true)).ToArray();
                    }
                }
                store.Apply(json, objects);
                var migrate = (config as RealmConfiguration)?.MigrationCallback;
                if (oldVersion < config.SchemaVersion && migrate != null)
                {
                    store.InWrite = true;
                    migrate(new Migration(new Realm(store)), oldVersion);
                    store.InWrite = false;
                }
            }
            store._schemaVersion = config.SchemaVersion;
            store.Commit();
            return store;
        }

        static JObject Parse(string text) => JObject.Load(new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None });

        static Type ResolveType(string name)
        {
            lock (RealmSchema.DefaultTypes)
            {
                return RealmSchema.DefaultTypes.FirstOrDefault(t => t.FullName == name)
                    ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null);
            }
        }

        internal IEnumerable<RealmObject> ObjectsOf(Type type) => _objects.TryGetValue(type, out var list) ? list : Enumerable.Empty<RealmObject>();

        Dictionary<object, RealmObject> KeysOf(Type type) => _keys.TryGetValue(type, out var keys) ? keys : _keys[type] = new Dictionary<object, RealmObject>();

        static object NormalizeKey(object key) => key == null ? NullKey : key is string ? key : Convert.ToInt64(key);

        internal RealmObject Find(Type type, object key)
        {
            lock (this)
            {
                return KeysOf(type).TryGetValue(NormalizeKey(key), out var obj) ? obj : null;
            }
        }

        internal void RequireWrite()
        {
            if (!InWrite)
            {
                throw new InvalidOperationException("Cannot modify managed objects outside a write transaction.");
            }
        }

        /// <summary>
        /// Makes obj and the unmanaged objects it references managed. With update an object already
        /// stored under the same key is replaced by obj, and references to it are moved to obj.
        /// </summary>
        internal RealmObject Manage(RealmObject obj, bool update)
        {
            if (obj.Store == this)
            {
                return obj;
            }
            if (obj.Store != null)
            {
                throw new InvalidOperationException("The object is managed by another Realm.");
            }
            var type = obj.GetType();
            var schema = ObjectSchema.Of(type);
            RealmObject old = null;
            if (schema.Key != null)
            {
                var key = NormalizeKey(schema.Key.GetValue(obj));
                if (KeysOf(type).TryGetValue(key, out old) && !update)
                {
                    throw new InvalidOperationException($"A {type.Name} with primary key '{schema.Key.GetValue(obj)}' already exists.");
                }
                KeysOf(type)[key] = obj;
            }
            if (!_objects.TryGetValue(type, out var list))
            {
                _objects[type] = list = new List<RealmObject>();
            }
            obj.Store = this;
            obj.ReplacedBy = null;
            if (old != null)
            {
                list[list.IndexOf(old)] = obj;
                old.Store = null;
                old.ReplacedBy = obj;
                Relink(new Dictionary<RealmObject, RealmObject> { [old] = obj });
            }
            else
            {
                list.Add(obj);
            }
            foreach (var linked in ResolveLinks(obj).Where(o => o.Store != this).ToList())
            {
                Manage(linked, update);
            }
            return obj;
        }

        /// <summary>
        /// Moves obj's references from replaced objects to their current ones, then lists all it refers to.
        /// </summary>
        static IEnumerable<RealmObject> ResolveLinks(RealmObject obj)
        {
            var schema = ObjectSchema.Of(obj.GetType());
            foreach (var p in schema.Links)
            {
                if (p.GetValue(obj) is RealmObject target && target.ReplacedBy != null)
                {
                    p.SetValue(obj, target.Current);
                }
            }
            return schema.Linked(obj);
        }

        internal void Remove(IEnumerable<RealmObject> objects)
        {
            var removed = new Dictionary<RealmObject, RealmObject>();
            foreach (var obj in objects)
            {
                if (obj.Store != this)
                {
                    throw new InvalidOperationException("Cannot remove an object that is not managed by this Realm.");
                }
                removed[obj] = null;
                var key = ObjectSchema.Of(obj.GetType()).Key;
                if (key != null)
                {
                    KeysOf(obj.GetType()).Remove(NormalizeKey(key.GetValue(obj)));
                }
            }
            foreach (var list in _objects.Values)
            {
                list.RemoveAll(removed.ContainsKey);
            }
            foreach (var obj in removed.Keys)
            {
                obj.Store = null;
            }
            Relink(removed);
        }

        /// <summary>
        /// Points stored references and list items at their replacement, or drops them (null).
        /// </summary>
        void Relink(Dictionary<RealmObject, RealmObject> map)
        {
            foreach (var obj in _objects.Values.SelectMany(l => l))
            {
                var schema = ObjectSchema.Of(obj.GetType());
                foreach (var p in schema.Links)
                {
                    if (p.GetValue(obj) is RealmObject target && map.TryGetValue(target, out var replacement))
                    {
                        p.SetValue(obj, replacement);
                    }
                }
                foreach (var list in schema.Lists.Select(p => p.GetValue(obj)).OfType<IList>())
                {
                    for (var i = list.Count - 1; i >= 0; i--)
                    {
                        if (list[i] is RealmObject target && map.TryGetValue(target, out var replacement))
                        {
                            if (replacement == null)
                            {
                                list.RemoveAt(i);
                            }
                            else
                            {
                                list[i] = replacement;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Manages objects attached to stored ones during the transaction (for example items appended
        /// to a stored list), then saves the file.
        /// </summary>
        internal void Commit()
        {
            foreach (var obj in _objects.Values.SelectMany(l => l).ToList())
            {
                foreach (var linked in ResolveLinks(obj).Where(o => o.Store == null).ToList())
                {
                    Manage(linked, true);
                }
            }
            var json = Serialize();
            File.WriteAllBytes(_path, Encrypt(Encoding.UTF8.GetBytes(json), Key));
            _committed = json;
            _committedObjects = _objects.ToDictionary(e => e.Key, e => e.Value.ToArray());
            Stamp++;
        }

        internal void Rollback()
        {
            Apply(Parse(_committed), _committedObjects);
            Stamp++;
        }

        internal void RaiseCommitted() => Committed?.Invoke();

        string Serialize()
        {
            var index = _objects.Values.SelectMany(l => l.Select((o, i) => new { o, i })).ToDictionary(e => e.o, e => e.i);
            var text = new StringWriter();
            using (var w = new JsonTextWriter(text))
            {
                void Write(object value)
                {
                    if (value is RealmObject r && index.TryGetValue(r, out var i))
                    {
                        w.WriteStartArray();
                        w.WriteValue(r.GetType().FullName);
                        w.WriteValue(i);
                        w.WriteEndArray();
                    }
                    else
                    {
                        w.WriteValue(value is RealmObject ? null : value is Enum ? Convert.ToInt64(value) : value);
                    }
                }
                w.WriteStartObject();
                w.WritePropertyName("version");
                w.WriteValue(_schemaVersion);
                w.WritePropertyName("schema");
                JObject.FromObject(_objects.Keys.ToDictionary(t => t.FullName, t => ObjectSchema.Of(t).Names)).WriteTo(w);
                w.WritePropertyName("objects");
                w.WriteStartObject();
                foreach (var entry in _objects)
                {
                    w.WritePropertyName(entry.Key.FullName);
                    w.WriteStartArray();
                    foreach (var obj in entry.Value)
                    {
                        w.WriteStartObject();
                        foreach (var p in ObjectSchema.Of(entry.Key).Persisted)
                        {
                            w.WritePropertyName(p.Name);
                            if (ObjectSchema.IsList(p))
                            {
                                w.WriteStartArray();
                                foreach (var item in (IEnumerable)p.GetValue(obj) ?? new object[0])
                                {
                                    Write(item);
                                }
                                w.WriteEndArray();
                            }
                            else
                            {
                                Write(p.GetValue(obj));
                            }
                        }
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                }
                w.WriteEndObject();
                w.WriteEndObject();
            }
            return text.ToString();
        }

        /// <summary>
        /// Makes exactly the given objects the stored ones and sets their properties from json;
        /// used to load the file and to undo a transaction on the same instances.
        /// </summary>
        void Apply(JObject json, Dictionary<Type, RealmObject[]> objects)
        {
            foreach (var obj in _objects.Values.SelectMany(l => l))
            {
                obj.Store = null;
            }
            _objects = objects.ToDictionary(e => e.Key, e => e.Value.ToList());
            _keys.Clear();
            var byName = objects.ToDictionary(e => e.Key.FullName, e => e.Value);
            object Decode(JToken token, Type type)
            {
                if (token.Type == JTokenType.Null)
                {
                    return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
                }
                if (typeof(RealmObject).IsAssignableFrom(type))
                {
                    return byName.TryGetValue((string)token[0], out var targets) ? targets[(int)token[1]] : null;
                }
                return token.ToObject(type, Serializer);
            }
            foreach (var entry in objects)
            {
                var schema = ObjectSchema.Of(entry.Key);
                var rows = (JArray)json["objects"][entry.Key.FullName];
                for (var i = 0; i < entry.Value.Length; i++)
                {
                    var obj = entry.Value[i];
                    obj.Store = this;
                    obj.ReplacedBy = null;
                    var row = (JObject)rows[i];
                    foreach (var p in schema.Persisted.Where(p => row.ContainsKey(p.Name)))
                    {
                        if (ObjectSchema.IsList(p))
                        {
                            var list = (IList)p.GetValue(obj);
                            if (list == null)
                            {
                                p.SetValue(obj, list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(p.PropertyType.GetGenericArguments())));
                            }
                            list.Clear();
                            foreach (var item in row[p.Name])
                            {
                                list.Add(Decode(item, p.PropertyType.GetGenericArguments()[0]));
                            }
                        }
                        else
                        {
                            p.SetValue(obj, Decode(row[p.Name], p.PropertyType));
                        }
                    }
                    if (schema.Key != null)
                    {
                        KeysOf(entry.Key)[NormalizeKey(schema.Key.GetValue(obj))] = obj;
                    }
                }
            }
        }

        static byte[] Encrypt(byte[] plain, byte[] key)
        {
            if (key == null)
            {
                return plain;
            }
            using (var aes = Aes.Create())
            using (var hmac = new HMACSHA256(key.Skip(32).ToArray()))
            {
                aes.Key = key.Take(32).ToArray();
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                using (var file = new MemoryStream())
                {
                    var cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    file.Write(aes.IV, 0, 16);
                    file.Write(cipher, 0, cipher.Length);
                    file.Write(hmac.ComputeHash(file.ToArray()), 0, 32);
                    return file.ToArray();
                }
            }
        }

        static byte[] Decrypt(byte[] data, byte[] key)
        {
            if (key == null)
            {
                return data;
            }
            using (var aes = Aes.Create())
            using (var hmac = new HMACSHA256(key.Skip(32).ToArray()))
            {
                if (data.Length < 48 || !hmac.ComputeHash(data, 0, data.Length - 32).SequenceEqual(new ArraySegment<byte>(data, data.Length - 32, 32)))
                {
                    throw new IOException("Realm file decryption failed: wrong encryption key or damaged file.");
                }
                aes.Key = key.Take(32).ToArray();
                aes.IV = data.Take(16).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, 16, data.Length - 48);
                }
            }
        }
    }
}
