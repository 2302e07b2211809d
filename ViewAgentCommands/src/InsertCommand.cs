/*
 * Saves one document into a collection of the shared MongoDBSingleton database and writes back the
 * document's id as JSON. Value may be a JSON string or a Hashtable, and is unwrapped first when it
 * arrives as a PSObject. Both forms become a BsonDocument before the save.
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
    [Cmdlet("Insert", "DBRecord")]
    public class InsertCommand : PSCmdlet
    {
        #region Cmdlet Parameters
        [Parameter(Position = 0, Mandatory = true)]
        public string CollectionName
        {
            get { return collectionName; }
            set { collectionName = value; }
        }
        [Parameter(Position = 1, Mandatory = true)]
        public object Value
        {
            get { return value; }
            set { this.value = value; }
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
                if (coll != null)
                {
                    if (value != null)
                    {
                        BsonDocument document = null;
                        // Only a JSON string or a Hashtable, also wrapped in a PSObject, is
                        // accepted; any other type is an error.
                        if (value is PSObject)
                        {
                            // The field itself is overwritten with the unwrapped object, so the
                            // type tests below see the plain string or Hashtable.
                            value = ((PSObject)value).BaseObject;
                        }
                        if (value is string)
                        {
                            // The string must be a single JSON object; an array or malformed text
                            // makes Deserialize throw.
                            document = BsonSerializer.Deserialize<BsonDocument>((string)value);
                        }
                        else if (value is Hashtable)
                        {
                            document = new BsonDocument((Hashtable)value);
                        }
                        else
                            throw new Exception("Error in Insert-DBRecord Cmdlet. Value must be a JSON string or a Hashtable");

                        // Save inserts the document when no stored document has the same _id, and
                        // otherwise replaces the stored one.
                        coll.Save(document);

                        // Reading the id relies on the document holding an _id element after Save;
                        // for an ObjectId the string is its hex form.
                        string id = document.GetElement("_id").Value.ToString();
                        // The id is wrapped as {"$oid": "<id>"}, built as a BsonString, so the
                        // output looks like extended JSON even when the stored _id is not an
                        // ObjectId.
                        BsonDocument output = new BsonDocument("$oid",new BsonString(id));
                        this.WriteObject(output.ToJson());
                    }

                }
                else
                    throw new Exception(string.Format("Error in Insert-DBRecord Cmdlet. Can't find {0} collection", collectionName));

            }
            else
                throw new Exception("Error in Insert-DBRecord Cmdlet. Connection to MongoDB has broken");
        }
        #endregion
        #region Cmdlet Private fields
        private string collectionName;
        private object value;
        #endregion
    }
}
