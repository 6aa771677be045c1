using _fenlaVik.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;

namespace _fenlaVik.Tests
{
    /// <summary>
    /// Keeps the data set that AnnotationDocument.Write hands to its target, so tests can read it.
    /// </summary>
    internal class CapturingTarget : ITarget
    {
        public IDcmDataSet Data { get; private set; }
        public bool OmitBOT { get; set; }

        public string Write(IDcmDataSet Data, int imageIndex, string TransferSyntax, string ImageFlavorName = "", int InstanceNumber = 0, string InstanceUID = "", int InConcatenationNumber = -1, string ConcatenationUID = "", bool CanOverwrite = false)
        {
            this.Data = Data;
            return null;
        }

        public void Stop()
        {
        }

        public string[] GetSuccessfullySentSOPInstanceUIDs() => new[] { Data.InstanceUID };
    }

    internal static class TestReport
    {
        /// <summary>
        /// Every annotation type the export has, at 0.5 um per pixel. Line colours: red twice,
        /// green three times; every text is white.
        /// </summary>
        public const string AllTypes =
            "<annotation type=\"flag\" name=\"Flag\" guid=\"f1\" color_bgr=\"0000FF\" text_color_bgr=\"FFFFFF\" direction=\"2\"><p x=\"9\" y=\"9\"/></annotation>" +
            "<annotation type=\"polygon\" name=\"Square\" guid=\"p1\" color_bgr=\"0000FF\" text_color_bgr=\"FFFFFF\"><p x=\"0\" y=\"0\"/><p x=\"10\" y=\"0\"/><p x=\"10\" y=\"10\"/><p x=\"0\" y=\"10\"/><p x=\"0\" y=\"0\"/></annotation>" +
            "<annotation type=\"polygon\" name=\"Path\" guid=\"p2\" color_bgr=\"00FF00\" text_color_bgr=\"FFFFFF\"><p x=\"0\" y=\"0\"/><p x=\"3\" y=\"4\"/><p x=\"6\" y=\"8\"/></annotation>" +
            "<annotation type=\"measurement\" name=\"Ruler\" guid=\"m1\" color_bgr=\"00FF00\" text_color_bgr=\"FFFFFF\"><p x=\"0\" y=\"0\"/><p x=\"3\" y=\"4\"/></annotation>" +
            "<annotation type=\"circle\" name=\"Core\" guid=\"c1\" color_bgr=\"00FF00\" text_color_bgr=\"FFFFFF\" x=\"50\" y=\"50\" r=\"50\" r_outer=\"100\"><p x=\"50\" y=\"50\"/></annotation>";

        public static byte[] Export(string Annotations, int ZoomLevel = 0)
        {
            string Body = Annotations == "" ? "<annotations/>" : $"<annotations>{Annotations}</annotations>";
            return Encoding.UTF8.GetBytes($"<export><source zoom_level=\"{ZoomLevel}\"/><destination micrometer_per_pixel_x=\"0.5\" micrometer_per_pixel_y=\"0.5\">{Body}</destination></export>");
        }

        public static AnnotationDocument Document(string StudyUID = "1.2.3")
        {
            return new AnnotationDocument(new CompositeInstance(StudyUID, "1.2.3.4", "1.2.840.10008.5.1.4.1.1.77.1.6", "1.2.3.4.5"));
        }

        /// <summary>
        /// Writes the report of an export, by default with every annotation type, to Target, as the
        /// program does.
        /// </summary>
        public static void Write(ITarget Target, string StudyUID = "1.2.3", string Annotations = AllTypes)
        {
            var Report = Document(StudyUID);
            Report.CreateAnnotations(Export(Annotations));
            Report.Write(Target);
        }

        /// <summary>
        /// The report data set that AnnotationDocument.Write makes of that export.
        /// </summary>
        public static IDcmDataSet Write(string Annotations = AllTypes)
        {
            var Target = new CapturingTarget();
            Write(Target, Annotations: Annotations);
            return Target.Data;
        }

        public static string NewUID() => "2.25." + new BigInteger(Guid.NewGuid().ToByteArray(true), true, true);

        public static IList<IDcmDataSet> Content(IDcmDataSet Item) => Item.Get<IList<IDcmDataSet>>(Keyword.ContentSequence) ?? new List<IDcmDataSet>();

        public static IEnumerable<IDcmDataSet> Descendants(IDcmDataSet Item) => Content(Item).SelectMany(Child => Descendants(Child).Prepend(Child));

        public static string Meaning(IDcmDataSet Item) => Item.Get<IList<IDcmDataSet>>(Keyword.ConceptNameCodeSequence)?[0].Get<string>(Keyword.CodeMeaning);

        /// <summary>
        /// A NUM item's value, read where DICOM keeps it: inside its MeasuredValueSequence item.
        /// </summary>
        public static string Number(IDcmDataSet Item) => Item.Get<IList<IDcmDataSet>>(Keyword.MeasuredValueSequence)?[0].Get<string>(Keyword.NumericValue);

        /// <summary>
        /// "Meaning=value" for every NUM item outside the colour palette.
        /// </summary>
        public static string[] Measurements(IDcmDataSet Report) =>
            Descendants(Content(Report)[3]).Where(Item => Number(Item) != null).Select(Item => Meaning(Item) + "=" + Number(Item)).ToArray();
    }
}
