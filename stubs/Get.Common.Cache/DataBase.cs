// Stand-in for Get.Common.Cache, the key-value cache over a LiteDB file that the plug-in keeps its
// state in. Written from the plug-in's calls. LiteDB stores one document per key; the value is
// kept as JSON with its type names, so a value with an interface-typed member comes back whole.
using System;
using System.Collections.Generic;
using System.Linq;
using LiteDB;
using Newtonsoft.Json;

namespace Get.Common.Cache
{
    public class DataBase : IDisposable
    {
        private readonly LiteDatabase _db;

        public DataBase(string path)
        {
            _db = new LiteDatabase(new ConnectionString { Filename = path, Connection = ConnectionType.Direct });
        }

        public LiteDatabaseCollection<TKey, TValue> CreateNewCollection<TKey, TValue>(string name)
        {
            return new LiteDatabaseCollection<TKey, TValue>(_db.GetCollection(name));
        }

        public void Dispose()
        {
            _db.Dispose();
        }
    }

    /// <summary>Values by key in one LiteDB collection; safe to use from several threads.</summary>
    public class LiteDatabaseCollection<TKey, TValue>
    {
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
        private readonly ILiteCollection<BsonDocument> _collection;
        private readonly object _lock = new object();

        internal LiteDatabaseCollection(ILiteCollection<BsonDocument> collection)
        {
            _collection = collection;
        }

        private static BsonValue Key(TKey key) => new BsonValue(key);

        private static TValue Value(BsonDocument document) =>
            JsonConvert.DeserializeObject<TValue>(document["Value"].AsString, JsonSettings);

        public void AddOrUpdate(TKey key, TValue value)
        {
            var document = new BsonDocument
            {
                ["_id"] = Key(key),
                ["Value"] = JsonConvert.SerializeObject(value, typeof(TValue), JsonSettings)
            };
            lock (_lock) _collection.Upsert(document);
        }

        public bool TryGetById(TKey key, out TValue value)
        {
            BsonDocument document;
            lock (_lock) document = _collection.FindById(Key(key));
            value = document == null ? default(TValue) : Value(document);
            return document != null;
        }

        public TValue GetById(TKey key)
        {
            if (!TryGetById(key, out var value))
                throw new KeyNotFoundException($"No entry with key {key}.");
            return value;
        }

        public bool Contains(TKey key)
        {
            lock (_lock) return _collection.FindById(Key(key)) != null;
        }

        public bool Remove(TKey key)
        {
            lock (_lock) return _collection.Delete(Key(key));
        }

        public void RemoveAll()
        {
            lock (_lock) _collection.DeleteAll();
        }

        public List<TValue> GetAllEntities()
        {
            lock (_lock) return _collection.FindAll().ToList().Select(Value).ToList();
        }
    }
}
