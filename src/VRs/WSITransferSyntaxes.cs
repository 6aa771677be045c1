namespace _fenlaVik.VRs
{
    /// <summary>
    /// Transfer syntaxes an image can be written with; TypeHelper maps each to its UID.
    /// </summary>
    public enum WSITransferSyntaxes
    {
        JPEG2000
    }
}
