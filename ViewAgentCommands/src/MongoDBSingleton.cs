/*
 * Holds the single MongoServer connection and the database settings shared by every cmdlet. The
 * static readonly instance is built once, on first access to the class. Its constructor opens the
 * server from a fixed connection string, so all cmdlets reuse one server object.
 */
using System.Management.Automation;
using System.Management.Automation.Provider;
using System.Management.Automation.Runspaces;
using MongoDB.Bson;
using MongoDB.Driver;

namespace ViewAgentCommands
{
    public sealed class MongoDBSingleton
    {
        /// <summary>
        /// safe=true makes the driver wait for the server to acknowledge each write, so writes
        /// report errors and results.
        /// </summary>
        private static readonly string connectionString = 
            "mongodb://localhost/?safe=true";
        private static readonly string mongoDBName = "NV4VBase";
        /// <summary>
        /// Because this is false, UpdateCommand writes its result with default JSON settings
        /// instead of strict mode.
        /// </summary>
        private static readonly bool strictJSONMode = false;

        private static readonly MongoDBSingleton instance = new MongoDBSingleton();
        public int test;
        MongoDBSingleton()
        {
            server = MongoServer.Create(MongoDBSingleton.connectionString);
        }
        public static MongoDBSingleton Instance
        {
            get { return instance; }
        }
        public MongoServer Server
        {
            get { return server; }
        }
        public string MongoDBName
        {
            get { return MongoDBSingleton.mongoDBName; }
        }
        public bool JSONStrictMode
        {
            get { return MongoDBSingleton.strictJSONMode; }
        }
        private MongoServer server;
    }
}
