/*
 * Turns a concept, a value and its relationship into one SR content item, held as a
 * keyword-to-value dictionary, and stores the value under the attribute its value type calls for.
 * Every overload funnels into the six-argument CreateDataset. That overload fills optional
 * attributes only when they are set, and nests child items as lists of further dictionaries.
 */
using _fenlaVik.Values;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace _fenlaVik
{
    /// <summary>
    /// Builds one SR content item as a dictionary of attributes; T is the type of its value, which
    /// the value type of the ContentCodeSequence tells how to store. DicomAttributes.MergeAttrsTo
    /// turns the dictionaries into a data set.
    /// </summary>
    internal static class ContentItemMacro<T>
    {
        // Indexed by RelationshipTypes: the enum names with their spaces back.
        private static readonly string[] c_RelationshipTypeNames = { null, "CONTAINS", "HAS OBS CONTEXT", "HAS ACQ CONTEXT", "HAS CONCEPT MOD", "HAS PROPERTIES", "INFERRED FROM", "SELECTED FROM" };

        public static IDictionary<Keyword, object> CreateDataset(ContentCodeSequence Concept, T Value, RelationshipTypes Relationship, IList<IDictionary<Keyword, object>> Content = null)
        {
            return CreateDataset(Concept, Value, MeasurementUnits.Undefined, Relationship, ContinuitiesofContent.Undefined, Content);
        }

        public static IDictionary<Keyword, object> CreateDataset(ContentCodeSequence Concept, T Value, ContinuitiesofContent Continuity, RelationshipTypes Relationship)
        {
            return CreateDataset(Concept, Value, MeasurementUnits.Undefined, Relationship, Continuity);
        }

        /// <summary>
        /// A content sequence is added only when Content is given; a CONTAINER's own value is its
        /// content sequence.
        /// </summary>
        public static IDictionary<Keyword, object> CreateDataset(ContentCodeSequence Concept, T Value, MeasurementUnits Units, RelationshipTypes Relationship = RelationshipTypes.Undefined, ContinuitiesofContent Continuity = ContinuitiesofContent.Undefined, IList<IDictionary<Keyword, object>> Content = null)
        {
            IDictionary<Keyword, object> Item = new Dictionary<Keyword, object>();
            if (Concept.ConceptName != null)
                Item[Keyword.ConceptNameCodeSequence] = Concept.ConceptName.ToSequence();
            // A ByRef item gets no ValueType attribute, only the identifier set in its case below.
            if (Concept.ValueType != ValueTypes.ByRef)
                Item[Keyword.ValueType] = Concept.ValueType.ToString();
            if (Relationship != RelationshipTypes.Undefined)
                Item[Keyword.RelationshipType] = c_RelationshipTypeNames[(int)Relationship];
            if (Continuity != ContinuitiesofContent.Undefined)
                Item[Keyword.ContinuityOfContent] = Continuity.ToString();
            // Boxing lets each case cast to the type its value type needs; a T that does not match
            // throws InvalidCastException there.
            object ItemValue = Value;
            switch (Concept.ValueType)
            {
                case ValueTypes.CODE:
                    Item[Keyword.ConceptCodeSequence] = ((CodeSequence)ItemValue).ToSequence();
                    break;
                case ValueTypes.NUM:
                    Item[Keyword.NumericValue] = ItemValue as String ?? ToDecimalString(Convert.ToDouble(ItemValue));
                    // Units must be a MeasurementUnitsTable key; Undefined, the default of the
                    // shorter overloads, is not one and throws KeyNotFoundException.
                    Item[Keyword.MeasurementUnitsCodeSequence] = ContentMapping.MeasurementUnitsTable[Units].ToSequence();
                    break;
                case ValueTypes.TEXT:
                    Item[Keyword.TextValue] = ItemValue;
                    break;
                case ValueTypes.UIDREF:
                    Item[Keyword.UID] = ItemValue;
                    break;
                case ValueTypes.CONTAINER:
                    Item[Keyword.ContentSequence] = ItemValue;
                    break;
                case ValueTypes.SCOORD:
                    Item[Keyword.GraphicData] = ((GraphicData)ItemValue).Coordinates;
                    Item[Keyword.GraphicType] = ((GraphicData)ItemValue).Type.ToString();
                    break;
                case ValueTypes.IMAGE:
                    var Image = (ImageReferenceMacro)ItemValue;
                    // A one-item sequence that names the image by its class UID and instance UID
                    // only.
                    Item[Keyword.ReferencedSOPSequence] = new List<IDictionary<Keyword, object>>
                    {
                        new Dictionary<Keyword, object> { { Keyword.ReferencedSOPClassUID, Image.SOPClassUID }, { Keyword.ReferencedSOPInstanceUID, Image.SOPInstanceUID } }
                    };
                    break;
                case ValueTypes.ByRef:
                    Item[Keyword.ReferencedContentItemIdentifier] = ItemValue;
                    break;
            }
            // Set after the switch, so given Content wins over a CONTAINER's own value.
            if (Content != null)
                Item[Keyword.ContentSequence] = Content;
            return Item;
        }

        /// <summary>
        /// A decimal string (DS) holds at most 16 characters, so precision is dropped until it fits.
        /// </summary>
        private static string ToDecimalString(double Number)
        {
            string Text = Number.ToString("R", CultureInfo.InvariantCulture);
            // Example: 0.1 + 0.2 gives "0.30000000000000004" under R, 19 characters, so the loop
            // tries G15, which gives "0.3" and stops.
            for (int Digits = 15; Text.Length > 16; --Digits)
                Text = Number.ToString("G" + Digits, CultureInfo.InvariantCulture);
            return Text;
        }
    }
}
