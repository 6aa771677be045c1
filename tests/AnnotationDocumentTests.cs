/*
 * Tests how AnnotationDocument turns an annotation export into a structured report. They cover the
 * NUM values each annotation type yields, how colours are pooled into one palette container and
 * referenced from other items, which exports are refused, and the ellipse and circle formulas.
 * Most tests build the export with TestReport and read back the data set kept by CapturingTarget.
 * Every expected length or area is in micrometres at the export's 0.5 um per pixel.
 */
using _fenlaVik.Interfaces;
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Xunit;

namespace _fenlaVik.Tests
{
    public class AnnotationDocumentTests
    {
        [Fact]
        public void EveryAnnotationTypeLandsWithItsComputedValues()
        {
            IDcmDataSet Report = TestReport.Write();

            Assert.Equal("1.2.840.10008.5.1.4.1.1.88.33", Report.Get<string>(Keyword.SOPClassUID));
            Assert.Equal("1.2.3", Report.Get<string>(Keyword.StudyInstanceUID));
            // Worked from AllTypes at 0.5 um per pixel. The 10 by 10 pixel square is 5 by 5 um, so
            // its area is 25 and its perimeter 20. The path takes two 5 pixel steps, 10 pixels or
            // 5 um. The ruler's 5 pixels give 2.5 um. The circle's r_outer of 100 and r of 50 give
            // diameters of 200 and 100 pixels, listed outer first. The flag's direction 2 is
            // expected as 135 degrees.
            Assert.Equal(new[] { "Marker placement=135", "Area=25", "Perimeter=20", "Path length=5", "Length=2.5", "Diameter=100", "Diameter=50" },
                TestReport.Measurements(Report));
            // The value and its units sit inside the MeasuredValueSequence, not in the item itself.
            Assert.All(TestReport.Descendants(Report), Item => Assert.Null(Item.Get<string>(Keyword.NumericValue)));

            // A circle given by its attributes alone, with no <p>, keeps the annotations after it.
            string Circle = "<annotation type=\"circle\" name=\"Core\" guid=\"c1\" x=\"50\" y=\"50\" r=\"50\" r_outer=\"100\"/>";
            string Ruler = "<annotation type=\"measurement\" name=\"Ruler\" guid=\"m1\"><p x=\"0\" y=\"0\"/><p x=\"3\" y=\"4\"/></annotation>";
            Assert.Equal(new[] { "Diameter=100", "Diameter=50", "Length=2.5" }, TestReport.Measurements(TestReport.Write(Circle + Ruler)));
        }

        [Fact]
        public void AColourUsedTwiceIsStoredOnceAndReferencedByItsPosition()
        {
            IDcmDataSet Report = TestReport.Write();

            // The report's third top-level content item is the colour palette; Measurements reads
            // the fourth.
            var Palette = TestReport.Content(TestReport.Content(Report)[2]);
            // Two markers, then one R, G, B triplet for each of white, red and green.
            Assert.Equal(11, Palette.Count);
            var References = TestReport.Descendants(Report).Select(Item => Item.Get<uint[]>(Keyword.ReferencedContentItemIdentifier)).Where(Path => Path != null).ToList();
            // Each reference points at the R item that starts a triplet: with the two markers at
            // positions 1 and 2, the triplets start at 3, 6 and 9.
            Assert.Equal(new uint[] { 3, 6, 9 }, References.Select(Path => Path[2]).Distinct().OrderBy(Position => Position));
            foreach (uint[] Path in References)
            {
                // The path 1, 3 leads from the root to its third child, the palette; its last
                // number is the 1-based position inside the palette.
                Assert.Equal(new uint[] { 1, 3 }, Path.Take(2));
                Assert.Equal("RGB R Component", TestReport.Meaning(Palette[(int)Path[2] - 1]));
            }
            // Items 6 to 8 are the second triplet, expected to hold red (color_bgr 0000FF) as 255,
            // 0, 0.
            Assert.Equal(new[] { "255", "0", "0" }, Palette.Skip(5).Take(3).Select(TestReport.Number));
        }

        [Fact]
        public void WhatTheExportMustNotHoldIsRefused()
        {
            // An export made at zoom level 1 is refused with this message even though its
            // annotations are valid.
            var Zoomed = Assert.Throws<InvalidOperationException>(() => TestReport.Document().CreateAnnotations(TestReport.Export(TestReport.AllTypes, 1)));
            Assert.Equal("The native zoom level coordinates are needed!", Zoomed.Message);

            string ThreePointMeasurement = "<annotation type=\"measurement\" guid=\"m1\"><p x=\"0\" y=\"0\"/><p x=\"3\" y=\"4\"/><p x=\"6\" y=\"8\"/></annotation>";
            // Three points are refused for a measurement, while the two-point ruler in AllTypes is
            // accepted.
            Assert.Throws<InvalidOperationException>(() => TestReport.Document().CreateAnnotations(TestReport.Export(ThreePointMeasurement)));

            // An export with no annotations gives false rather than an exception.
            Assert.False(TestReport.Document().CreateAnnotations(TestReport.Export("")));
        }

        [Fact]
        public void EllipseAndCircleValuesComeFromTheirAxes()
        {
            var Document = TestReport.Document();
            // The empty export is read first; the expected values below assume its 0.5 um per
            // pixel.
            Document.CreateAnnotations(TestReport.Export(""));
            // Axes of 20 and 10 pixels, a diameter of 20 pixels, at 0.5 um per pixel.
            Document.AddEllipse(true, "e1", new float[] { 0, 0, 20, 0, 10, -5, 10, 5 }, Color.Red, "Ellipse", Color.White);
            Document.AddCircle(true, "c1", 50, 50, 20, Color.Red, "Circle", Color.White);
            var Target = new CapturingTarget();
            Document.Write(Target);

            var Numbers = TestReport.Measurements(Target.Data).Select(Text => Text.Split('=')[1]).ToArray();
            // A decimal string (DS) holds at most 16 characters.
            Assert.All(Numbers, Number => Assert.InRange(Number.Length, 1, 16));
            // Ellipse: pi * 5 * 2.5 and Ramanujan's perimeter; circle: pi * 5^2 and 2 * pi * 5.
            Assert.Equal(new[] { 39.27, 24.22, 78.54, 31.42 }, Numbers.Select(Number => Math.Round(double.Parse(Number, CultureInfo.InvariantCulture), 2)));
        }
    }
}
