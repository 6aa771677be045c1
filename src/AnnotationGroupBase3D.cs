using System.Drawing;

namespace _fenlaVik
{
    public class AnnotationGroupBase3D : AnnotationGroupBase
    {
        /// <summary>
        /// Only code in the same assembly can construct this; it passes the other arguments to the
        /// base constructor and stores the extended-focus flag, which defaults to true.
        /// </summary>
        internal AnnotationGroupBase3D(string Label, bool IsColorOverridden, Color LineColor, string Note = null, string ID = null, string[] OnOpticalPaths=null, bool IsAppliedtoExtendedFocus = true)
            : base(Label, IsColorOverridden, LineColor, Note, ID, OnOpticalPaths)
        {
            GroupIsAppliedToExtendedFocus = IsAppliedtoExtendedFocus;
        }

        /// <summary>
        /// Settable after construction, so the constructor's value is only the starting state.
        /// </summary>
        public bool GroupIsAppliedToExtendedFocus { get; set; }
    }
}
