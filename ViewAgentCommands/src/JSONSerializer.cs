/*
 * Serializes an object to JSON text with a recursion counter: a PSObject is unwrapped to its base
 * object, arrays are written by hand with each element serialized one level deeper, enums become
 * their quoted names, and anything else goes to JavaScriptSerializer. Once the level passes the
 * limit, the value's ToString text is written as a JSON string instead. Callers pass the starting
 * level, so the depth allowed depends on both it and the limit.
 */
using System;
using System.Web.Script.Serialization;
using System.Management.Automation;
using MongoDB.Bson;

namespace ViewAgentCommands
{
    /// <summary>
    /// Writes arrays by hand and passes other objects to JavaScriptSerializer, bounded by a
    /// recursion limit.
    /// </summary>
    public class JSONSerializer
    {
        #region Constructors
        public JSONSerializer()
        {
        }

        /// <summary>
        /// No check is made on the value; a limit below the caller's starting level turns even the
        /// top-level value into its ToString text.
        /// </summary>
        public JSONSerializer(int maxRecursionLevel)
        {
            this.maxRecursionLevel = maxRecursionLevel;
        }
        #endregion
        #region Cmdlet Public Methods
        public string SerializeObject(object obj, Type objectType, int currentLevel)
        {
            // Past the limit, the object's ToString text is emitted as a JSON string, so deep
            // structure is flattened rather than recursed.
            if (currentLevel > maxRecursionLevel)
                return obj.ToString().ToJson();
            // The test uses the passed type, not the object's own, so a PSObject passed as
            // typeof(object) is not unwrapped.
            if (objectType.Equals(typeof(PSObject)))
            {
                PSObject pSObject = obj as PSObject;
                if (pSObject == null)
                {
                    return "null";
                }
                obj = pSObject.BaseObject;
                // The type is taken again from the base object so a wrapped array still reaches
                // the array branch.
                objectType = obj.GetType();
            }
            if (objectType.IsArray)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("[");
                if (obj != null)
                {
                    bool first = true;
                    foreach (object item in (Array)obj)
                    {
                        if (item != null)
                        {
                            if (first)
                            {
                                first = false;
                            }
                            else
                            {
                                sb.Append(", ");
                            }
                            // E.g. object[]{1, new int[]{2}} at level 1 gives [1, [2]]: 1 goes to
                            // JavaScriptSerializer and the inner array is handled at level 2.
                            sb.Append(this.SerializeObject(item, item.GetType(), currentLevel + 1));
                        }
                        else
                        {
                            // Null entries stay in place as null, and first is cleared so the next
                            // entry gets its separator.
                            sb.Append(first ? "null" : ", null");
                            first = false;
                        }
                    }
                }
                sb.Append("]");
                return sb.ToString();
             }
            // Enums are written as their names in quotes, not as numbers.
            if (objectType.IsEnum)
                return this.ProcessAsStringObject(obj);

            //else treat this as object with possibly subobjects
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Nesting inside this call is handled by JavaScriptSerializer alone, outside the level
            // counter.
            return serializer.Serialize(obj);
        }
        /// <summary>
        /// Boolean counts as numeric here; Char, SByte and the unsigned types do not.
        /// </summary>
        internal bool IsNumericType(Type typ)
        {
            if (typ.IsArray)
                return false;
            switch (Type.GetTypeCode(typ))
            {
                case TypeCode.Boolean:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;
                default:
                    return false;
            }
        }
        #endregion
        #region Cmdlet Private Methods
        private string ProcessAsNumericObject(object obj)
        {
            if (obj == null)
            {
                // A null number becomes the quoted string undefined, not a bare JSON value.
                return "undefined".ToJson();
            }
            return obj.ToString();
        }
        private string ProcessAsStringObject(object obj)
        {
            if (obj == null)
            {
                return "".ToJson();
            }
            return obj.ToString().ToJson();
        }
        private string ProcessAsBooleanObject(object obj)
        {
            if (obj == null)
            {
                return "null".ToJson();
            }
            return ((bool)obj).ToJson();
        }
        #endregion
        #region Private fields
        private int maxRecursionLevel = 4;
        #endregion
    }
}
