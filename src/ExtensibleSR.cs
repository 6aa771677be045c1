using _fenlaVik.Interfaces;
using System;
using System.Globalization;
using System.Numerics;

namespace _fenlaVik
{
    /// <summary>
    /// A Comprehensive SR document about one referenced image. Init makes a fresh data set with
    /// the SR header; a derived class merges its content tree into it.
    /// </summary>
    public class ExtensibleSR
    {
        private const string c_ComprehensiveSRStorage = "1.2.840.10008.5.1.4.1.1.88.33";
        private readonly CompositeInstance m_ReferencedInstance;

        protected IDcmDataSet DataSet { get; private set; }

        public ExtensibleSR(CompositeInstance ReferencedInstance)
        {
            m_ReferencedInstance = ReferencedInstance;
        }

        /// <summary>
        /// Every call makes a new SR instance in a new series of the referenced image's study.
        /// </summary>
        protected void Init()
        {
            DateTime Now = DateTime.Now;
            DataSet = new DcmDataSet();
            DataSet.Set(Keyword.SpecificCharacterSet, "ISO_IR 192");
            DataSet.Set(Keyword.SOPClassUID, c_ComprehensiveSRStorage);
            DataSet.Set(Keyword.SOPInstanceUID, CreateUID());
            DataSet.Set(Keyword.StudyInstanceUID, m_ReferencedInstance.StudyUID);
            DataSet.Set(Keyword.SeriesInstanceUID, CreateUID());
            DataSet.Set(Keyword.Modality, "SR");
            DataSet.Set(Keyword.ContentDate, Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            DataSet.Set(Keyword.ContentTime, Now.ToString("HHmmss", CultureInfo.InvariantCulture));
            DataSet.Set(Keyword.CompletionFlag, "COMPLETE");
            DataSet.Set(Keyword.VerificationFlag, "UNVERIFIED");
            DataSet.Set(Keyword.InstanceNumber, "1");
            DataSet.Set(Keyword.SeriesNumber, "1");
            DataSet.Set(Keyword.PatientName, "");
            DataSet.Set(Keyword.PatientID, "");
        }

        /// <summary>
        /// "2.25." followed by a random UUID read as an unsigned decimal number.
        /// </summary>
        private static string CreateUID()
        {
            return "2.25." + new BigInteger(Guid.NewGuid().ToByteArray(true), true, true).ToString(CultureInfo.InvariantCulture);
        }
    }
}
