/*
 * Integration tests of DicomHttpTarget against a live DICOMweb server. A report is uploaded and
 * the server is queried to confirm its instances, and failures are provoked by a wrong password, a
 * port nobody listens on and an unwritable temp folder. The tests read back DicomHttpTarget's
 * static lists of sent UIDs and retrieve URLs, so their counts rely on the per-study reset that
 * the second test checks. The last test feeds a hand-written STOW-RS JSON answer straight to the
 * Connector.Utilities parsers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace _fenlaVik.Tests
{
    /// <summary>
    /// One test moves the temp folder, so no other test runs beside these.
    /// </summary>
    [CollectionDefinition("DicomHttpTarget", DisableParallelization = true)]
    public class DicomHttpTargetCollection
    {
    }

    /// <summary>
    /// Runs against the Orthanc that tests/run starts; its DICOMweb root is in DICOMWEB_URL and
    /// its user is the one in tests/orthanc.json. DicomHttpTarget keeps its state in statics, so
    /// these tests run one at a time and each uses a study of its own.
    /// </summary>
    [Collection("DicomHttpTarget")]
    public class DicomHttpTargetTests
    {
        private const string c_User = "tester";
        private const string c_Password = "secret";
        private static readonly string ms_Url = Environment.GetEnvironmentVariable("DICOMWEB_URL");

        private static void Upload(string StudyUID, string Url, string Password, DicomHttpTarget.NetworkSendingProgressCallbackType Progress = null)
        {
            // Each call writes the whole AllTypes report into the given study, so one call adds
            // one instance.
            TestReport.Write(new DicomHttpTarget(Url, c_User, Password, 1, false, false, false, Progress), StudyUID);
        }

        [Fact]
        public async Task TheReportUploadsAndTheServerListsIt()
        {
            string StudyUID = TestReport.NewUID();
            // Both uploads share one study, so the static list still holds the first instance when
            // the second is sent, and ends with two.
            Upload(StudyUID, ms_Url, c_Password);
            var Progress = new List<(double Sent, double Total)>();
            Upload(StudyUID, ms_Url, c_Password, (Sent, Total, Ended) => Progress.Add((Sent, Total)));

            Assert.Equal(2, DicomHttpTarget.SuccessfullySentSOPInstanceUIDs.Count);
            Assert.NotEmpty(Progress);
            // Sent never exceeds Total in any report, and a final total above 1000 rules out an
            // empty or tiny body.
            Assert.All(Progress, Counts => Assert.InRange(Counts.Sent, 0, Counts.Total));
            Assert.True(Progress.Last().Total > 1000);
            foreach (string InstanceUID in DicomHttpTarget.SuccessfullySentSOPInstanceUIDs)
            {
                // Each instance has one retrieve URL ending in /instances/ and its UID; cutting
                // that part off leaves the series URL, whose instance list must then contain the
                // UID.
                string RetrieveURL = DicomHttpTarget.SuccessfullySentSOPInstanceURLs.Single(Url => Url.EndsWith("/instances/" + InstanceUID));
                string SeriesURL = RetrieveURL.Substring(0, RetrieveURL.LastIndexOf("/instances/"));
                using (var Client = new HttpClient())
                {
                    // HTTP Basic credentials: base64 of user:password, the same account the target
                    // uploads with.
                    Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(c_User + ":" + c_Password)));
                    Assert.Contains(InstanceUID, await Client.GetStringAsync(SeriesURL + "/instances"));
                }
            }
        }

        [Fact]
        public void ARefusalFailsTheStudyAndANewStudyStartsAfresh()
        {
            var Refusal = Assert.Throws<InvalidOperationException>(() => Upload(TestReport.NewUID(), ms_Url, "wrong"));
            // The server's 401 for the wrong password surfaces as an InvalidOperationException,
            // and no instance counts as sent.
            Assert.StartsWith("Error: http response code: 401", Refusal.Message);
            Assert.Empty(DicomHttpTarget.SuccessfullySentSOPInstanceUIDs);

            // A fresh study after the failure starts from an empty list, so exactly one instance
            // is listed.
            Upload(TestReport.NewUID(), ms_Url, c_Password);
            Assert.Single(DicomHttpTarget.SuccessfullySentSOPInstanceUIDs);
        }

        [Fact]
        public void AServerThatIsNotListeningFailsWithTheConnectionError()
        {
            // Port 0 lets the system pick a free port; stopping the listener at once leaves that
            // port with nothing listening.
            var Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            int ClosedPort = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Listener.Stop();

            // UriBuilder keeps the host and path of the DICOMweb root and swaps only the port.
            Assert.Throws<HttpRequestException>(() => Upload(TestReport.NewUID(), new UriBuilder(ms_Url) { Port = ClosedPort }.ToString(), c_Password));
        }

        [Fact]
        public void ATempFileThatCannotBeWrittenFailsTheUpload()
        {
            // TMPDIR names a file, so no temp folder can be made below it.
            string NotAFolder = Path.GetTempFileName();
            // Kept so the finally block can put it back; it is null when the variable was unset,
            // and setting null removes the variable again.
            string TempPath = Environment.GetEnvironmentVariable("TMPDIR");
            Environment.SetEnvironmentVariable("TMPDIR", NotAFolder);
            try
            {
                // ThrowsAny, unlike Throws, also passes for types derived from IOException.
                Assert.ThrowsAny<IOException>(() => Upload(TestReport.NewUID(), ms_Url, c_Password));
            }
            finally
            {
                // Restored even when the assertion fails, because the variable is process-wide and
                // later tests in this process need a working temp folder.
                Environment.SetEnvironmentVariable("TMPDIR", TempPath);
                File.Delete(NotAFolder);
            }
        }

        [Fact]
        public void TheStowAnswerIsReadForSentFailedAndRetrieveLists()
        {
            // A STOW-RS answer in DICOM JSON: the study RetrieveURL (0008,1190), a
            // FailedSOPSequence (0008,1198) item for 1.2.3, and a ReferencedSOPSequence
            // (0008,1199) item for 1.2.4 with its own RetrieveURL.
            string Answer = "{\"00081190\":{\"vr\":\"UR\",\"Value\":[\"http://server/studies/1\"]}," +
                "\"00081198\":{\"vr\":\"SQ\",\"Value\":[{\"00081150\":{\"vr\":\"UI\",\"Value\":[\"1.2\"]},\"00081155\":{\"vr\":\"UI\",\"Value\":[\"1.2.3\"]},\"00081197\":{\"vr\":\"US\",\"Value\":[272]}}]}," +
                "\"00081199\":{\"vr\":\"SQ\",\"Value\":[{\"00081155\":{\"vr\":\"UI\",\"Value\":[\"1.2.4\"]},\"00081190\":{\"vr\":\"UR\",\"Value\":[\"http://server/studies/1/series/2/instances/1.2.4\"]}}]}}";
            Assert.Equal(new[] { "1.2.4" }, Connector.Utilities.GetSuccessfullyUploadedInstanceUIDListFromJson(Answer));
            Assert.Equal(new[] { "1.2.3" }, Connector.Utilities.GetFailUploadedInstanceUIDListFromJson(Answer));
            // Only the instance URL inside ReferencedSOPSequence is listed, not the study URL at
            // the top level.
            Assert.Equal(new[] { "http://server/studies/1/series/2/instances/1.2.4" }, Connector.Utilities.GetRetriveURLListFromJson(Answer));

            // Sequences that are present but have no Value array give empty lists rather than an
            // error.
            string WithoutValues = "{\"00081198\":{\"vr\":\"SQ\"},\"00081199\":{\"vr\":\"SQ\"}}";
            Assert.Empty(Connector.Utilities.GetSuccessfullyUploadedInstanceUIDListFromJson(WithoutValues));
            Assert.Empty(Connector.Utilities.GetFailUploadedInstanceUIDListFromJson(WithoutValues));
            Assert.Empty(Connector.Utilities.GetRetriveURLListFromJson(WithoutValues));
        }
    }
}
