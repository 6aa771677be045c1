namespace _fenlaVik
{
    /// <summary>
    /// The image a report refers to, by its study, series, SOP Class and SOP Instance UIDs.
    /// </summary>
    public class CompositeInstance
    {
        public string StudyUID { get; }
        public string SeriesUID { get; }
        public string SOPClassUID { get; }
        public string SOPInstanceUID { get; }

        public CompositeInstance(string StudyUID, string SeriesUID, string SOPClassUID, string SOPInstanceUID)
        {
            this.StudyUID = StudyUID;
            this.SeriesUID = SeriesUID;
            this.SOPClassUID = SOPClassUID;
            this.SOPInstanceUID = SOPInstanceUID;
        }
    }
}
