/*
 * Stores one data set's attributes in a tag-sorted dictionary. Set overwrites any earlier value
 * under the same tag, and enumeration yields attributes in ascending tag order for FileTarget to
 * write.
 */
using _fenlaVik.Interfaces;
using System.Collections;
using System.Collections.Generic;

namespace _fenlaVik
{
    public class DcmDataSet : IDcmDataSet
    {
        // Keyword values are the tags, so the sorted dictionary keeps the attributes in tag order.
        private readonly SortedDictionary<Keyword, object> m_Attributes = new SortedDictionary<Keyword, object>();

        public string InstanceUID => Get<string>(Keyword.SOPInstanceUID);

        public T Get<T>(Keyword Tag)
        {
            // An unboxing cast: a stored value of another type throws InvalidCastException.
            return m_Attributes.TryGetValue(Tag, out object Value) ? (T)Value : default(T);
        }

        public void Set(Keyword Tag, object Value)
        {
            m_Attributes[Tag] = Value;
        }

        public IEnumerator<KeyValuePair<Keyword, object>> GetEnumerator() => m_Attributes.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
