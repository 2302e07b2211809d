/*
 * Updates documents in a collection of the shared MongoDBSingleton database and writes the write
 * result as JSON. The match condition may be a JSON string or a Hashtable. The update is either a
 * full update document or, with SetMode, a plain field map wrapped in $set. Output uses strict
 * JSON only when the singleton's JSONStrictMode is on.
 */
using System;
using System.Collections;
using System.Management.Automation;
using System.Management.Automation.Provider;
using System.Management.Automation.Runspaces;
using MongoDB.Driver;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver.Wrappers;
using MongoDB.Bson.IO;

namespace ViewAgentCommands
{
    [Cmdlet(VerbsData.Update, "DBRecord")]
    public class UpdateCommand : PSCmdlet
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
            MongoDBSingleton mongoDB = MongoDBSingleton.Instance;
            MongoServer server = mongoDB.Server;
            if (server != null)
            {
                MongoDatabase database = server.GetDatabase(mongoDB.MongoDBName);
                MongoCollection<BsonDocument> coll = database.GetCollection(collectionName);
                // An empty Value skips the update and raises the same "can't find collection"
                // exception that a null collection raises.
                if (coll != null && value != string.Empty)
                {
                    QueryDocument query = null;
                    // Condition may be a JSON string or a Hashtable, also wrapped in a PSObject;
                    // any other type is an error.
                    if (condition is PSObject)
                    {
                        // The field is overwritten with the unwrapped base object, so the string
                        // and Hashtable tests below can match.
                        condition = ((PSObject)condition).BaseObject;
                    }
                    if (condition is string)
                    {
                        query = BsonSerializer.Deserialize<QueryDocument>((string)condition);
                    }
                    else if (condition is Hashtable)
                    {
                        query = new QueryDocument((Hashtable)condition);
                    }
                    else
                        throw new Exception("Error in Update-DBRecord Cmdlet. Condition must be a JSON string or a Hashtable");
                    
                    UpdateDocument updateDoc;
                    // With SetMode, Value {"state":"done"} becomes {"$set":{"state":"done"}},
                    // which changes only that field and leaves the rest of each matched document
                    // as it was.
                    if (setMode)
                    {
                        BsonDocument updateDocument = BsonSerializer.Deserialize<BsonDocument>(value);
                        updateDoc = new UpdateDocument{
                            {
                                "$set",updateDocument
                            }
                        };
                        
                           
                    }
                    else
                        updateDoc = BsonSerializer.Deserialize<UpdateDocument>(value);

                    // Update with no flags changes only the first document that matches the query.
                    var result = coll.Update(query, updateDoc);

                    // JSONStrictMode is a fixed false in the singleton, so the default ToJson
                    // branch is the one taken.
                    if (mongoDB.JSONStrictMode)
                    {
                        this.WriteObject(result.ToJson(new JsonWriterSettings
                        {
                            OutputMode = JsonOutputMode.Strict
                        }));
                    }
                    else
                        this.WriteObject(result.ToJson());


                }
                else
                    throw new Exception(string.Format("Error in Update-DBRecord Cmdlet. Can't find {0} collection", collectionName));

            }
            else
                throw new Exception("Error in Update-DBRecord Cmdlet. Connection to MongoDB has broken");
        }
        #endregion
        #region Cmdlet Private fields
        private string collectionName;
        private object condition;
        private string value;
        private bool setMode;
        #endregion
    }
}
