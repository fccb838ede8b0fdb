/*
 * Holds a string-keyed bag of values that can be read and written as dynamic members, through an
 * indexer, or as a dictionary. Every write goes through the indexer setter, which turns Json.NET
 * tokens into plain values: objects become nested Records, arrays become ArrayLists and scalars
 * are unwrapped. A key can hold one value or a list of them. AddValue, AddValues and SetValues
 * merge, append or replace values under a key. GetValues and GetFirstValue read such a key back as
 * a list or as a single value, and Copy rebuilds a record from those same helpers.
 */
using System;
using System.Dynamic;
using System.Collections.Generic;
using System.Collections;
using Newtonsoft.Json.Linq;
namespace mideDor
{
    /// <summary>
    /// 在动态类中模拟ado.net对象
    /// </summary>
    public class Record : DynamicObject, IEquatable<Record>, Nancy.IHideObjectMembers
        ,IEnumerable<string>,IDictionary<string,object>
    {
        /// <summary>
        /// The comparer is chosen once, when each instance is created, so key lookups ignore case
        /// unless the static configuration asks for case-sensitive keys.
        /// </summary>
        private readonly IDictionary<string, object> dictionary = new Dictionary<string,object>(Nancy.StaticConfiguration.CaseSensitive ? StringComparer.InvariantCulture : StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Each read builds a new instance, so callers never share one mutable empty record.
        /// </summary>
        public static Record Empty
        {
            get { return new Record(); }
        }

        public static Record Create(IDictionary<string,object> values)
        {
            var record = new Record();
            // Values are copied through the indexer so that any Json.NET tokens are converted on
            // the way in.
            foreach (var k in values.Keys)
            {
                record[k] = values[k];
            }

            return record;
        }
        
        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            this[binder.Name] = value;
            return true;
        }

        /// <summary>
        /// Always returns true with null for an unknown name, so reading a missing dynamic member
        /// yields null instead of throwing.
        /// </summary>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            if (!this.dictionary.TryGetValue(binder.Name, out result))
                result = null;
            return true;
        }

        public override IEnumerable<string> GetDynamicMemberNames()
        {
            return this.dictionary.Keys;
        }

        /// <summary>
        /// Plain enumeration yields only the keys; the key/value pairs are reachable only through
        /// the explicit IEnumerable of KeyValuePair implementation.
        /// </summary>
        public IEnumerator<string> GetEnumerator()
        {
            return this.dictionary.Keys.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.dictionary.Keys.GetEnumerator();
        }

        public dynamic this[string name]
        {
            get
            {
                dynamic result;
                // A missing key reads as null; a key stored with null reads the same, but
                // ContainsKey tells the two apart.
                if (!this.dictionary.TryGetValue(name, out result))
                    result = null;
                return result;
            }
            set
            {
                this.dictionary[name] = ToValue(value);
            }
        }

        dynamic ToValue(dynamic value)
        {
            // Conversion is recursive: each element of a JArray is passed back through ToValue, so
            // an array of objects becomes an ArrayList of Records.
            if (value is JObject)
                return ((JObject)value).ToObject<Record>();

            if (value is JArray)
            {
                ArrayList list = new ArrayList();
                foreach (var item in value)
                {
                    list.Add(ToValue(item));
                }

                return list;
            }

            if (value is JValue)
            {
                return ((JValue)value).Value;
            }

            return value;
        }
        
        #region Equality
        public bool Equals(Record other)
        {
            if (other == null)
            {
                return false;
            }

            // Dictionary does not override Equals, so the inner dictionaries are compared by
            // reference.
            return ReferenceEquals(this, other) || Equals(other.dictionary, this.dictionary);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The exact-type check makes an instance of a derived type unequal to a plain Record.
            return obj.GetType() == typeof(Record) && Equals((Record)obj);
        }

        IEnumerator<KeyValuePair<string, object>> IEnumerable<KeyValuePair<string, object>>.GetEnumerator()
        {
            return this.dictionary.GetEnumerator();
        }

        public override int GetHashCode()
        {
            return (this.dictionary != null ? this.dictionary.GetHashCode() : 0);
        }
        #endregion Equality

        #region IDictionary<string,dynamic> Implementation

        /// <summary>
        /// Unlike Dictionary.Add, an existing key is overwritten rather than rejected, and the
        /// value is converted by ToValue.
        /// </summary>
        public void Add(string key, object value)
        {
            this[key] = value;
        }

        public void Add(KeyValuePair<string, object> item)
        {
            this[item.Key] = item.Value;
        }

        public bool ContainsKey(string key)
        {
            return dictionary.ContainsKey(key);
        }

        public ICollection<string> Keys { get { return this.dictionary.Keys; } }

