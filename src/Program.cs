/*
 * Command-line entry point. It reads an annotation export, builds an SR document for one
 * referenced image and hands it to either a file target or an HTTP target. It then prints the SOP
 * Instance UIDs the target reports as stored. Exit code 0 means written; 1 means bad arguments, no
 * annotations or any exception.
 */
using System;
using System.IO;

namespace _fenlaVik
{
    internal static class Program
    {
        /// <summary>
        /// The referenced image's SOP Class is always this constant; only the three UIDs come from
        /// the arguments.
        /// </summary>
        private const string c_VLWholeSlideMicroscopyImageStorage = "1.2.840.10008.5.1.4.1.1.77.1.6";

        /// <summary>
        /// Turns an annotation export into an SR of the referenced whole-slide image and saves it
        /// into a folder, or uploads it to a DICOMweb root given by an http or https URL.
        /// </summary>
        private static int Main(string[] Args)
        {
            if (Args.Length < 5)
            {
                Console.WriteLine("Usage: <annotations.xml> <study UID> <series UID> <image SOP Instance UID> <folder | DICOMweb URL> [user] [password]");
                return 1;
            }
            ITarget Target = null;
            try
            {
                var Document = new AnnotationDocument(new CompositeInstance(Args[1], Args[2], c_VLWholeSlideMicroscopyImageStorage, Args[3]));
                if (!Document.CreateAnnotations(File.ReadAllBytes(Args[0])))
                {
                    Console.Error.WriteLine($"{Args[0]} holds no annotations.");
                    return 1;
                }
                // Only an http or https prefix, in any case, selects the web target; anything else
                // is treated as a folder.
                if (Args[4].StartsWith("http://", StringComparison.OrdinalIgnoreCase) || Args[4].StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    Target = new DicomHttpTarget(Args[4], Args.Length > 5 ? Args[5] : "", Args.Length > 6 ? Args[6] : "", 1, false, false, false,
                        (Sent, Total, ConversionEnded) => Console.WriteLine($"Sent {Sent} of {Total} bytes"));
                }
                else
                {
                    Target = new FileTarget(false, false, Args[4]);
                }
                Document.Write(Target);
                foreach (string InstanceUID in Target.GetSuccessfullySentSOPInstanceUIDs())
                    Console.WriteLine(InstanceUID);
                return 0;
            }
            catch (Exception Error)
            {
                Console.Error.WriteLine(Error.Message);
                return 1;
            }
            finally
            {
                // Runs on every exit once the try has started; Target is still null if the failure
                // came before it was made.
                Target?.Stop();
            }
        }
    }
}
