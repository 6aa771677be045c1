namespace _fenlaVik.Values
{
    /// <summary>
    /// A content item's concept name (null for items that have none, such as SCOORD or by
    /// reference items) and its value type.
    /// </summary>
    public class ContentCodeSequence
    {
        public CodeSequence ConceptName { get; }
        public ValueTypes ValueType { get; }

        public ContentCodeSequence(CodeSequence ConceptName, ValueTypes ValueType)
        {
            this.ConceptName = ConceptName;
            this.ValueType = ValueType;
        }
    }
}
