/*
 * Stores named, typed values in a dictionary, each as a type tag plus an overlapping value union,
 * and lets each property carry untyped string or int attributes. Values enter through the Add
 * overloads, which fix the tag, and change through PropSet, which writes the union without
 * touching the tag. The PropGetAs getters return a value only when the tag matches and a default
 * otherwise. ExportJson writes every property as a string into a JObject. ImportJson reads one
 * back, using a caller-supplied name-to-type list to decide how to convert each JSON value and
 * whether to add or update it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;

namespace Norritec.Shared.Core {
    public class Properties {

        /// <summary>
        /// Tag kept next to each value to say which union field holds it; the Add overloads set
        /// only Bool, Int8, UInt8, Int32, UInt32, Float and String, and GetPropertyType returns
        /// None for a name that is not stored.
        /// </summary>
        public enum PropertyType {

            None = 0,
            Bool = 1,
            Int8 = 2,
            UInt8 = 3,
            Int16 = 4,
            UInt16 = 5,
            Int32 = 6,
            UInt32 = 7,
            UHex32 = 8,
            Int64 = 9,
            UInt64 = 10,
            Float = 11,
            Double = 12,
            String = 13,
            ByteArray = 14,
        }

        /// <summary>
        /// Name-to-type list handed to ImportJson: it chooses how each JSON value is converted, and
        /// a JSON property whose name is absent from it makes ImportJson throw
        /// NotSupportedException.
        /// </summary>
        public class PropertyList : Dictionary<string, PropertyType> {}

        /// <summary>
        /// Overlapping storage for one value: bool, sbyte, byte, int, uint and float all start at
        /// byte 0, so writing one overwrites the first bytes of the others and reading a different
        /// field reinterprets those bits. For example, storing 1.0f in floatValue and reading
        /// uintValue yields 0x3F800000. The tag in Property is the only record of which field is
        /// meaningful.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct ValueUnion {

            [FieldOffset(0)]
            public bool boolValue;

            [FieldOffset(0)]
            public sbyte int8Value;

            [FieldOffset(0)]
            public byte uint8Value;

            [FieldOffset(0)]
            public int intValue;

            [FieldOffset(0)]
            public uint uintValue;

            [FieldOffset(0)]
            public float floatValue;

            /// <summary>
            /// The string reference sits at offset 8, clear of the value fields, because the
            /// runtime refuses to load an explicit layout where an object reference overlaps a
            /// value field; a string and a number can therefore coexist in one union.
            /// </summary>
            [FieldOffset(8)]
            public string strValue;
        }

        /// <summary>
        /// All stored properties, keyed by name with the default case-sensitive string comparer;
        /// each name can appear once, which the Add overloads enforce by throwing on a repeat.
        /// </summary>
        protected Dictionary<string, Property> props = new Dictionary<string, Property>();

        /// <summary>
        /// One stored entry: the tag chosen by Add, the union holding the value, and a separate
        /// attribute map whose unions carry no tag at all.
        /// </summary>
        protected class Property {
            internal PropertyType propertyType;
            internal ValueUnion valueUnion;

            /// <summary>
            /// Attribute values by name; since there is no tag, the reader must know whether
            /// AttribSet stored a string or an int.
            /// </summary>
            public Dictionary<string, ValueUnion> attribs = new Dictionary<string, ValueUnion>();
        }

        public Properties() {

        }

        /// <summary>
        /// Dispatches on the runtime type of a boxed value to the matching typed Add. A double is
        /// narrowed to float. Any other type, including null, long, short or decimal, is silently
        /// not stored, so PropExist stays false for it.
        /// </summary>
        public void Add(string name, object value) {

            if (value is string) {
                this.Add(name, (string)value);
            }
            else if (value is byte) {
                this.Add(name, (byte)value);
            }
            else if (value is sbyte) {
                this.Add(name, (sbyte)value);
            }
            else if (value is int) {
                this.Add(name, (int)value);
            }
            else if (     value is uint) {
                this.Add(name, (uint)value);
            }
            else if (value is float) {
                this.Add(name, (float)value);
            }
            else if (value is double) {
                // Narrowing loses precision and range: 0.1 becomes the nearest float, and a double
                // beyond float range, such as 1e39, becomes infinity.
                this.Add(name, (float)(double)value);
            }
            else if (value is bool) {
                this.Add(name, (bool)value);
            }
        }

        /// <summary>
        /// Stores a string, except that null or empty input is ignored and text that looks like a
        /// 0x-prefixed hex number is stored as an Int32 instead. Reading such a value back with
        /// PropGetAsString gives an empty string, because the tag is Int32.
        /// </summary>
        public void Add(string name, string value) {
            if (string.IsNullOrEmpty(value))
                 { return; }

            // Needs more than three characters, so at least two characters after the prefix: "0x1"
            // stays a string while "0x1F" is tried as hex. Only a lowercase x is recognized, so
            // "0X1F" is stored as text.
            if (value.Length > 3 && value[0] == '0' && value[1] == 'x') {

                // Replace strips every occurrence of "0x", not just the prefix, so "0x10x2"
                // becomes "12" before parsing.
                var hexValue = value.Replace("0x", "");
                int number = 0;
                try {
                    // Base-16 parsing accepts up to eight digits as a 32-bit two's complement
                    // pattern, so "0x1F" gives 31 and "0xFFFFFFFF" gives -1. More digits or a
                    // non-hex character throw, and the value falls back to being stored as a
                    // string.
                    number = System.Convert.ToInt32(hexValue, 16);

                    Property p2 = new Property();
                    p2.propertyType = PropertyType.Int32;
                    p2.valueUnion.intValue = number;
                    // Because this Add runs inside the try, a duplicate name's ArgumentException
                    // is caught here too, and control falls through to the string path, whose own
                    // Add then throws it.
                    props.Add(name, p2);
                    return;
                }
                catch { }
            }

            // Reached for ordinary text and for hex-looking text that failed to parse.
            Property p = new Property();
            p.propertyType = PropertyType.String;
            p.valueUnion.strValue = value;
            props.Add(name, p);
        }

        /// <summary>
        /// Each typed Add below builds a fresh Property with its tag and value. Dictionary.Add
        /// throws ArgumentException if the name is already present, so changing an existing value
        /// has to go through PropSet.
        /// </summary>
        public void Add(string name, sbyte value) {
            Property p = new Property();
            p.propertyType = PropertyType.Int8;
            p.valueUnion.int8Value = value;
            props.Add(name, p);
        }

        public void Add(string name, byte value) {
            Property p = new Property();
            p.propertyType = PropertyType.UInt8;
            p.valueUnion.uint8Value = value;
            props.Add(name, p);
        }

        public void Add(string name, int value) {
            Property p = new Property();
            p.propertyType = PropertyType.Int32;
            p.valueUnion.intValue = value;
            props.Add(name, p);
        }

        public void Add(string name, uint value) {
            Property p = new Property();
            p.propertyType = PropertyType.UInt32;
            p.valueUnion.uintValue = value;
            props.Add(name, p);
        }

        public void Add(string name, float value) {
            Property p = new Property();
            p.propertyType = PropertyType.Float;
            p.valueUnion.floatValue = value;
            props.Add(name, p);
        }

        public void Add(string name, bool value) {
            Property p = new Property();
            p.propertyType = PropertyType.Bool;
            p.valueUnion.boolValue = value;
            props.Add(name, p);
        }

        /// <summary>
        /// Adds two float properties in order; if the second name is a duplicate, the exception
        /// leaves the first one already stored.
        /// </summary>
        public void Add(string name1, float value1, string name2, float value2) {
            this.Add(name1, value1);
            this.Add(name2, value2);
        }

        /// <summary>
        /// Only tests presence; it says nothing about the stored tag.
        /// </summary>
        public bool PropExist(string name) {
            return this.props.ContainsKey(name);
        }

        /// <summary>
        /// Each PropSet overload looks up the name with the dictionary indexer, which throws
        /// KeyNotFoundException for a missing name, so callers check PropExist first. Only the
        /// union field is written and the tag is kept. An int written into a Float property leaves
        /// the tag Float, so PropGetAsFloat then reinterprets the bits, and 1 reads back as about
        /// 1.4e-45.
        /// </summary>
        public void PropSet(string name, string value) {
            Properties.Property prop = this.props[name];
            if (prop != null) {
                // Writing the string reference leaves the numeric bytes as they were, and a
                // numeric PropSet on a String property leaves strValue untouched, so
                // PropGetAsString still returns the old text.
                prop.valueUnion.strValue = value;
            }
        }

        public void PropSet(string name, sbyte value) {
            Properties.Property prop = this.props[name];
            if (prop != null) {
                prop.valueUnion.int8Value = value;
            }
        }

        public void PropSet(string name, byte value) {
            Properties.Property prop = this.props[name];
            if (prop != null) {
                prop.valueUnion.uint8Value = value;
            }
        }


        public void PropSet(string name, int value) {
            Properties.Property prop = this.props[name];
            if (prop != null) {
                prop.valueUnion.intValue = value;
            }
        }

        public void PropSet(string name, uint value) {
            Properties.Property prop = this.props[name];
            if (prop != null) {
                prop.valueUnion.uintValue = value;
            }
        }

        public void PropSet(string name, float value) {
            Properties.Property prop = this.props[name];
            if (prop != null) {
                prop.valueUnion.floatValue = value;
            }
        }

        public void PropSet(string name, bool value) {
            Properties.Property prop = this.props[name];
            if (prop != null) {
                prop.valueUnion.boolValue = value;
            }
        }

        /// <summary>
        /// Returns the string only when the tag is exactly String; a missing name or any other tag,
        /// including an Int32 created from hex text, gives an empty string.
        /// </summary>
        public string PropGetAsString(string name) {
            Property prop;
            if (this.props.TryGetValue(name, out prop) && prop.propertyType == PropertyType.String) {
                return prop.valueUnion.strValue;
            }
            return string.Empty;
        }

        /// <summary>
        /// Same strict tag check, but the caller chooses what a miss returns.
        /// </summary>
        public string PropGetAsString(string name, string defaultValue) {
            Property prop;
            if (this.props.TryGetValue(name, out prop) && prop.propertyType == PropertyType.String) {
                return prop.valueUnion.strValue;
            }
            return defaultValue;
        }

        /// <summary>
        /// Each numeric getter returns its field only for its own tag and 0 (or false) otherwise,
        /// with no conversion between types. A value added as (uint)5 reads as 0 through
        /// PropGetAsInt, and an Int32 reads as 0 through PropGetAsFloat.
        /// </summary>
        public sbyte PropGetAsInt8(string name) {
            Property prop;
            if (this.props.TryGetValue(name, out prop) && prop.propertyType == PropertyType.Int8) {
                return prop.valueUnion.int8Value;
            }
            return 0;
        }

        public byte PropGetAsUInt8(string name) {
            Property prop;
            if (this.props.TryGetValue(name, out prop) && prop.propertyType == PropertyType.UInt8) {
                return prop.valueUnion.uint8Value;
            }
            return 0;
        }

        public int PropGetAsInt(string name) {
            Property prop;
            if (this.props.TryGetValue(name, out prop) && prop.propertyType == PropertyType.Int32) {
                return prop.valueUnion.intValue;
            }
            return 0;
        }

        public uint PropGetAsUInt(string name) {
            Property prop;
            if (this.props.TryGetValue(name, out prop) && prop.propertyType == PropertyType.UInt32) {
                return prop.valueUnion.uintValue;
            }
            return 0;
        }

        public float PropGetAsFloat(string name) {
            Property prop;
            if (this.props.TryGetValue(name, out prop) && prop.propertyType == PropertyType.Float) {
                return prop.valueUnion.floatValue;
            }
            return 0;
        }

        public bool PropGetAsBool(string name) {
            Property prop;
            if (this.props.TryGetValue(name, out prop) && prop.propertyType == PropertyType.Bool) {
                return prop.valueUnion.boolValue;
            }
            return false;
        }

        /// <summary>
        /// Boxes the stored value according to its tag, so the runtime type matches what Add
        /// received, except that a double passed to Add(object) comes back as float. Returns null
        /// only when the name is missing.
        /// </summary>
        public object PropGetAsObject(string name) {
            Property prop;
            if (this.props.TryGetValue(name, out prop)) {

                switch (prop.propertyType) {
                case PropertyType.Bool: { return prop.valueUnion.boolValue; }
                     case PropertyType.Float: { return prop.valueUnion.floatValue; }
                     case PropertyType.Int8: { return prop.valueUnion.int8Value; }
                     case PropertyType.UInt8: { return prop.valueUnion.uint8Value; }
                     case PropertyType.Int32: { return prop.valueUnion.intValue; }
                     case PropertyType.UInt32: { return prop.valueUnion.uintValue; }
                     case PropertyType.String: { return prop.valueUnion.strValue; }
                     // UHex32 is returned as uppercase hex text without prefix or padding, for
                     // example 255 as "FF".
                     case PropertyType.UHex32: { return prop.valueUnion.uintValue.ToString("X"); }
                     // Tags with no case here, such as None or Double, throw NotSupportedException
                     // rather than returning null.
                     default: { throw new NotSupportedException(); }
                };
            }
            return null;
        }

        /// <summary>
        /// Copies the keys into a new array sized to the current count, in the dictionary's
        /// enumeration order; changing the array does not affect the stored properties.
        /// </summary>
        public string[] GetAllPropertieNames() {

            string[] propertyNames = new string[this.props.Count];
            int idx = 0;
            foreach (var kp in this.props) {
                propertyNames[idx] = kp.Key;
                idx++;
            }

            return propertyNames;
        }

        /// <summary>
        /// Gives None for a missing name, which lets callers detect a missing property without an
        /// exception.
        /// </summary>
        public PropertyType GetPropertyType(string name) {
            Property prop;
            if (this.props.TryGetValue(name, out prop)) { return prop.propertyType; }
            return PropertyType.None;
        }

        /// <summary>
        /// False when either the property or the attribute is missing; this is the guard that lets
        /// the defaulting AttribGetAsString overload avoid exceptions.
        /// </summary>
        public bool AttribExist(string prop, string attribName) {
            Property propValue;
            if (!this.props.TryGetValue(prop, out propValue)) {
                return false;
            }
            return propValue.attribs.ContainsKey(attribName);
        }

        /// <summary>
        /// Creates or overwrites the attribute through the indexer, but does nothing at all when
        /// the property itself does not exist, so a property must be added before its attributes.
        /// </summary>
        public void AttribSet(string prop, string attribName, string attribValue) {
            Property propValue;
            if (!this.props.TryGetValue(prop, out propValue)) {
                return;
            }

            ValueUnion union;
            // A fresh union is all zeros, so reading intValue from an attribute set as a string
            // gives 0, and reading strValue from one set as an int gives null.
            union = new ValueUnion();
            union.strValue = attribValue;

            propValue.attribs[attribName] = union;
        }

        public void AttribSet(string prop, string attribName, int attribValue) {
            Property propValue;
            if (!this.props.TryGetValue(prop, out propValue)) {
                return;
            }

            ValueUnion union;
            union = new ValueUnion();
            union.intValue = attribValue;

            propValue.attribs[attribName] = union;
        }

        /// <summary>
        /// A missing property gives an empty string, but a missing attribute on an existing
        /// property throws KeyNotFoundException from the indexer.
        /// </summary>
        public string AttribGetAsString(string prop, string attribName) {

            Property propValue;
            if (!this.props.TryGetValue(prop, out propValue)) {
                return "";
            }

            return propValue.attribs[attribName].strValue;
        }

        /// <summary>
        /// Mirrors the string reader: 0 for a missing property, KeyNotFoundException for a missing
        /// attribute, and 0 for an attribute that was set as a string.
        /// </summary>
        public int AttribGetAsInt(string prop, string attribName) {
            Property propValue;
            if (!this.props.TryGetValue(prop, out propValue)) {
                return 0;
            }

            return propValue.attribs[attribName].intValue;
        }

        /// <summary>
        /// Checks AttribExist first, so neither a missing property nor a missing attribute throws;
        /// both return defaultValue.
        /// </summary>
        public string AttribGetAsString(string prop, string attribName, string defaultValue) {
            if (!AttribExist(prop, attribName)) {
                return defaultValue;
            }

            return AttribGetAsString(prop, attribName);
        }


        /// <summary>
        /// Writes each property as a JSON string, whatever its tag, using GetPropertyValueAsString.
        /// JObject.Add throws ArgumentException if the node already holds a key with the same name,
        /// leaving earlier properties written; otherwise the method returns true.
        /// </summary>
        public bool ExportJson(JObject node) {

            foreach (var kv in this.props) {
                // Values are written as text rather than as JSON numbers or booleans, e.g. a Float
                // 1.5 as "1.5" and a Bool as "True".
                node.Add(kv.Key, GetPropertyValueAsString(kv.Key));
            }

            return true;
        }

        /// <summary>
        /// Applies each JSON property to this object according to its entry in propertyList,
        /// updating names that already exist with PropSet and adding the rest. Returns false only
        /// for a null list; otherwise it either returns true after the loop or throws.
        /// </summary>
        public bool ImportJson(JObject node, PropertyList propertyList) {

            if (propertyList == null) {
                return false;
            }

            PropertyType pType;
            // Properties are handled in document order, so when an exception escapes, the ones
            // before it have already been applied.
            foreach (var p in node.Properties()) {

                // The expected type comes from the list, not from the JSON token, so the same JSON
                // value can be read as different types depending on the caller's list.
                if (propertyList.TryGetValue(p.Name, out pType)) {
                    // Anything thrown inside the switch, such as a failed explicit conversion of
                    // the token or an unsupported tag, is swallowed, and only that property is
                    // skipped.
                    try {
                        switch (pType) {
                        case PropertyType.Bool:
                            {
                                    if (this.PropExist(p.Name)) {
                                        // Updating keeps the existing tag: if the name was stored
                                        // earlier with another type, the new bits land in a union
                                        // whose tag still names the old type.
                                        this.PropSet(p.Name, (bool)p.Value);
                                    }
                                    else {
                                        this.Add(p.Name, (bool)p.Value);
                                    }
                                    break;
                                }
                        case PropertyType.Float:
                            {
                                    if (this.PropExist(p.Name)) {
                                        this.PropSet(p.Name, (float)p.Value);
                                    }
                                    else {
                                        this.Add(p.Name, (float)p.Value);
                                    }
                                    break;
                                }
                        case PropertyType.Int8:
                            {
                                    if (this.PropExist(p.Name)) {
                                        this.PropSet(p.Name, (sbyte)p.Value);
                                    }
                                    else {
                                        this.Add(p.Name, (sbyte)p.Value);
                                    }
                                    break;
                                }

                        case PropertyType.UInt8:
                            {
                                    if (this.PropExist(p.Name)) {
                                        this.PropSet(p.Name, (byte)p.Value);
                                    }
                                    else {
                                        this.Add(p.Name, (byte)p.Value);
                                    }
                                    break;
                                }

                        case PropertyType.Int32:
                            {
                                    if (this.PropExist(p.Name)) {
                                        this.PropSet(p.Name, (int)p.Value);
                                    }
                                    else {
                                        this.Add(p.Name, (int)p.Value);
                                    }
                                    break;
                                }
                        case PropertyType.UInt32:
                            {
                                    if (this.PropExist(p.Name)) {
                                        this.PropSet(p.Name, (uint)p.Value);
                                    }
                                    else {
                                        this.Add(p.Name, (uint)p.Value);
                                    }
                                    break;
                                }
                        case PropertyType.String:
                            {
                                    if (this.PropExist(p.Name)) {
                                        this.PropSet(p.Name, (string)p.Value);
                                    }
                                    else {
                                        // New strings go through Add(string), so a JSON value like
                                        // "0x10" for a String entry is stored as Int32 16, and an
                                        // empty or null string is not stored at all.
                                        this.Add(p.Name, (string)p.Value);
                                    }
                                    break;
                                }
                        case PropertyType.UHex32:
                            {
                                    // Accepts either 0x-prefixed hex text or a value convertible
                                    // to uint; malformed hex after the prefix becomes 0 instead of
                                    // skipping the property.
                                    uint valueToStore = 0;

                                    var value = (string)p.Value;
                                    if (value.Length > 3 && value[0] == '0' && value[1] == 'x') {
                                        string hexValue = value.Replace("0x", "");
                                        try {
                                            // Parses as unsigned, so "0xFFFFFFFF" gives 4294967295
                                            // here, whereas Add(string) would store -1.
                                            valueToStore = System.Convert.ToUInt32(hexValue, 16);
                                        }
                                        catch { valueToStore = 0; }
                                    }
                                    else {
                                        valueToStore = (uint)p.Value;
                                    }

                                    if (this.PropExist(p.Name)) {
                                        this.PropSet(p.Name, valueToStore);
                                    }
                                    else {
                                        // The uint overloads are used, so a new entry gets the
                                        // UInt32 tag rather than UHex32 and is exported as decimal
                                        // text.
                                        this.Add(p.Name, valueToStore);
                                    }
                                    break;
                                }


                        // These tags throw inside the try, so the outer catch turns them into a
                        // silent skip of that property.
                        case PropertyType.ByteArray:
                        case PropertyType.Int16:
                        case PropertyType.UInt16:
                        case PropertyType.Int64:
                        case PropertyType.UInt64:
                        case PropertyType.Double: {
                                    throw new NotSupportedException();
                                }
                        // A None entry in the list accepts the property but stores nothing.
                        case PropertyType.None: { break; }
                        }
                    }
                    catch (System.Exception) {
                        continue;
                    }
                }
                else {
                    // A JSON name absent from propertyList is thrown outside the try, so it aborts
                    // the whole import instead of being skipped.
                    throw new NotSupportedException();
                }

            }

            return true;

        }

        /// <summary>
        /// Formats a stored value for ExportJson; a missing name gives an empty string and an
        /// unhandled tag throws NotSupportedException.
        /// </summary>
        private string GetPropertyValueAsString(string name) {
            Property prop;
            if (!this.props.TryGetValue(name, out prop)) {
                return string.Empty;
            }

            switch (prop.propertyType) {
            case PropertyType.Bool: {
                        // bool.ToString gives "True" or "False" with a capital letter.
                        return prop.valueUnion.boolValue.ToString();
                    }
            case PropertyType.Float: {
                        // Invariant culture keeps a dot as the decimal separator, so 1.5 is
                        // written "1.5" regardless of the thread's culture.
                        return prop.valueUnion.floatValue.ToString(CultureInfo.InvariantCulture);
                    }
            case PropertyType.Int8: {
                        return prop.valueUnion.int8Value.ToString(CultureInfo.InvariantCulture);
                    }
            case PropertyType.UInt8: {
                        return prop.valueUnion.uint8Value.ToString();
                    }
            case PropertyType.Int32: {
                        return prop.valueUnion.intValue.ToString(CultureInfo.InvariantCulture);
                    }
            case PropertyType.UInt32: {
                        return prop.valueUnion.uintValue.ToString();
                    }
            case PropertyType.String: {
                        // Returned as stored; Add never stores null or empty text, but PropSet can
                        // put null here.
                        return prop.valueUnion.strValue;
                    }

            case PropertyType.UHex32: {

                        return prop.valueUnion.uintValue.ToString("X");
                    }

            default: {
                        throw new NotSupportedException();
                    }
            }
        }
    }


    /// <summary>
    /// Shared string constants; each constant's value equals its identifier.
    /// </summary>
    public class PropertiesDefine {
        public const string Name = "Name";
        public const string ID = "ID";
    }
}
