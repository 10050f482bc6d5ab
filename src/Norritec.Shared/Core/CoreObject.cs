/*
 * Gives every runtime object a tree position through its TreeNode base and a private
 * named-property store, and forwards all property work to that store. The PropSet overloads add
 * the name when it is absent and overwrite it otherwise, so callers can use them without first
 * calling PropAdd. The PropGetAs methods, the name listing, the type query and the JSON import and
 * export all return what the Properties store returns. A JObject read by ImportPropertiesJson can
 * later be written back out by ExportPropertiesJson.
 */
using System;
using System.IO.Compression;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Norritec.Shared.Core.Tree;

namespace Norritec.Shared.Core
{
    /// <summary>
    /// The root of the hierarchy of all runtime objects. Serves to save/load.
    /// </summary>
    public class CoreObject : Norritec.Shared.Core.Tree.TreeNode<CoreObject>
    {
        /// <summary>
        /// This is the only holder of this object's property values, and every public property
        /// method goes through it. It is created with the object, so it is never null here.
        /// </summary>
        private Properties properties = new Properties();

        protected readonly object PropertyValueLock = new object();

        public CoreObject()
        {
        }

        public bool PropExist(string name)
        {
            return properties.PropExist(name);
        }

        /// <summary>
        /// Adds two float properties in one call, name1 first and then name2. Unlike PropSet, it
        /// goes straight to Add without checking whether either name already exists.
        /// </summary>
        public void PropAdd(string name1, float value1, string name2, float value2)
        {
            properties.Add(name1, value1);
            properties.Add(name2, value2);
        }

        public void PropAdd(string name, string value)
        {
            properties.Add(name, value);
        }

        public void PropAdd(string name, int value)
        {
            properties.Add(name, value);
        }

        /// <summary>
        /// Every PropSet overload works the same way: it calls PropExist first and then picks
        /// PropSet or Add. So PropSet("Mode", "on") on a new object adds "Mode", and a second call
        /// with "off" replaces its value.
        /// </summary>
        public void PropSet(string name, string value)
        {
            if (PropExist(name))
            {
                properties.PropSet(name, value);
            }
            else
            {
                properties.Add(name, value);
            }
        }

        public void PropSet(string name, byte value)
        {
            if (PropExist(name))
            {
                properties.PropSet(name, value);
            }
            else
            {
                properties.Add(name, value);
            }
        }

        public void PropSet(string name, sbyte value)
        {
            if (PropExist(name))
            {
                properties.PropSet(name, value);
            }
            else
            {
                properties.Add(name, value);
            }
        }

        public void PropSet(string name, int value)
        {
            if (PropExist(name))
            {
                properties.PropSet(name, value);
            }
            else
            {
                properties.Add(name, value);
            }
        }

        public void PropSet(string name, UInt32 value)
        {
            if (PropExist(name))
            {
                properties.PropSet(name, value);
            }
            else
            {
                properties.Add(name, value);
            }
        }

        public void PropSet(string name, float value)
        {
            if (PropExist(name))
            {
                properties.PropSet(name, value);
            }
            else
            {
                properties.Add(name, value);
            }
        }

        public void PropSet(string name, bool value)
        {
            if (PropExist(name))
            {
                properties.PropSet(name, value);
            }
            else
            {
                properties.Add(name, value);
            }
        }

        public string PropGetAsString(string name)
        {
            return properties.PropGetAsString(name);
        }

        /// <summary>
        /// Despite the Int8 name, the value comes back widened to int. PropGetAsUInt8 below
        /// likewise returns a UInt32.
        /// </summary>
        public int PropGetAsInt8(string name)
        {
            return properties.PropGetAsInt8(name);
        }

        public UInt32 PropGetAsUInt8(string name)
        {
            return properties.PropGetAsUInt8(name);
        }


        public int PropGetAsInt(string name)
        {
            return properties.PropGetAsInt(name);
        }

        public UInt32 PropGetAsUInt(string name)
        {
            return properties.PropGetAsUInt(name);
        }

        public float PropGetAsFloat(string name)
        {
            return properties.PropGetAsFloat(name);
        }

        public bool PropGetAsBool(string name)
        {
            return properties.PropGetAsBool(name);
        }

        public object PropGetAsObject(string name)
        {
            return properties.PropGetAsObject(name);
        }

        /// <summary>
        /// Passes the store's name array straight through, so the array comes from Properties.
        /// </summary>
        public string[] GetPropertiesAsArray()
        {
            return properties.GetAllPropertieNames();
        }

        public Properties.PropertyType GetPropertyType(string name)
        {
            return properties.GetPropertyType(name);
        }

        public bool ExportPropertiesJson(JObject node)
        {
            return properties.ExportJson(node);
        }

        /// <summary>
        /// propertyList defaults to null and is handed unchanged to the store's ImportJson along
        /// with the node.
        /// </summary>
        public bool ImportPropertiesJson(JObject node, Properties.PropertyList propertyList = null)
        {
            return properties.ImportJson(node, propertyList);
        }
    }
}
