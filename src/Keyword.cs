/*
 * Names the DICOM attributes the program reads or writes, with each value being its tag.
 * DcmDataSet's sorted storage and FileTarget's tag writer therefore both work straight from the
 * enum. Every member has a VR entry in TypeHelper.KeywordVRTable, which FileTarget needs to encode
 * it.
 */
namespace _fenlaVik
{
    /// <summary>
    /// DICOM attribute keywords. Each value is the attribute's tag (group &lt;&lt; 16 | element), so
    /// ordering by value orders by tag.
    /// </summary>
    public enum Keyword : uint
    {
        /// <summary>
        /// FileTarget puts these group 0002 members in the file meta header.
        /// </summary>
        FileMetaInformationGroupLength = 0x00020000,
        FileMetaInformationVersion = 0x00020001,
        MediaStorageSOPClassUID = 0x00020002,
        MediaStorageSOPInstanceUID = 0x00020003,
        TransferSyntaxUID = 0x00020010,
        ImplementationClassUID = 0x00020012,
        SpecificCharacterSet = 0x00080005,
        SOPClassUID = 0x00080016,
        SOPInstanceUID = 0x00080018,
        ContentDate = 0x00080023,
        ContentTime = 0x00080033,
        Modality = 0x00080060,
        CodeValue = 0x00080100,
        CodingSchemeDesignator = 0x00080102,
        CodeMeaning = 0x00080104,
        ReferencedSOPClassUID = 0x00081150,
        ReferencedSOPInstanceUID = 0x00081155,
        /// <summary>
        /// Same tag as the JSON key "00081199" in Connector.Utilities.
        /// </summary>
        ReferencedSOPSequence = 0x00081199,
        PatientName = 0x00100010,
        PatientID = 0x00100020,
        StudyInstanceUID = 0x0020000D,
        SeriesInstanceUID = 0x0020000E,
        SeriesNumber = 0x00200011,
        InstanceNumber = 0x00200013,
        MeasurementUnitsCodeSequence = 0x004008EA,
        RelationshipType = 0x0040A010,
        ValueType = 0x0040A040,
        ConceptNameCodeSequence = 0x0040A043,
        ContinuityOfContent = 0x0040A050,
        UID = 0x0040A124,
        TextValue = 0x0040A160,
        ConceptCodeSequence = 0x0040A168,
        MeasuredValueSequence = 0x0040A300,
        NumericValue = 0x0040A30A,
        CompletionFlag = 0x0040A491,
        VerificationFlag = 0x0040A493,
        /// <summary>
        /// Example: 0x0040A730 is written as group 0x0040, then element 0xA730, each little endian.
        /// </summary>
        ContentSequence = 0x0040A730,
        ReferencedContentItemIdentifier = 0x0040DB73,
        GraphicData = 0x00700022,
        GraphicType = 0x00700023
    }
}
