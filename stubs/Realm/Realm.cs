// Stand-in for Realm .NET (instances, configuration, object model): objects kept in memory per
// database file, shared by every instance opened on it, and saved encrypted to that file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Realms.Schema;

namespace Realms
{
    public class Realm : IDisposable
    {
        static readonly Dictionary<string, RealmStore> Stores = new Dictionary<string, RealmStore>();

        readonly RealmStore _store;
        bool _disposed;

        internal Realm(RealmStore store)
        {
            _store = store;
        }

        RealmStore Store => _disposed ? throw new ObjectDisposedException(nameof(Realm)) : _store;

        public static Realm GetInstance(RealmConfigurationBase config = null)
        {
            config = config ?? new RealmConfiguration();
            var path = config.FullPath;
            lock (Stores)
            {
                if (!Stores.TryGetValue(path, out var store))
                {
                    Stores[path] = store = RealmStore.Open(path, config);
                }
                else if (!(store.Key ?? new byte[0]).SequenceEqual(config.EncryptionKey ?? new byte[0]))
                {
                    throw new InvalidOperationException($"Realm at {path} is already open with another encryption key.");
                }
                return new Realm(store);
            }
        }

        public static void DeleteRealm(RealmConfigurationBase config)
        {
            lock (Stores)
            {
                Stores.Remove(config.FullPath);
                File.Delete(config.FullPath);
            }
        }

        /// <summary>
        /// Host part, not Realm's: forgets the databases held in memory, as the end of the app's
        /// process does, so the next GetInstance reads its file again.
        /// </summary>
        public static void ForgetOpenStores()
        {
            lock (Stores)
            {
                Stores.Clear();
            }
        }

        public IQueryable<T> All<T>() where T : RealmObject
        {
            var store = Store;
            return new RealmResults<T>(() => store, () => store.ObjectsOf(typeof(T)).Cast<T>());
        }

        public T Find<T>(string primaryKey) where T : RealmObject => (T)Store.Find(typeof(T), primaryKey);

        public T Find<T>(long? primaryKey) where T : RealmObject => (T)Store.Find(typeof(T), primaryKey);

        /// <summary>
        /// One transaction: saved to the file when the action returns, undone when it throws.
        /// </summary>
        public void Write(Action action)
        {
            var store = Store;
            lock (store)
            {
                if (store.InWrite)
                {
                    throw new InvalidOperationException("The Realm is already in a write transaction.");
                }
                store.InWrite = true;
                try
                {
                    action();
                    store.Commit();
                }
                catch
                {
                    store.Rollback();
                    throw;
                }
                finally
                {
                    store.InWrite = false;
                }
            }
            store.RaiseCommitted();
        }

        public T Add<T>(T obj, bool update = false) where T : RealmObject
        {
            lock (Store)
            {
                Store.RequireWrite();
                return (T)Store.Manage(obj ?? throw new ArgumentNullException(nameof(obj)), update);
            }
        }

        public void Remove(RealmObject obj)
        {
            RemoveRange(new[] { obj ?? throw new ArgumentNullException(nameof(obj)) }.AsQueryable());
        }

        public void RemoveRange<T>(IQueryable<T> range) where T : RealmObject
        {
            lock (Store)
            {
                Store.RequireWrite();
                Store.Remove(range.ToList());
            }
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }

    public abstract class RealmConfigurationBase
    {
        byte[] _encryptionKey;

        internal string OptionalPath;

        /// <summary>Resolved when the configuration is made, as Realm does.</summary>
        internal string FullPath;

        public ulong SchemaVersion { get; set; }

        public byte[] EncryptionKey
        {
            get => _encryptionKey;
            set => _encryptionKey = value == null || value.Length == 64 ? value : throw new FormatException("EncryptionKey must be 64 bytes");
        }
    }

    public class RealmConfiguration : RealmConfigurationBase
    {
        public delegate void MigrationCallbackDelegate(Migration migration, ulong oldSchemaVersion);

        public RealmConfiguration(string optionalPath = null)
        {
            OptionalPath = optionalPath;
            FullPath = Path.GetFullPath(Path.Combine(Stubs.StubSettings.DataDirectory, optionalPath ?? "default.realm"));
        }

        public MigrationCallbackDelegate MigrationCallback { get; set; }
    }

    public class Migration
    {
        internal Migration(Realm newRealm)
        {
            NewRealm = newRealm;
        }

        public Realm NewRealm { get; }
    }

    /// <summary>
    /// Base of stored classes. With no weaver, the constructor fills the backing fields of get-only
    /// IList&lt;T&gt; members with empty lists and of [Backlink] IQueryable&lt;T&gt; members with live queries.
    /// </summary>
    public abstract class RealmObject
    {
        internal RealmStore Store;

        /// <summary>Set when Add(update: true) stored another object under this one's key.</summary>
        internal RealmObject ReplacedBy;

        internal RealmObject Current => ReplacedBy?.Current ?? this;

        protected RealmObject()
        {
            ObjectSchema.Of(GetType()).Initialize(this);
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoredAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class BacklinkAttribute : Attribute
    {
        public BacklinkAttribute(string propertyName)
        {
            Property = propertyName;
        }

        public string Property { get; }
    }
}

namespace Realms.Schema
{
    public static class RealmSchema
    {
        internal static readonly HashSet<Type> DefaultTypes = new HashSet<Type>();

        public static void AddDefaultTypes(IEnumerable<Type> types)
        {
            lock (DefaultTypes)
            {
                DefaultTypes.UnionWith(types);
            }
        }
    }
}