        public bool TryGetValue(string key, out object value)
        {
            return dictionary.TryGetValue(key, out value);
        }

        public void Clear()
        {
            dictionary.Clear();
        }

        public int Count { get { return dictionary.Count; } }

        /// <summary>
        /// The pair matches only when both the key and the stored value are equal.
        /// </summary>
        public bool Contains(KeyValuePair<string, object> item)
        {
            var dynamicItem = GetDynamicKeyValuePair(item);
            return dictionary.Contains(dynamicItem);
        }

        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            dictionary.CopyTo(array, arrayIndex);
        }

        public bool IsReadOnly { get { return false; } }

        public bool Remove(string key)
        {
            return dictionary.Remove(key);
        }

        public bool Remove(KeyValuePair<string, object> item)
        {
            var dynamicItem = GetDynamicKeyValuePair(item);
            return ((ICollection<KeyValuePair<string, object>>)dictionary).Remove(dynamicItem);
        }

        public ICollection<object> Values { get { return dictionary.Values; } }
        #endregion IDictionary<string,dynamic> Implementation
                
        private static KeyValuePair<string, object> GetDynamicKeyValuePair(
           KeyValuePair<string, object> item)
        {
            return new KeyValuePair<string, object>(item.Key, item.Value);
        }
        
        /// <summary>
        /// The result uses the default case-sensitive comparer and holds the same value objects, so
        /// stored lists are shared rather than cloned.
        /// </summary>
        public Dictionary<string,object> ToDictionary()
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            foreach (var p in this.dictionary)
            {
                d.Add(p.Key, p.Value);
            }

            return d;
        }

        
        /// <summary>
        /// Merges a value into a key. For example, if "tag" holds "a", adding "b" stores an
        /// ArrayList ["a","b"], while adding "a" again leaves it unchanged. A missing or null key
        /// simply takes the value.
        /// </summary>
        public void AddValue(string key, object value)
        {            
            dynamic currentValue = this[key];
            if (currentValue == null)
            {
                this[key] = value;
                return;
            }

            var val = ToValue(value);
            if (currentValue is System.Collections.IList)
            {
                
                if (! ((System.Collections.IList)currentValue).Contains(val))
                {
                    // This mutates the list already stored under the key, so the change is visible
                    // to anyone holding that list.
                    currentValue.Add(val);
                }
            }
            else
            {
                if ( !currentValue.Equals(val))
                {
                    var list = new ArrayList();
                    list.Add(currentValue);
                    list.Add(val);
                    this[key] = list;
                }
            }
        }

        public void AddValues(string key, System.Collections.IList values)
        {
            // An empty list still leaves the key present, with a null value.
            if (values.Count > 0)
            {
                foreach (var val in values)
                {
                    AddValue(key, val);
                }
            }
            else
            {
                this[key] = null;
            }
        }

        public void SetValues(string key, IList values)
        {
            // Clearing first makes the following AddValue calls replace rather than merge with the
            // old content.
            this[key] = null;
            AddValues(key, values);
        }
        
        /// <summary>
        /// Enumerating the record yields its keys, and each value is rebuilt from a fresh list. A
        /// one-element list therefore comes back as a bare value, repeated list entries collapse,
        /// and nested Records are shared, not cloned.
        /// </summary>
        internal Record Copy()
        {
            var rep = new Record();
            foreach (var key in this)
            {
                rep.AddValues(key, this.GetValues(key));
            }

            return rep;
        }

        internal void RenameField(string oldKey, string newKey)
        {
            if (ContainsKey(oldKey))
            {
                this[newKey] = this[oldKey];
                Remove(oldKey);
            }
            else
            {
                // When the source key is absent, the target key is removed too, so the target ends
                // up mirroring the missing source.
                Remove(newKey);
            }
        }

        /// <summary>
        /// Always returns a new ArrayList. It is empty for a missing or null key, holds a copy of
        /// the elements for a list, and holds one item for a scalar.
        /// </summary>
        internal IList GetValues(string key)
        {
            ArrayList list = new ArrayList();
            dynamic value = this[key];
            if (value != null)
            {
                if (value is IList)
                {
                    list.AddRange((IList)value);
                }
                else
                {
                    list.Add(value);
                }
            }

            return list;
        }

        internal dynamic GetFirstValue(string key)
        {
            dynamic value = this[key];
            if (value is IList)
            {
                IList list = (IList)value;
                if (list.Count > 0)
                {
                    value = list[0];
                }
                else
                {
                    // An empty list reads as null, the same as a missing key.
                    value = null;
                }
            }

            return value;
        }
        
        internal dynamic GetAndRemove(string key)
        {
            // A missing key yields null, and the removal is then a no-op.
            var value = this[key];
            this.Remove(key);
            return value;
        }
    }
}
