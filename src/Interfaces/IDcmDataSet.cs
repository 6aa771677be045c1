using System.Collections.Generic;

namespace _fenlaVik.Interfaces
{
    /// <summary>
    /// A DICOM data set: attribute values by keyword. Enumerating it gives the attributes in
    /// ascending tag order, the order in which they are written. Sequence values are
    /// IList&lt;IDcmDataSet&gt;, one data set an item.
    /// </summary>
    public interface IDcmDataSet : IEnumerable<KeyValuePair<Keyword, object>>
    {
        /// <summary>
        /// The SOP Instance UID.
        /// </summary>
        string InstanceUID { get; }
        /// <summary>
        /// Returns the default of T when the attribute is absent.
        /// </summary>
        T Get<T>(Keyword Tag);
        void Set(Keyword Tag, object Value);
    }
}
