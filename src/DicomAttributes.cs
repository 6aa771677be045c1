using _fenlaVik.Interfaces;
using System.Collections.Generic;

namespace _fenlaVik
{
    public static class DicomAttributes
    {
        /// <summary>
        /// Copies Source into Target (when they differ), then writes the content item dictionary
        /// over it. Nested dictionary lists become sequences. A NUM item keeps NumericValue and
        /// its units at the top level of its dictionary, while DICOM wants them inside a
        /// MeasuredValueSequence item, so they are moved there.
        /// </summary>
        public static void MergeAttrsTo(IDcmDataSet Target, IDcmDataSet Source, IDictionary<Keyword, object> Attributes)
        {
            if (Target != Source)
            {
                foreach (var Attribute in Source)
                    Target.Set(Attribute.Key, Attribute.Value);
            }
            IDcmDataSet MeasuredValue = null;
            foreach (var Attribute in Attributes)
            {
                object Value = Attribute.Value is IList<IDictionary<Keyword, object>> Items ? ToSequence(Items) : Attribute.Value;
                if (Attribute.Key == Keyword.NumericValue || Attribute.Key == Keyword.MeasurementUnitsCodeSequence)
                {
                    if (MeasuredValue == null)
                    {
                        MeasuredValue = new DcmDataSet();
                        Target.Set(Keyword.MeasuredValueSequence, new List<IDcmDataSet> { MeasuredValue });
                    }
                    MeasuredValue.Set(Attribute.Key, Value);
                }
                else
                {
                    Target.Set(Attribute.Key, Value);
                }
            }
        }

        private static IList<IDcmDataSet> ToSequence(IList<IDictionary<Keyword, object>> Items)
        {
            var Sequence = new List<IDcmDataSet>();
            foreach (var Item in Items)
            {
                var ItemDataSet = new DcmDataSet();
                MergeAttrsTo(ItemDataSet, ItemDataSet, Item);
                Sequence.Add(ItemDataSet);
            }
            return Sequence;
        }
    }
}
