/*
 * Resolves Condition into a query and Value into an update document, then has the driver's
 * FindAndModify change at most one record of the named collection in the singleton's database.
 * Condition is unwrapped from a PSObject and must then be a JSON string or a Hashtable; anything
 * else throws. A missing server handle throws, while a missing collection or an empty Value ends
 * the call quietly. Nothing is written to the pipeline in any case.
 */
using System;
using System.Collections;
using System.Management.Automation;
using System.Management.Automation.Provider;
using System.Management.Automation.Runspaces;
using MongoDB.Driver;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver.Builders;

namespace ViewAgentCommands
{
    /// <summary>
    /// Applies one update through FindAndModify and writes nothing back.
    /// </summary>
    [Cmdlet("FindAndModify", "DBRecords")]
    public class FindAndModifyCommand : PSCmdlet
    {
        #region Cmdlet Parameters
        [Parameter(Position = 0, Mandatory = true)]
        public string CollectionName
        {
            get { return collectionName; }
            set { collectionName = value; }
        }
        [Parameter(Position = 1, Mandatory = true)]
        public object Condition
        {
            get { return condition; }
            set { condition = value; }
        }
        [Parameter(Position = 2, Mandatory = true)]
        public string Value
        {
            get { return value; }
            set { this.value = value; }
        }
        [Parameter(Position = 3, Mandatory = false)]
        public SwitchParameter SetMode
        {
            get { return setMode; }
            set { setMode = value; }
        }
        #endregion
        #region Cmdlet Protected Methods
        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            // Every cmdlet shares this one handle, so the database name comes from the singleton
            // rather than from a parameter.
            MongoDBSingleton mongoDB = MongoDBSingleton.Instance;
            MongoServer server = mongoDB.Server;
            if (server != null)
            {
                MongoDatabase database = server.GetDatabase(mongoDB.MongoDBName);
                MongoCollection<BsonDocument> coll = database.GetCollection(collectionName);
                // An empty Value or a missing collection skips the update without an error, unlike
                // Update-DBRecord.
                if (coll != null && value != string.Empty)
                {
                    QueryDocument query = null;
                    if (condition is PSObject)
                    {
                        // The field itself is overwritten with the base object, so the type tests
                        // below see the Hashtable or string inside.
                        condition = ((PSObject)condition).BaseObject;
                    }
                    if (condition is string)
                    {
                        // Malformed JSON throws out of the cmdlet before any update is built.
                        query = BsonSerializer.Deserialize<QueryDocument>((string)condition);
                    }
                    else if (condition is Hashtable)
                    {
                        // Each Hashtable key becomes a field of the query, e.g. @{name='a'}
                        // matches records whose name is a.
                        query = new QueryDocument((Hashtable)condition);
                    }
                    else
                        throw new Exception("Error in FindAndModify-DBRecord Cmdlet. Condition must be a JSON string or a Hashtable");

                    UpdateDocument updateDoc;
                    // The -SetMode rule matches Update-DBRecord: Value fields are wrapped in $set;
                    // otherwise Value is a full update document.
                    if (setMode)
                    {
                        // Value must parse as a JSON object; e.g. '{"state":"done"}' becomes
                        // {"$set":{"state":"done"}}.
                        BsonDocument updateDocument = BsonSerializer.Deserialize<BsonDocument>(value);
                        updateDoc = new UpdateDocument
                        {
                            {
                                "$set",updateDocument
                            }
                        };


                    }
                    else
                        updateDoc = BsonSerializer.Deserialize<UpdateDocument>(value);

                    // With no sort order, which of several matches is modified is up to the
                    // server.
                    IMongoSortBy sort = SortBy.Null;
                    

                    // FindAndModify changes one record at most, and its returned result is
                    // discarded.
                    coll.FindAndModify(query, sort, updateDoc);
                          
                }
                // Returning here keeps the throw below for the case of no server handle only.
                return;
            }
            else
                throw new Exception("Error in FindAndModify-DBRecord Cmdlet. Connection to MongoDB has broken");
        }
        #endregion
        #region Cmdlet Private fields
        private string collectionName;
        /// <summary>
        /// Holds the raw parameter until ProcessRecord replaces it with the unwrapped object.
        /// </summary>
        private object condition;
        private string value;
        /// <summary>
        /// SwitchParameter and bool convert to each other implicitly, so a plain bool field backs
        /// the switch.
        /// </summary>
        private bool setMode;
        #endregion
    }
}
