/*
 * Queries a collection in the shared MongoDBSingleton database in three ways. One cmdlet returns a
 * single matching document as strict JSON. One returns every match as a strict JSON array. One
 * returns matches as Hashtables. Each cmdlet builds a QueryDocument from a JSON condition string,
 * or from a Hashtable in the object variant, and runs it against the collection named by
 * CollectionName. When the singleton has no server, each cmdlet throws instead of writing output.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Provider;
using System.Management.Automation.Runspaces;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.Builders;

namespace ViewAgentCommands
{
    #region Find one Object
    [Cmdlet(VerbsCommon.Find, "OneDBRecord")]
    public class FindOneCommand : PSCmdlet
    {
        #region Cmdlet Parameters
        [Parameter(Position = 0, Mandatory = true)]
        public string CollectionName
        {
            get { return collectionName; }
            set { collectionName = value; }
        }
        [Parameter(Position = 1, Mandatory = true)]
        public string Condition
        {
            get { return searchPattern; }
            set { searchPattern = value; }
        }
        #endregion
        #region Cmdlet Protected Methods
        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            MongoDBSingleton mongoDB = MongoDBSingleton.Instance;
            MongoServer server = mongoDB.Server;
            if (server != null)
            {
                MongoDatabase database = server.GetDatabase(mongoDB.MongoDBName);
                MongoCollection<BsonDocument> coll = database.GetCollection(collectionName);
                // With an empty condition no query runs and the cmdlet writes nothing.
                if (coll != null && searchPattern != string.Empty)
                {
                    // The condition is JSON parsed as a query document, e.g. {"name":"x"}; text
                    // that is not a JSON object makes Deserialize throw.
                    QueryDocument query = BsonSerializer.Deserialize<QueryDocument>(searchPattern);
                    var doc = coll.FindOne(query);

                    if (doc != null)
                    {
                        // Strict mode writes BSON-specific values in their extended-JSON form,
                        // such as an ObjectId as {"$oid": "..."}.
                        this.WriteObject(doc.ToJson(new JsonWriterSettings 
                            { OutputMode = JsonOutputMode.Strict }));
                    }
                    else
                        this.WriteObject("null");
                }
            }
            else
                throw new Exception("Error in Find-OneDBRecord Cmdlet");
        }
        #endregion
        #region Cmdlet Private fields
        private string collectionName;
        private string searchPattern;
        #endregion
    }
    #endregion
    #region Find Multiple JSONS
    [Cmdlet(VerbsCommon.Find, "DBRecords")]
    public class FindCommand : PSCmdlet
    {

        #region Cmdlet Parameters
        [Parameter(Position = 0, Mandatory = true)]
        public string CollectionName
        {
            get { return collectionName; }
            set { collectionName = value; }
        }
        [Parameter(Position = 1, Mandatory = true)]
        public string Condition
        {
            get { return searchPattern; }
            set { searchPattern = value; }
        }
        #endregion
        #region Cmdlet Protected Methods
        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            MongoDBSingleton mongoDB = MongoDBSingleton.Instance;
            MongoServer server = mongoDB.Server;
            if (server != null)
            {
                MongoDatabase database = server.GetDatabase(mongoDB.MongoDBName);
                MongoCollection<BsonDocument> coll = database.GetCollection(collectionName);
                if (coll != null && searchPattern != string.Empty)
                {
                    QueryDocument query = BsonSerializer.Deserialize<QueryDocument>(searchPattern);
                    // Find returns a lazy cursor; the query runs against the server only when
                    // ToJson enumerates it below.
                    var mc = coll.Find(query);

                    // Serializing the cursor writes all matching documents as one JSON array
                    // string, which is empty when nothing matches.
                    this.WriteObject(mc.ToJson(new JsonWriterSettings
                            { OutputMode = JsonOutputMode.Strict }));
                }
            }
            else
                throw new Exception("Error in Find-DBRecords Cmdlet");
        }
        #endregion
        #region Cmdlet Private fields
        private string collectionName;
        private string searchPattern;
        #endregion
    }
    #endregion
    #region Find and return Objects, not JSON
    [Cmdlet(VerbsCommon.Find, "DBRecordObjects", DefaultParameterSetName = "Condition")]
    public class FindCommandObject : PSCmdlet
    {
        #region Cmdlet Parameters
        [Parameter(Position = 0, Mandatory = true)]
        public string CollectionName
        {
            get { return collectionName; }
            set { collectionName = value; }
        }
        /// <summary>
        /// Condition and Hash take position 1 in parameter sets of their own, so only one of them is
        /// supplied.
        /// </summary>
        [Parameter(Position = 1, ParameterSetName = "Condition")]
        public string Condition
        {
            get { return searchPattern; }
            set { searchPattern = value; }
        }
        [Parameter(Position = 1, ParameterSetName = "Hash")]
        public Hashtable Hash
        {
            get { return searchHash; }
            set { searchHash = value; }
        }
        #endregion
        #region Cmdlet Protected Methods
        /// <summary>
        /// The results are gathered into Hashtables and not written as JSON text. A JSON Condition
        /// wins over a Hash if both are set. A missing query yields one empty Hashtable rather than
        /// an error.
        /// </summary>
        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            MongoDBSingleton mongoDB = MongoDBSingleton.Instance;
            MongoServer server = mongoDB.Server;
            if (server != null)
            {
                MongoDatabase database = server.GetDatabase(mongoDB.MongoDBName);
                MongoCollection<BsonDocument> coll = database.GetCollection(collectionName);
                if (coll != null)
                {
                    MongoCursor<BsonDocument> mc = null;
                    // A null or empty Condition falls through to the Hash branch; an empty
                    // Hashtable in Hash builds an empty query that matches every document.
                    if (searchPattern != null && searchPattern != string.Empty)
                    {
                        QueryDocument query = 
                            BsonSerializer.Deserialize<QueryDocument>(searchPattern);
                        mc = coll.Find(query);
                    }
                    else if (searchHash != null)
                    {
                        QueryDocument query = new QueryDocument(searchHash);
                        mc = coll.Find(query);
                    }
                    //No query was given
                    if (mc == null)
                    {
                        this.WriteObject(new BsonDocument().ToHashtable());
                        return;
                    }

                    // The cursor is read in full here, so every matching document is held in
                    // memory before anything is written.
                    List<Hashtable> result = new List<Hashtable>();
                    foreach (var item in mc)
                    {
                        result.Add(item.ToHashtable());
                    }

                    //Return a singleton object if there is only one record
                    if (result.Count == 1)
                        this.WriteObject(result[0]);
                    else
                        this.WriteObject(result.ToArray());
                    return;
                }
            }
            // This is reached only when the server or the collection is null, because both success
            // paths return first.
            throw new Exception("Error in Find-DBRecordObjects Cmdlet");
        }
        #endregion
        #region Cmdlet Private fields
        private string collectionName;
        private string searchPattern;
        private Hashtable searchHash;
        #endregion
    }
    #endregion
}
