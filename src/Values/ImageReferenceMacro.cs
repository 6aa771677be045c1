namespace _fenlaVik.Values
{
    /// <summary>
    /// The value of an IMAGE content item: the referenced image's SOP Class and Instance UIDs.
    /// </summary>
    public class ImageReferenceMacro
    {
        public string SOPClassUID { get; }
        public string SOPInstanceUID { get; }

        public ImageReferenceMacro(string SOPClassUID, string SOPInstanceUID)
        {
            this.SOPClassUID = SOPClassUID;
            this.SOPInstanceUID = SOPInstanceUID;
        }
    }
}
