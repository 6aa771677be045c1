/*
 * Uploads DICOM instances one at a time to a DICOMweb HTTP endpoint. Write serializes each dataset
 * to a temporary file through FileTarget. It then POSTs that file as a multipart/related
 * application/dicom body to the base URI plus "/studies" and blocks until the upload finishes.
 * Results and progress live in static members shared by every target: the bags of sent UIDs,
 * retrieve URLs and failed UIDs, the byte counters, the progress callback and LastException.
 * UploadFile stores failures in LastException instead of throwing, and Write rethrows it, so after
 * one failure every later Write for the same study throws at once. A new StudyInstanceUID clears
 * this shared state.
 */
using _fenlaVik.Interfaces;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace _fenlaVik
{
    public class DicomHttpTarget : ITarget
    {
        /// <summary>
        /// Static, so a limit set by any constructor, InitFrom or SendingThreadLimit applies to all
        /// targets; in this class it is only stored and read back.
        /// </summary>
        private static int MaxThreadNumber = 3;
        public string Uri { get; set; }
        public string Username { get; }
        public string Password { get; }
        /// <summary>
        /// Latest recorded failure of the current study; Write rethrows it before doing any work,
        /// and only a change of study clears it.
        /// </summary>
        public static Exception LastException = null;

        /// <summary>
        /// Cancelled only by Stop when PerformHardStop is set; its token goes to SendAsync, so an
        /// in-flight upload is aborted and ends up in LastException.
        /// </summary>
        CancellationTokenSource m_StopTokenSource = new CancellationTokenSource();
        public bool PerformHardStop { get; set; }
        public bool OmitBOT { get; set; }
        public bool UseExtendedOffsetTable { get; set; }

        /// <summary>
        /// Set when Write receives imageIndex -2, passed to the progress callback, reset by
        /// CleanStaticMembers.
        /// </summary>
        public static bool ConversionEnded { get; internal set; } = false;
		
        /// <summary>
        /// Static bags filled by UploadFile from server responses; emptied only when Write sees a
        /// different study.
        /// </summary>
        public static ConcurrentBag<string> SuccessfullySentSOPInstanceUIDs { get; set; } = new ConcurrentBag<string>();
        public static ConcurrentBag<string> SuccessfullySentSOPInstanceURLs { get; set; } = new ConcurrentBag<string>();
        public static ConcurrentBag<string> FailedtoSendSOPInstanceUIDs { get; set; } = new ConcurrentBag<string>();
		
        public static int TimeOutInSeconds { get; set; } = 100;
		public int SendingThreadLimit { get { return MaxThreadNumber; } set { MaxThreadNumber = value; } }

        /// <summary>
        /// StudyInstanceUID of the previous Write; a different value triggers the reset of all
        /// shared state.
        /// </summary>
        private static string CurrentStudyUID;

        public delegate void NetworkSendingProgressCallbackType(double dPartial, double dTotal, bool bConversionEnded);
        /// <summary>
        /// Static, so the non-null callback from the most recent constructor is the one invoked;
        /// CleanStaticMembers sets it back to null.
        /// </summary>
        private static NetworkSendingProgressCallbackType ms_SendingProgressCallback;

        public DicomHttpTarget(string Uri, string Username, string Password, int SendingThreadLimit, bool bPerformHardStop, bool OmitBOT, bool bUseExtendedOffsetTable, NetworkSendingProgressCallbackType delegateSendingProgressCallback)
            : this(bUseExtendedOffsetTable)
        {
            this.Uri = Uri;
            if (this.Uri.EndsWith("/"))
                this.Uri = this.Uri.TrimEnd('/');
            if (this.Uri.EndsWith("\\"))
                this.Uri = this.Uri.TrimEnd('\\');
            this.Username = Username;
            this.Password = Password;
            this.OmitBOT = OmitBOT;
            PerformHardStop = bPerformHardStop;
            // Overwrites the static limit for every other target as well.
            MaxThreadNumber = SendingThreadLimit;
            if (delegateSendingProgressCallback != null)
                ms_SendingProgressCallback = delegateSendingProgressCallback;
        }

        /// <summary>
        /// Leaves Uri, credentials and callback unset; the full constructor chains here first.
        /// </summary>
        public DicomHttpTarget(bool UseExtendedOffsetTable)
        {
            this.UseExtendedOffsetTable = UseExtendedOffsetTable;
        }

        /// <summary>
        /// Paths of every temp file written; UploadFile deletes each one after sending, and CleanUp
        /// removes whatever is left.
        /// </summary>
        static ConcurrentBag<string> m_TempFilePaths = new ConcurrentBag<string>();

        public string[] GetSuccessfullySentSOPInstanceUIDs()
        {
            return SuccessfullySentSOPInstanceUIDs.ToArray();
        }

        /// <summary>
        /// A hard stop aborts the running SendAsync; both stop kinds then delete temp files and
        /// reset counters, callback and ConversionEnded, but keep the result bags and
        /// LastException.
        /// </summary>
        public void Stop()
        {
            if (PerformHardStop)
                m_StopTokenSource.Cancel();
            CleanUp();
            CleanStaticMembers();
        }
        /// <summary>
        /// _summSize totals the bytes of all temp files written; _summSent totals bytes read from
        /// them by progressTracker; they are the callback's total and partial values.
        /// </summary>
        static long _summSize = 0;
        static long _summSent = 0;

        /// <summary>
        /// Copies only the URI and the thread limit; credentials and flags are not taken over.
        /// </summary>
        public void InitFrom(DicomHttpTarget Source)
        {
            this.Uri = Source.Uri;
            MaxThreadNumber = Source.SendingThreadLimit;
        }
        /// <summary>
        /// Returns null on every path that does not throw; outcomes are read from the static bags
        /// instead.
        /// </summary>
        public string Write(IDcmDataSet Data, int imageIndex, string TransferSyntax, string ImageFlavorName = "", int InstanceOrderNumber = 0, string InstanceUID = "", int InConcatenationNumber = -1, string ConcatenationUID = "", bool CanOverwrite = false)
        {
            string curStudyUID = Data.Get<string>(Keyword.StudyInstanceUID);
            // On the first call CurrentStudyUID is null, so nothing is reset.
            if (CurrentStudyUID != null && CurrentStudyUID != curStudyUID)
            {
                LastException = null;
                CleanStaticMembers();
                string instanceUID;
                while (SuccessfullySentSOPInstanceUIDs.TryTake(out instanceUID)) { }
                while (SuccessfullySentSOPInstanceURLs.TryTake(out instanceUID)) { }
                while (FailedtoSendSOPInstanceUIDs.TryTake(out instanceUID)) { }
            }
            CurrentStudyUID = curStudyUID;
            try
            {
                // Fails fast once any earlier instance of this study has failed.
                if (LastException != null)
                {
                    throw LastException;
                }

				string tempFolder = Path.Combine(Path.GetTempPath(), "QUADEDORConverterDicomSend");
                Directory.CreateDirectory(tempFolder);
                string tempFile = Path.GetRandomFileName() + ".tmp";
                // The random name is split into base name and extension for FileTarget; the path
                // f.Write returns is the one tracked, sized and uploaded.
                var f = new FileTarget(false, UseExtendedOffsetTable, tempFolder) { ExplicitLengthSequences = false, BaseFileName = Path.GetFileNameWithoutExtension(tempFile), FileExtension = Path.GetExtension(tempFile) };
                // Instance and concatenation numbering are enabled only when a concatenation
                // number other than -1 is given.
                f.UseInstanceNumber = f.UseInConcatenationNumber = InConcatenationNumber != -1;
                string tempFilePath = f.Write(Data, imageIndex, TransferSyntax, ImageFlavorName, InstanceOrderNumber, InstanceUID, InConcatenationNumber, ConcatenationUID);
                m_TempFilePaths.Add(tempFilePath);
                // Interlocked because progressTracker reads this total from another thread.
                Interlocked.Add(ref _summSize, new FileInfo(tempFilePath).Length);

                if (imageIndex == -2)
                    ConversionEnded = true;

                // On a RegionLocalizer error the written files and counters are discarded and
                // nothing is uploaded; LastException stays unset, so the call returns null.
                if (RegionLocalizer.ErrorDuringCreate)
                {
                    CleanUp();
                    CleanStaticMembers();
                    return null;
                }

                // Wait makes each upload finish before Write returns; UploadFile reports its
                // failures through LastException, which the check below turns into an exception.
                UploadFile(Uri + "/studies", tempFilePath, Data.InstanceUID, Username, Password).Wait();
            }
            catch (Exception ex)
            {
                // A temp file that can't be written fails the study like a refused upload.
                LastException = ex;
                CleanUp();
                CleanStaticMembers();
            }

            if (LastException != null)
            {
                // If nothing has been accepted yet, e.g. the first instance fails, the raw
                // exception is thrown; once any UID was stored, it is wrapped to report a partly
                // uploaded study.
                if (SuccessfullySentSOPInstanceUIDs.IsEmpty)
                    throw LastException;
                else
                    throw new InvalidOperationException($"The following study has been partly uploaded: {curStudyUID}", LastException);
            }

            return null;
        }

        /// <summary>
        /// Builds a POST with Basic authentication and a single application/dicom part holding the
        /// file, then sorts the instance into the sent or failed bags from the JSON response.
        /// </summary>
        private async Task UploadFile(string url, string filePath, string InstanceUID, string User, string Password)
        {
            // A base URI given with backslashes is turned into a URL path.
            url = url.Replace("\\", "/");

            var boundary = Guid.NewGuid().ToString();
            using (var multiPartContent = new MultipartContent("related", "--" + boundary))
            {
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        request.Content = multiPartContent;
                        // Credentials "user:password" are ASCII-encoded and Base64-encoded, e.g.
                        // "a:b" gives "YTpi".
                        var byteArray = Encoding.ASCII.GetBytes(User + ":" + Password);
                        var base64 = Convert.ToBase64String(byteArray);
                        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", base64);
                        var subType = "application/dicom";
                        multiPartContent.Headers.ContentType.Parameters.Add(new
                        NameValueHeaderValue("type", $"\"{subType}\""));
                        FileStream fileToUpload = File.OpenRead(filePath);
                        // Restarts the delta counting for the new file, so progressTracker's first
                        // delta is measured from zero.
                        previousPosition = 0;

                        using (var contentStream = new StreamContent(fileToUpload))
                        {
                            contentStream.Headers.ContentType =
                            new MediaTypeHeaderValue(subType);
                            multiPartContent.Add(contentStream);
                            using (var client = new HttpClient())
                            {
                                var response = default(HttpResponseMessage);
                                client.Timeout = TimeSpan.FromSeconds(TimeOutInSeconds);
                                bool keepTracking = true;
                                try
                                {
                                    // progressTracker polls the stream position on its own task;
                                    // keepTracking is captured by the closure, so setting it false
                                    // in finally ends the loop.
                                    new Task(() => { progressTracker(fileToUpload, ref keepTracking); }).Start();
                                    response = await client.SendAsync(request, m_StopTokenSource.Token);
                                    if (response.IsSuccessStatusCode)
                                    {
                                        string responceJsonData = await response.Content.ReadAsStringAsync();

                                        var SuccessfullyUploadedUIDs = Connector.Utilities.GetSuccessfullyUploadedInstanceUIDListFromJson(responceJsonData);
                                        // Success requires the response to list this instance's
                                        // UID; every UID it lists is then recorded as sent, along
                                        // with the retrieve URLs.
                                        if (SuccessfullyUploadedUIDs != null && SuccessfullyUploadedUIDs.Count > 0 && SuccessfullyUploadedUIDs.Contains(InstanceUID))
                                        {
                                            foreach (var uid in SuccessfullyUploadedUIDs)
                                                SuccessfullySentSOPInstanceUIDs.Add(uid);
                                            var RetriveURLs = Connector.Utilities.GetRetriveURLListFromJson(responceJsonData);
                                            foreach (var retrieveURL in RetriveURLs)
                                                SuccessfullySentSOPInstanceURLs.Add(retrieveURL);
                                        }
                                        else
                                        {
                                            LastException = new InvalidOperationException("Not all instances have been uploaded!");
                                            FailedtoSendSOPInstanceUIDs.Add(InstanceUID);
                                        }

                                        var FailedUploadedUIDs = Connector.Utilities.GetFailUploadedInstanceUIDListFromJson(responceJsonData);
                                        // The failed list is checked even after a success, so a
                                        // UID in both lists still sets LastException.
                                        if (FailedUploadedUIDs != null && FailedUploadedUIDs.Count > 0 && FailedUploadedUIDs.Contains(InstanceUID))
                                        {
                                            LastException = new InvalidOperationException("Not all instances have been uploaded!");
                                            // Guards against adding the UID twice when the success
                                            // check already recorded it as failed.
                                            if (!FailedtoSendSOPInstanceUIDs.Contains(InstanceUID))
                                                FailedtoSendSOPInstanceUIDs.Add(InstanceUID);
                                        }
                                    }
                                    else
                                    {
                                        // Any non-2xx status fails the instance, e.g. "Error: http
                                        // response code: 409 Conflict".
                                        LastException = new InvalidOperationException($"Error: http response code: {(int)response.StatusCode} {response.ReasonPhrase}");
                                    }
                                }
                                catch (OperationCanceledException ex)
                                {
                                    LastException = ex;
                                }
                                catch (Exception ex)
                                {
                                    LastException = ex;
                                }
                                finally
                                {
                                    // Runs on success, failure and cancellation: stops the tracker
                                    // and deletes the temp file, ignoring delete errors; the path
                                    // stays in m_TempFilePaths for CleanUp.
                                    keepTracking = false;
                                    response?.Dispose();
                                    try { File.Delete(filePath); }
                                    catch { }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors raised outside the send, such as opening the file, carry the URL in
                    // their Data.
                    ex.Data.Add("URL in use", url);
                    LastException = ex;
                }
            }
        }

        long previousPosition = 0;
        /// <summary>
        /// Adds the bytes read since the last poll to the shared total, e.g. position 4096 after
        /// 1024 adds 3072.
        /// </summary>
        private void progressTracker(FileStream streamToTrack, ref bool keepTracking)
        {
            while (keepTracking)
            {
                var curPos = streamToTrack.Position;
                var newPos = curPos - previousPosition;
                previousPosition = curPos;

                Interlocked.Add(ref _summSent, newPos);

                if (ms_SendingProgressCallback != null)
                    ms_SendingProgressCallback(_summSent, _summSize, ConversionEnded);

                // Callback rate is at most about ten per second.
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Drains the bag with TryTake; delete errors are swallowed, since most files are already
        /// gone after upload.
        /// </summary>
        static void CleanUp()
        {
            while (!m_TempFilePaths.IsEmpty)
            {
                string temp;
                if (m_TempFilePaths.TryTake(out temp))
                {
                    try
                    {
                        File.Delete(temp);
                    }
                    catch (Exception) { }
                }
            }
        }
        /// <summary>
        /// Leaves the result bags, LastException and CurrentStudyUID untouched.
        /// </summary>
        static void CleanStaticMembers()
        {
            ConversionEnded = false;
            ms_SendingProgressCallback = null;
            _summSize = 0;
            _summSent = 0;
        }
    }
}
