using _fenlaVik.Interfaces;

namespace _fenlaVik
{
	/// <summary>
	/// To be able to use what is common between a multiresolution storage backend and its current Map Handler (such as DICOMNetwork)
	/// as any other storage to be used with these storage backends.
	/// </summary>
	public interface ITarget
	{
        /// <summary>
        /// When set, the basic offset table is left out of written data.
        /// </summary>
        bool OmitBOT { get; set; }

		/// <summary>
		/// Returns an identifier for the written instance; a concatenation number of -1 means no
		/// concatenation.
		/// </summary>
		string Write(IDcmDataSet Data, int imageIndex, string TransferSyntax, string ImageFlavorName = "", int InstanceNumber = 0, string InstanceUID = "", int InConcatenationNumber = -1, string ConcatenationUID = "", bool CanOverwrite = false);
		void Stop();
		string[] GetSuccessfullySentSOPInstanceUIDs();
	}
}
