using _fenlaVik.Interfaces;

namespace _fenlaVik
{
	/// <summary>
	/// To provide multiresolution with access to the data encoded in image frame but not as a DICOM image frame. 
	/// </summary>
	public interface IRandomAccessSource : ISource
	{
		/// <summary>
		/// Returns the scan map bytes for a zoom level and its size through the out values.
		/// </summary>
		byte[] GetScanmap(int ZoomLevel, out long Width, out long Height);
		bool GetScanmapSizes(int ZoomLevel, out long Width, out long Height);
		bool IsUnmixedBrightfield();
		/// <summary>
		/// Reports through the out value whether reading this tile moved to another instance.
		/// </summary>
		byte[] ReadEncodedTile(int ZoomLevel, int ZStack, int ScanmapX, int ScanmapY, int Channel, out bool HasChangedInstance);
		byte[] ReadEncodedTileFromExtendedFocus(int ZoomLevel, int ScanmapX, int ScanmapY, int Channel, out bool HasChangedInstance);
		IDcmDataSet GetCurrentInstance(bool IsExtendedFocus, int ZoomLevel);
	}
}
