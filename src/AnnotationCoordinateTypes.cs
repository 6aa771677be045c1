/*
 * Lists the annotation coordinate kinds Empty, TwoD and ThreeD.
 */
namespace _fenlaVik
{
	public enum AnnotationCoordinateTypes
	{
		Empty,
		TwoD,
		ThreeD
	}
}
