using _fenlaVik.Interfaces;
using _fenlaVik.VRs;

namespace _fenlaVik
{
	/// <summary>
	/// To provide multiresolution and map handler with an interface to not only read images from the file system (like a normal WSI modality) but
	/// RESTAPI based services (which are also based on filesystem, but have separated data regions) and imageIdentification based services (which are location based
	/// services with a very different implementation than filebased)
	/// </summary>
	public interface IDirectorySource : ISource
	{
		/// <summary>
		/// Tells whether the source provides an extended-focus image alongside its Z planes.
		/// </summary>
		bool IsExtendedFocus();
		IDcmDataSet OpenZoomLevel(bool IsExtendedFocus, int ZoomLevel, bool DoIndex = true);
		/// <summary>
		/// Returns false when no label image is available; the out values are then not meaningful.
		/// </summary>
		bool GetLabelImage(out byte[] LabelImage, out WSITransferSyntaxes TransferSyntax, out ushort SamplesPerPixel, out ushort BitsStored, out ushort Width, out ushort Height, out string Barcode);
		bool GetGeneratedPreviewImage(out byte[]  PreviewImage, out WSITransferSyntaxes TransferSyntax, out ushort SamplesPerPixel, out ushort BitsStored, out ushort Width, out ushort Height);
		/// <summary>
		/// Tells whether tiles come in increasing Morton code order.
		/// </summary>
		bool IsIncrementalMortonCode();
	}
}
