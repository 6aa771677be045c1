using _fenlaVik.Interfaces;
using _fenlaVik.VRs;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace _fenlaVik
{
    /// <summary>
    /// Writes each data set into Folder as a DICOM Part 10 file: a 128-byte preamble, "DICM", the
    /// group 0002 meta information, then the data set in explicit VR little endian.
    /// </summary>
    public class FileTarget : ITarget
    {
        private const string c_ImplementationClassUID = "2.25.20512958435075156551430212527732496755";
        private const uint c_UndefinedLength = 0xFFFFFFFF;
        // These VRs have two reserved bytes and a 4-byte length; all others a 2-byte length.
        private static readonly HashSet<string> c_LongLengthVRs = new HashSet<string> { "OB", "OW", "SQ", "UT", "UN", "UR" };

        private readonly List<string> m_WrittenSOPInstanceUIDs = new List<string>();

        /// <summary>
        /// A report has no pixel data, so there is no offset table to leave out.
        /// </summary>
        public bool OmitBOT { get; set; }
        public bool UseExtendedOffsetTable { get; set; }
        public string Folder { get; }
        /// <summary>
        /// When false, sequences and items have undefined length and end with delimiters.
        /// </summary>
        public bool ExplicitLengthSequences { get; set; }
        /// <summary>
        /// When null, the file is named by the SOP Instance UID.
        /// </summary>
        public string BaseFileName { get; set; }
        public string FileExtension { get; set; } = ".dcm";
        public bool UseInstanceNumber { get; set; }
        public bool UseInConcatenationNumber { get; set; }

        public FileTarget(bool OmitBOT, bool UseExtendedOffsetTable, string Folder)
        {
            this.OmitBOT = OmitBOT;
            this.UseExtendedOffsetTable = UseExtendedOffsetTable;
            this.Folder = Folder;
        }

        /// <summary>
        /// Returns the written file's path. Unless CanOverwrite is set, an existing file is not
        /// replaced and an IOException is thrown.
        /// </summary>
        public string Write(IDcmDataSet Data, int imageIndex, string TransferSyntax, string ImageFlavorName = "", int InstanceOrderNumber = 0, string InstanceUID = "", int InConcatenationNumber = -1, string ConcatenationUID = "", bool CanOverwrite = false)
        {
            string FileName = BaseFileName ?? Data.InstanceUID;
            if (UseInstanceNumber)
                FileName += "_" + InstanceOrderNumber;
            if (UseInConcatenationNumber)
                FileName += "_" + InConcatenationNumber;
            string FilePath = Path.Combine(Folder, FileName + FileExtension);

            var Meta = new DcmDataSet();
            Meta.Set(Keyword.FileMetaInformationGroupLength, 0u);
            Meta.Set(Keyword.FileMetaInformationVersion, new byte[] { 0, 1 });
            Meta.Set(Keyword.MediaStorageSOPClassUID, Data.Get<string>(Keyword.SOPClassUID));
            Meta.Set(Keyword.MediaStorageSOPInstanceUID, Data.InstanceUID);
            Meta.Set(Keyword.TransferSyntaxUID, TransferSyntax);
            Meta.Set(Keyword.ImplementationClassUID, c_ImplementationClassUID);
            // The group length counts the bytes after its own 12-byte element.
            Meta.Set(Keyword.FileMetaInformationGroupLength, (uint)(Encode(Meta).Length - 12));

            using (var Writer = new BinaryWriter(new FileStream(FilePath, CanOverwrite ? FileMode.Create : FileMode.CreateNew)))
            {
                Writer.Write(new byte[128]);
                Writer.Write(Encoding.ASCII.GetBytes("DICM"));
                Writer.Write(Encode(Meta));
                Writer.Write(Encode(Data));
            }
            m_WrittenSOPInstanceUIDs.Add(Data.InstanceUID);
            return FilePath;
        }

        public void Stop()
        {
        }

        public string[] GetSuccessfullySentSOPInstanceUIDs()
        {
            return m_WrittenSOPInstanceUIDs.ToArray();
        }

        private byte[] Encode(IDcmDataSet Data)
        {
            using (var Stream = new MemoryStream())
            using (var Writer = new BinaryWriter(Stream))
            {
                foreach (var Attribute in Data)
                {
                    string VR = TypeHelper.KeywordVRTable[Attribute.Key];
                    bool IsUndefinedLength = VR == "SQ" && !ExplicitLengthSequences;
                    byte[] Value = VR == "SQ" ? EncodeItems((IList<IDcmDataSet>)Attribute.Value) : EncodeValue(VR, Attribute.Value);
                    WriteTag(Writer, (uint)Attribute.Key);
                    Writer.Write(Encoding.ASCII.GetBytes(VR));
                    if (c_LongLengthVRs.Contains(VR))
                    {
                        Writer.Write((ushort)0);
                        Writer.Write(IsUndefinedLength ? c_UndefinedLength : (uint)Value.Length);
                    }
                    else
                    {
                        Writer.Write((ushort)Value.Length);
                    }
                    Writer.Write(Value);
                    if (IsUndefinedLength)
                        WriteDelimiter(Writer, 0xFFFEE0DD);
                }
                Writer.Flush();
                return Stream.ToArray();
            }
        }

        private byte[] EncodeItems(IList<IDcmDataSet> Items)
        {
            using (var Stream = new MemoryStream())
            using (var Writer = new BinaryWriter(Stream))
            {
                foreach (var Item in Items)
                {
                    byte[] ItemBytes = Encode(Item);
                    WriteTag(Writer, 0xFFFEE000);
                    Writer.Write(ExplicitLengthSequences ? (uint)ItemBytes.Length : c_UndefinedLength);
                    Writer.Write(ItemBytes);
                    if (!ExplicitLengthSequences)
                        WriteDelimiter(Writer, 0xFFFEE00D);
                }
                Writer.Flush();
                return Stream.ToArray();
            }
        }

        /// <summary>
        /// Numbers in binary, little endian; text padded to an even length, UIDs with a zero byte
        /// and other text with a space. A null text is written empty.
        /// </summary>
        private static byte[] EncodeValue(string VR, object Value)
        {
            if (Value is byte[] Bytes)
                return Bytes;
            if (Value is uint Number)
                Value = new[] { Number };
            using (var Stream = new MemoryStream())
            using (var Writer = new BinaryWriter(Stream))
            {
                switch (Value)
                {
                    case uint[] Numbers:
                        foreach (uint Item in Numbers)
                            Writer.Write(Item);
                        break;
                    case float[] Floats:
                        foreach (float Item in Floats)
                            Writer.Write(Item);
                        break;
                    default:
                        Writer.Write(Encoding.UTF8.GetBytes((string)Value ?? ""));
                        if (Stream.Length % 2 == 1)
                            Writer.Write(VR == "UI" ? (byte)0 : (byte)' ');
                        break;
                }
                Writer.Flush();
                return Stream.ToArray();
            }
        }

        private static void WriteTag(BinaryWriter Writer, uint Tag)
        {
            Writer.Write((ushort)(Tag >> 16));
            Writer.Write((ushort)Tag);
        }

        private static void WriteDelimiter(BinaryWriter Writer, uint Tag)
        {
            WriteTag(Writer, Tag);
            Writer.Write(0u);
        }
    }
}
