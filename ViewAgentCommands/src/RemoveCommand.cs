/*
 * Deletes every record of the named collection that matches a query built from either the
 * Condition JSON string or the Hash table. When both are empty no query is built and nothing is
 * removed; a missing collection also ends quietly, while a missing server handle throws. Nothing
 * is written to the pipeline.
 */
using System;
using System.Collections;
using System.Management.Automation;
using System.Management.Automation.Provider;
using System.Management.Automation.Runspaces;
using MongoDB.Driver;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace ViewAgentCommands
{
    [Cmdlet(VerbsCommon.Remove, "DBRecords", DefaultParameterSetName = "Condition")]
    public class RemoveCommand : PSCmdlet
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
            get { return hash; }
            set { hash = value; }
        }

        #endregion
        #region Cmdlet Protected Methods
        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            // The server handle and database name come from the shared singleton, not from
            // parameters.
            MongoDBSingleton mongoDB = MongoDBSingleton.Instance;
            MongoServer server = mongoDB.Server;
            if (server != null)
            {
                MongoDatabase database = server.GetDatabase(mongoDB.MongoDBName);
                MongoCollection<BsonDocument> coll = database.GetCollection(collectionName);
                if (coll != null)
                {
                    QueryDocument query = null;
                    // A missing query deletes nothing, so an empty Hashtable or string cannot
                    // remove every record.
                    if (searchPattern != null && searchPattern != string.Empty)
                    {
                        // Malformed JSON throws; the text {} is not empty, so it passes and gives
                        // an empty query, which matches every record.
                        query = BsonSerializer.Deserialize<QueryDocument>(searchPattern);
                    }
                    else if(hash != null && hash.Count > 0)
                    {
                        // Each key becomes a query field; e.g. @{status='old'} removes all records
                        // whose status is old.
                        query = new QueryDocument(hash);
                    }
                    // The driver's result of Remove is dropped, so the caller gets no count of
                    // removed records.
                    if (query != null)
                        coll.Remove(query);
                }
            }
            else
                throw new Exception("Error in Remove-DBRecords Cmdlet");
        }
        #endregion
        #region Cmdlet Private fields
        private string collectionName;
        private string searchPattern;
        private Hashtable hash;
        #endregion
    }
}
