/*
 * Pulls instance UIDs or retrieve URLs out of a STOW-RS response body. Each public method names
 * one sequence tag and one attribute tag and hands them to GetItemValues. GetItemValues parses the
 * JSON afresh on every call, so the methods share no state and can be called in any order.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace _fenlaVik.Connector
{
    /// <summary>
    /// Reads a STOW-RS answer, a DICOM JSON data set.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// DICOM JSON keys are tags written as eight hex digits, group then element, so these match
        /// Keyword values such as ReferencedSOPSequence.
        /// </summary>
        private const string c_ReferencedSOPSequence = "00081199";
        private const string c_FailedSOPSequence = "00081198";
        private const string c_ReferencedSOPInstanceUID = "00081155";
        private const string c_RetrieveURL = "00081190";

        public static List<string> GetSuccessfullyUploadedInstanceUIDListFromJson(string Json)
        {
            return GetItemValues(Json, c_ReferencedSOPSequence, c_ReferencedSOPInstanceUID);
        }

        public static List<string> GetFailUploadedInstanceUIDListFromJson(string Json)
        {
            return GetItemValues(Json, c_FailedSOPSequence, c_ReferencedSOPInstanceUID);
        }

        public static List<string> GetRetriveURLListFromJson(string Json)
        {
            return GetItemValues(Json, c_ReferencedSOPSequence, c_RetrieveURL);
        }

        /// <summary>
        /// The values of one attribute in every item of a sequence. An attribute or a sequence
        /// without "Value" (an empty one) gives nothing.
        /// </summary>
        private static List<string> GetItemValues(string Json, string SequenceTag, string Tag)
        {
            var Values = new List<string>();
            // Parse throws JsonException on malformed text; the strings are copied out before the
            // document is disposed.
            using (JsonDocument Document = JsonDocument.Parse(Json))
            {
                // A missing sequence, or one without a Value array, leaves the list empty rather
                // than failing.
                if (Document.RootElement.TryGetProperty(SequenceTag, out JsonElement Sequence) && Sequence.TryGetProperty("Value", out JsonElement Items))
                {
                    foreach (JsonElement Item in Items.EnumerateArray())
                    {
                        if (Item.TryGetProperty(Tag, out JsonElement Attribute) && Attribute.TryGetProperty("Value", out JsonElement ItemValues))
                        {
                            foreach (JsonElement Value in ItemValues.EnumerateArray())
                                Values.Add(Value.GetString());
                        }
                    }
                }
            }
            return Values;
        }
    }
}
