// Stand-in for the legacy MongoDB C# driver API (MongoServer, MongoDatabase, MongoCollection,
// MongoCursor, QueryDocument, UpdateDocument, SortBy), which is not served here. Only the members that
// the project calls, each handing the work on to MongoDB.Driver 2.30.
using System.Collections;
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.Serializers;

namespace MongoDB.Driver
{
    public class MongoServer
    {
        private readonly MongoClient client;

        private MongoServer(string connectionString)
        {
            client = new MongoClient(connectionString);
        }

        public static MongoServer Create(string connectionString) => new MongoServer(connectionString);

        public MongoDatabase GetDatabase(string databaseName) => new MongoDatabase(client.GetDatabase(databaseName));
    }

    public class MongoDatabase
    {
        private readonly IMongoDatabase database;

        internal MongoDatabase(IMongoDatabase database)
        {
            this.database = database;
        }

        public MongoCollection<BsonDocument> GetCollection(string collectionName) =>
            new MongoCollection<BsonDocument>(database, collectionName);
    }

    public class MongoCollection<TDefaultDocument> where TDefaultDocument : BsonDocument
    {
        private readonly IMongoDatabase database;
        private readonly string name;
        private readonly IMongoCollection<BsonDocument> collection;

        internal MongoCollection(IMongoDatabase database, string name)
        {
            this.database = database;
            this.name = name;
            collection = database.GetCollection<BsonDocument>(name);
        }

        private static BsonDocument Filter(QueryDocument query) => query ?? new BsonDocument();

        private static bool IsReplacement(BsonDocument update) =>
            update.ElementCount == 0 || !update.GetElement(0).Name.StartsWith("$");

        public TDefaultDocument FindOne(QueryDocument query) =>
            (TDefaultDocument)collection.Find(Filter(query)).Limit(1).FirstOrDefault();

        public MongoCursor<TDefaultDocument> Find(QueryDocument query) =>
            new MongoCursor<TDefaultDocument>(collection.Find(Filter(query)));

        // Inserts a document without _id, leaving the new _id in it; replaces or inserts one with _id.
        public void Save(TDefaultDocument document)
        {
            if (document.Contains("_id"))
                collection.ReplaceOne(new BsonDocument("_id", document["_id"]), document, new ReplaceOptions { IsUpsert = true });
            else
                collection.InsertOne(document);
        }

        // Changes the first match only.
        public WriteConcernResult Update(QueryDocument query, UpdateDocument update)
        {
            long matched = IsReplacement(update)
                ? collection.ReplaceOne(Filter(query), update).MatchedCount
                : collection.UpdateOne(Filter(query), update).MatchedCount;
            return new WriteConcernResult(new BsonDocument
            {
                { "ok", 1 }, { "n", (int)matched }, { "updatedExisting", matched > 0 }
            });
        }

        public void Remove(QueryDocument query)
        {
            collection.DeleteMany(Filter(query));
        }

        public void Drop()
        {
            database.DropCollection(name);
        }

        // One match at most; SortBy.Null leaves the order to the server.
        public void FindAndModify(QueryDocument query, IMongoSortBy sortBy, UpdateDocument update)
        {
            var sort = (BsonDocument)sortBy;
            if (IsReplacement(update))
                collection.FindOneAndReplace(Filter(query), update, new FindOneAndReplaceOptions<BsonDocument> { Sort = sort });
            else
                collection.FindOneAndUpdate(Filter(query), update, new FindOneAndUpdateOptions<BsonDocument> { Sort = sort });
        }
    }

    /// <summary>
    /// A lazy query: enumerating it runs the query; serialized, it is the JSON array of its matches.
    /// </summary>
    public class MongoCursor<TDocument> : IEnumerable<TDocument> where TDocument : BsonDocument
    {
        private readonly IFindFluent<BsonDocument, BsonDocument> find;

        internal MongoCursor(IFindFluent<BsonDocument, BsonDocument> find)
        {
            this.find = find;
        }

        public IEnumerator<TDocument> GetEnumerator()
        {
            foreach (BsonDocument document in find.ToEnumerable())
                yield return (TDocument)document;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IMongoSortBy
    {
    }

    [BsonSerializer(typeof(BsonDocumentSubclassSerializer<QueryDocument>))]
    public class QueryDocument : BsonDocument
    {
        public QueryDocument()
        {
        }

        public QueryDocument(IDictionary dictionary) : base(dictionary)
        {
        }
    }

    [BsonSerializer(typeof(BsonDocumentSubclassSerializer<UpdateDocument>))]
    public class UpdateDocument : BsonDocument
    {
    }

    /// <summary>
    /// Reads and writes a subclass of BsonDocument as the document it is.
    /// </summary>
    internal class BsonDocumentSubclassSerializer<TDocument> : SerializerBase<TDocument> where TDocument : BsonDocument, new()
    {
        public override TDocument Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
        {
            var document = new TDocument();
            document.AddRange(BsonDocumentSerializer.Instance.Deserialize(context));
            return document;
        }

        public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, TDocument value)
        {
            BsonDocumentSerializer.Instance.Serialize(context, new BsonDocument(value.Elements));
        }
    }
}

namespace MongoDB.Driver.Builders
{
    public static class SortBy
    {
        public static IMongoSortBy Null => null;
    }
}

namespace MongoDB.Driver.Wrappers
{
    /// <summary>
    /// Marks the namespace that the project's using lines name; nothing in it is called.
    /// </summary>
    internal static class Namespace
    {
    }
}
