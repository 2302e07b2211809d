/*
 * Drops a named collection from the database held by the shared MongoDBSingleton. If that object
 * has no server, nothing happens and no error is raised.
 */
using System.Management.Automation;
using System.Management.Automation.Provider;
using System.Management.Automation.Runspaces;
using MongoDB.Driver;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace ViewAgentCommands
{
    [Cmdlet("Drop", "Collection")]
    public class DropCollectionCommand : PSCmdlet
    {
        #region Cmdlet Parameters
        [Parameter(Position = 0, Mandatory = true)]
        public string CollectionName
        {
            get { return collectionName; }
            set { collectionName = value; }
        }
        #endregion
        #region Cmdlet Protected Methods
        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            // The singleton supplies both the open server and the database name, so this cmdlet
            // targets the same database as the find, insert and update cmdlets.
            MongoDBSingleton mongoDB = MongoDBSingleton.Instance;
            MongoServer server = mongoDB.Server;
            if (server != null)
            {
                MongoDatabase database = server.GetDatabase(mongoDB.MongoDBName);
                MongoCollection<BsonDocument> collection = database.GetCollection(collectionName);
                if (collection != null)
                {
                    // Drop removes the collection together with all its documents and indexes.
                    collection.Drop();
                }
            }
        }
        #endregion
        #region Cmdlet Private fields
        private string collectionName;
        #endregion
    }
}
