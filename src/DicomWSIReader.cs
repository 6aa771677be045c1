/*
 * Declares DicomWSIReader, an empty class with only a parameterless constructor.
 */
namespace _fenlaVik
{
	public class DicomWSIReader
	{
		public DicomWSIReader()
		{
		}
	}
}
