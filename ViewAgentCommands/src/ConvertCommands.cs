/*
 * Turns JSON text into PowerShell Hashtables and turns Hashtables, string lists and plain strings
 * back into JSON, using the MongoDB BSON types as the go-between. Each cmdlet works alone: it
 * reads its Value parameter in ProcessRecord, converts it, and writes one result object to the
 * pipeline. JSON-to-Hashtable parsing tries a single document first and falls back to an array of
 * documents. Hashtable-to-JSON output strips any "_id" key from every document it emits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Provider;
using System.Management.Automation.Runspaces;
using System.Web.Script.Serialization;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;


namespace ViewAgentCommands
{
    #region Convert From JSON To Hashtable
    [Cmdlet(VerbsData.Convert, "JSONToHash")]
    public class ConvertJSONToHashCommand : PSCmdlet
    {
        #region Cmdlet Parameters
        [Parameter(Position = 0)]
        public string Value
        {
            get { return value; }
            set { this.value = value; }
        }
        #endregion
        #region Cmdlet Protected Methods
        protected override void ProcessRecord()
        {
            base.ProcessRecord();

            BsonDocument result;
            try
            {
                // BsonDocument.Parse reads one JSON object; a top-level array such as
                // [{a:1},{b:2}] makes it throw, which sends control through the catch to the array
                // path below.
                result = BsonDocument.Parse(value);
                if (result != null)
                {
                    this.WriteObject(result.ToHashtable());
                }
                else
                    this.WriteObject(new BsonDocument().ToHashtable());
                // Returning here keeps text that parsed as one document from being parsed a second
                // time as an array.
                return;
            }
            catch { this.WriteDebug(" Parsing as hashtable failed!"); }
            // If the text is neither an object nor an array of objects, this throws out of the
            // cmdlet, because nothing here catches it.
            BsonDocument[] array = BsonSerializer.Deserialize<BsonDocument[]>(value);

            List<Hashtable> hashList = new List<Hashtable>();
            foreach (BsonDocument document in array)
            {
                // Null entries, such as a JSON null inside the array, are skipped, so the result
                // can hold fewer Hashtables than the input array has elements.
                if (document != null)
                {
                    hashList.Add(document.ToHashtable());
                }
            }
            // The whole array goes out as one pipeline object rather than one object per
            // Hashtable.
            this.WriteObject(hashList.ToArray());
        }
        #endregion
        #region Cmdlet Private fields
        private string value;
        #endregion
    }
    #endregion
    #region Convert from an array to JSON Array
    [Cmdlet(VerbsData.Convert, "ArrayToJSON")]
    public class ConvertArrayToJSONCommand : PSCmdlet
    {
        [Parameter(Position = 0)]
        public List<string> Value { get; set; }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();

            if (Value != null)
            {
                // Each string becomes a BsonString element, so the list "a","b" yields a
                // two-element JSON array of strings.
                BsonArray arr = new BsonArray(Value);
                this.WriteObject(arr.ToJson());
            }
            else
                this.WriteObject(new BsonArray().ToJson());
        }
    }
    #endregion
    #region Convert Hashtable to JSON
    [Cmdlet(VerbsData.Convert, "HashToJSON")]
    public class ConvertHashToJSONCommand : PSCmdlet
    {
        #region Cmdlet Parameters
        [Parameter(Position = 0)]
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
            object obj = this.value;
            // A value bound from a script may arrive wrapped in a PSObject, and the type tests
            // below only work on the unwrapped base object.
            if (obj is PSObject)
            {
                obj = ((PSObject)obj).BaseObject;
            }
            if (obj is Hashtable)
            {
                this.WriteObject(this.ConvertHashtableToJson(obj as Hashtable));
                return;
            }
            // Hashtable[] is tested before object[], but through array covariance both reach the
            // same method; any other type falls through and writes nothing.
            if (obj is Hashtable[])
            {
                this.WriteObject(this.ConvertHashtableArrayToJson(obj as Hashtable[]));
                return;
            }
            if (obj is object[])
            {
                this.WriteObject(this.ConvertHashtableArrayToJson(obj as object[]));
                return;
            }
        }
        /// <summary>
        /// Convert Hashtable into JSON
        /// </summary>
        private string ConvertHashtableToJson(Hashtable hash)
        {
            BsonDocument bsonDocument = null;
            if (hash == null)
            {
                bsonDocument = new BsonDocument();
            }
            else
            {
                bsonDocument = new BsonDocument(hash);
            }
            // The "_id" key is dropped so that the JSON never carries a database id; Remove does
            // nothing when the key is absent.
            bsonDocument.Remove("_id");
            return bsonDocument.ToJson();
        }
        /// <summary>
        /// Convert Hashtable array into JSON array
        /// </summary>
        private string ConvertHashtableArrayToJson(object[] hashArray)
        {
            if (hashArray == null || hashArray.Length == 0)
            {
                // A null or empty array returns the literal "[]" without building any documents.
                return "[]";
            }
            
            List<BsonDocument> docList = new List<BsonDocument>();
            foreach (object obj in hashArray)
            {
                object baseObject = obj;
                if (obj != null)
                {
                    BsonDocument document = null;
                    if (obj is PSObject)
                    {
                        baseObject = ((PSObject)obj).BaseObject;
                    }
                    // Elements that are not Hashtables, after PSObject unwrapping, are dropped, so
                    // @(@{a=1}, 'x') produces a one-element JSON array.
                    if (baseObject is Hashtable)
                    {
                        document = new BsonDocument(baseObject as Hashtable);
                        document.Remove("_id");
                        docList.Add(document);
                    }
                }
            }
            return docList.ToJson();
        }
        #endregion 
        #region Cmdlet Private fields
        private object value;
        #endregion
    }
    #endregion
    #region Convert string to json
    [Cmdlet(VerbsData.Convert, "StringToJSON")]
    public class ConvertStringToJSONCommand : PSCmdlet
    {
        [Parameter(Position=0)]
        public string Value { get; set; }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();

            // A null Value becomes the empty string, and ToJson emits a quoted, escaped JSON
            // string literal.
            BsonString bs = (Value == null) ? new BsonString("") : new BsonString(Value);

            this.WriteObject(bs.ToJson());
        }

    }
    #endregion
}
