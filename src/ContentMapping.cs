/*
 * Holds the lookup tables that turn coded enum members into CodeSequence values for SR content
 * items. CreateTable builds each coded table once, at type initialization, from a
 * member-to-meaning map and one coding scheme designator. MeasurementUnitsTable is listed in full,
 * since its code values such as "mm" are text rather than enum numbers; ContentItemMacro reads it
 * for every NUM item. A repeated key in any initializer throws ArgumentException, which surfaces
 * as TypeInitializationException at first use of the class.
 */
using _fenlaVik.Values;
using System;
using System.Collections.Generic;
using System.Linq;

namespace _fenlaVik
{
    /// <summary>
    /// Maps the coded enums to their codes. The code value is the enum value itself.
    /// </summary>
    internal static class ContentMapping
    {
        /// <summary>
        /// Under the DCM scheme, each member's code value is its enum number in decimal; a member
        /// with value 42 would get code value "42" and the meaning written beside it.
        /// </summary>
        public static readonly IDictionary<OtherDCMs, CodeSequence> OtherDICOMControlledTerminologyTable = CreateTable("DCM", new Dictionary<OtherDCMs, string>
        {
            { OtherDCMs.RGBRComponent, "RGB R Component" },
            { OtherDCMs.RGBGComponent, "RGB G Component" },
            { OtherDCMs.RGBBComponent, "RGB B Component" },
            { OtherDCMs.Center, "Center" },
            { OtherDCMs.ImpressionDescription, "Impression Description" },
            { OtherDCMs.Pathology, "Pathology" },
            { OtherDCMs.Markerplacement, "Marker placement" },
            { OtherDCMs.Opticalfiltertype, "Optical filter type" },
            { OtherDCMs.TopZLocationofReconstructableVolume, "Top Z Location of Reconstructable Volume" },
            { OtherDCMs.BottomZLocationofReconstructableVolume, "Bottom Z Location of Reconstructable Volume" },
            { OtherDCMs.Presenceofproperty, "Presence of property" },
            { OtherDCMs.ProcedureDescription, "Procedure Description" },
            { OtherDCMs.Pathlength, "Path length" },
            { OtherDCMs.ReferencePoint, "Reference Point" },
            { OtherDCMs.Identifier, "Identifier" },
            { OtherDCMs.ImagingMeasurements, "Imaging Measurements" }
        });

        /// <summary>
        /// Same rule under the SCT designator, used for SNOMED CT codes.
        /// </summary>
        public static readonly IDictionary<OtherSNOMEDs, CodeSequence> OtherSRTControlledTerminologyTable = CreateTable("SCT", new Dictionary<OtherSNOMEDs, string>
        {
            { OtherSNOMEDs.Extension, "Extension" },
            { OtherSNOMEDs.Area, "Area" },
            { OtherSNOMEDs.Diameter, "Diameter" },
            { OtherSNOMEDs.Perimeter, "Perimeter" },
            { OtherSNOMEDs.Length, "Length" },
            { OtherSNOMEDs.Depth, "Depth" },
            { OtherSNOMEDs.Unknown, "Unknown" },
            { OtherSNOMEDs.Shape, "Shape" }
        });

        public static readonly IDictionary<SNOMEDPresentAbsent, CodeSequence> SNOMEDPresentAbsentTable = CreateTable("SCT", new Dictionary<SNOMEDPresentAbsent, string>
        {
            { SNOMEDPresentAbsent.Present, "Present" },
            { SNOMEDPresentAbsent.Absent, "Absent" },
            { SNOMEDPresentAbsent.PresenceUndetermined, "Presence undetermined" }
        });

        public static readonly IDictionary<ContainerTypes, CodeSequence> ContainerTypesTable = CreateTable("SCT", new Dictionary<ContainerTypes, string>
        {
            { ContainerTypes.Tissuecassette, "Tissue cassette" },
            { ContainerTypes.Tissuemicroarraycassette, "Tissue microarray cassette" },
            { ContainerTypes.Specimenvial, "Specimen vial" },
            { ContainerTypes.Microscopeslide, "Microscope slide" },
            { ContainerTypes.Specimencontainer, "Specimen container" },
            { ContainerTypes.Electronmicroscopygrid, "Electron microscopy grid" },
            { ContainerTypes.Specimenwell, "Specimen well" }
        });

        /// <summary>
        /// Only one log-note type is listed, so any other TypesofLogNotes member is missing from
        /// this table.
        /// </summary>
        public static readonly IDictionary<TypesofLogNotes, CodeSequence> TypesofLogNotesTable = CreateTable("DCM", new Dictionary<TypesofLogNotes, string>
        {
            { TypesofLogNotes.PhysicianNote, "Physician Note" }
        });

        /// <summary>
        /// UCUM units of NUM content items.
        /// </summary>
        public static readonly IDictionary<MeasurementUnits, CodeSequence> MeasurementUnitsTable = new Dictionary<MeasurementUnits, CodeSequence>
        {
            { MeasurementUnits.deg, new CodeSequence("deg", "UCUM", "degree") },
            { MeasurementUnits.one, new CodeSequence("1", "UCUM", "no units") },
            { MeasurementUnits.mm, new CodeSequence("mm", "UCUM", "millimeter") },
            { MeasurementUnits.um, new CodeSequence("um", "UCUM", "micrometer") },
            { MeasurementUnits.um2, new CodeSequence("um2", "UCUM", "square micrometer") }
        };

        /// <summary>
        /// The Enum constraint lets Convert.ToInt64 read any enum's number; a ulong-backed member
        /// above long.MaxValue would throw OverflowException.
        /// </summary>
        private static IDictionary<T, CodeSequence> CreateTable<T>(string CodingSchemeDesignator, IDictionary<T, string> CodeMeanings) where T : Enum
        {
            // ToDictionary keys on the same members, so each table holds exactly those listed in
            // its initializer; looking up one left out throws KeyNotFoundException.
            return CodeMeanings.ToDictionary(Code => Code.Key, Code => new CodeSequence(Convert.ToInt64(Code.Key).ToString(), CodingSchemeDesignator, Code.Value));
        }
    }
}
