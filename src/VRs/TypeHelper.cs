/*
 * Holds the lookup tables FileTarget needs to encode attributes. For each attribute, FileTarget
 * takes its VR from KeywordVRTable. The VR picks a 2- or 4-byte length field, routes SQ values to
 * item encoding and decides padding. A TextValue (UT) gets two reserved bytes and a 4-byte length,
 * a CodeValue (SH) a 2-byte length, and an odd-length UI value such as "1.2" a trailing zero byte.
 * Every Keyword member has an entry; a new member without one makes encoding throw
 * KeyNotFoundException.
 */
using System.Collections.Generic;

namespace _fenlaVik.VRs
{
    public static class TypeHelper
    {
        /// <summary>
        /// Maps each listed WSITransferSyntaxes member to its transfer syntax UID string; a member
        /// not listed throws KeyNotFoundException at the indexer.
        /// </summary>
        public static readonly IDictionary<WSITransferSyntaxes, string> WSIUsableTransferSyntaxesTable = new Dictionary<WSITransferSyntaxes, string>
        {
            { WSITransferSyntaxes.JPEG2000, "1.2.840.10008.1.2.4.91" }
        };

        /// <summary>
        /// The value representation of each keyword, as it is written in explicit VR.
        /// </summary>
        public static readonly IDictionary<Keyword, string> KeywordVRTable = new Dictionary<Keyword, string>
        {
            { Keyword.FileMetaInformationGroupLength, "UL" },
            { Keyword.FileMetaInformationVersion, "OB" },
            { Keyword.MediaStorageSOPClassUID, "UI" },
            { Keyword.MediaStorageSOPInstanceUID, "UI" },
            { Keyword.TransferSyntaxUID, "UI" },
            { Keyword.ImplementationClassUID, "UI" },
            { Keyword.SpecificCharacterSet, "CS" },
            { Keyword.SOPClassUID, "UI" },
            { Keyword.SOPInstanceUID, "UI" },
            { Keyword.ContentDate, "DA" },
            { Keyword.ContentTime, "TM" },
            { Keyword.Modality, "CS" },
            { Keyword.CodeValue, "SH" },
            { Keyword.CodingSchemeDesignator, "SH" },
            { Keyword.CodeMeaning, "LO" },
            { Keyword.ReferencedSOPClassUID, "UI" },
            { Keyword.ReferencedSOPInstanceUID, "UI" },
            { Keyword.ReferencedSOPSequence, "SQ" },
            { Keyword.PatientName, "PN" },
            { Keyword.PatientID, "LO" },
            { Keyword.StudyInstanceUID, "UI" },
            { Keyword.SeriesInstanceUID, "UI" },
            { Keyword.SeriesNumber, "IS" },
            { Keyword.InstanceNumber, "IS" },
            { Keyword.MeasurementUnitsCodeSequence, "SQ" },
            { Keyword.RelationshipType, "CS" },
            { Keyword.ValueType, "CS" },
            { Keyword.ConceptNameCodeSequence, "SQ" },
            { Keyword.ContinuityOfContent, "CS" },
            { Keyword.UID, "UI" },
            { Keyword.TextValue, "UT" },
            { Keyword.ConceptCodeSequence, "SQ" },
            { Keyword.MeasuredValueSequence, "SQ" },
            { Keyword.NumericValue, "DS" },
            { Keyword.CompletionFlag, "CS" },
            { Keyword.VerificationFlag, "CS" },
            { Keyword.ContentSequence, "SQ" },
            { Keyword.ReferencedContentItemIdentifier, "UL" },
            { Keyword.GraphicData, "FL" },
            { Keyword.GraphicType, "CS" }
        };
    }
}
