namespace _fenlaVik
{
    /// <summary>
    /// Tells whether making a region localizer image failed. This program makes no region
    /// localizer image, so nothing sets the flag and it stays false.
    /// </summary>
    public static class RegionLocalizer
    {
        public static bool ErrorDuringCreate { get; internal set; }
    }
}
