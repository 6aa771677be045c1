/*
 * Checks the Part 10 files FileTarget writes into a fresh temp folder. It tests the preamble and
 * DICM prefix, sequence encoding with and without explicit lengths, whether the DCMTK tools
 * dcmdump and dsrdump read the file and show the report, and how the file name is built. xUnit
 * makes a new instance for each test, so each test gets its own folder, which Dispose deletes with
 * its contents.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace _fenlaVik.Tests
{
    public class FileTargetTests : IDisposable
    {
        private readonly string m_Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose() => Directory.Delete(m_Folder, true);

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheReportIsAPart10FileThatDcmtkReads(bool ExplicitLengthSequences)
        {
            var Target = new FileTarget(false, false, m_Folder) { ExplicitLengthSequences = ExplicitLengthSequences };
            TestReport.Write(Target);

            // With no name settings, the file is named after the instance UID with a .dcm
            // extension.
            string FilePath = Path.Combine(m_Folder, Target.GetSuccessfullySentSOPInstanceUIDs().Single() + ".dcm");
            byte[] Bytes = File.ReadAllBytes(FilePath);
            // A Part 10 file opens with a 128-byte preamble, all zero here, followed by the DICM
            // prefix.
            Assert.All(Bytes.Take(128), Byte => Assert.Equal(0, Byte));
            Assert.Equal("DICM", System.Text.Encoding.ASCII.GetString(Bytes, 128, 4));
            // The sequence delimitation item (FFFE,E0DD) ends each sequence of undefined length.
            byte[] SequenceDelimiter = { 0xFE, 0xFF, 0xDD, 0xE0 };
            // The tag is searched in its little endian byte order and must appear only when
            // sequences have undefined length.
            Assert.Equal(!ExplicitLengthSequences, Enumerable.Range(0, Bytes.Length - 3).Any(Index => Bytes.AsSpan(Index, 4).SequenceEqual(SequenceDelimiter)));

            var (DumpExitCode, DumpOutput, DumpErrors) = Run("dcmdump", FilePath);
            Assert.Equal(0, DumpExitCode);
            // Empty error output means dcmdump reported no warnings either.
            Assert.Equal("", DumpErrors);
            Assert.Contains("(0002,0010) UI =JPEG2000", DumpOutput);
            // -Ec: dsrdump objects to relationship choices the report makes, such as properties of
            // a container.
            var (ReportExitCode, ReportOutput, _) = Run("dsrdump", "-Ec " + FilePath);
            Assert.Equal(0, ReportExitCode);
            Assert.Contains("<contains NUM:(,,\"Area\")=\"25\" (um2,UCUM,\"square micrometer\")>", ReportOutput);
            Assert.Contains("<has properties NUM:(,,\"Marker placement\")=\"135\" (deg,UCUM,\"degree\")>", ReportOutput);
        }

        [Fact]
        public void TheFileNameFollowsTheSettingsAndAnExistingFileIsKept()
        {
            var Target = new FileTarget(false, false, m_Folder) { BaseFileName = "report", FileExtension = ".sr", UseInstanceNumber = true, UseInConcatenationNumber = true };
            TestReport.Write(Target);

            // The name joins base name, instance number and concatenation number with underscores;
            // 0 and -1 are the numbers this report is written with.
            Assert.True(File.Exists(Path.Combine(m_Folder, "report_0_-1.sr")));
            // The second write aims at the same name, and the existing file is kept: the write
            // throws instead of overwriting.
            Assert.Throws<IOException>(() => TestReport.Write(Target));
        }

        private static (int ExitCode, string Output, string Errors) Run(string Command, string Arguments)
        {
            var Info = new ProcessStartInfo(Command, Arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
            using (var Tool = Process.Start(Info))
            {
                // Standard error is read in the background while standard output is read to the
                // end, so a tool that fills one pipe cannot stall while the other is being waited
                // on.
                var Errors = Tool.StandardError.ReadToEndAsync();
                string Output = Tool.StandardOutput.ReadToEnd();
                Tool.WaitForExit();
                return (Tool.ExitCode, Output, Errors.Result);
            }
        }
    }
}
