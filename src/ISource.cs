namespace _fenlaVik
{
	/// <summary>
	/// Required for all Map Handler sources to supply the very common details needed for a map handler to be built and used.
	/// </summary>
	public interface ISource
	{
		void Stop();
		void Close();
		OpticalPathsCommonData GetOpticalPaths(bool IsExtendedFocus, int ZoomLevel);
		/// <summary>
		/// Gives the Z coordinates of the focal planes at one zoom level.
		/// </summary>
		double[] GetZStackCoords(int ZoomLevel);
		int GetZStackCount(int ZoomLevel);
		double GetObjectiveLensPower(int OrdinalNumber);
	}
}
