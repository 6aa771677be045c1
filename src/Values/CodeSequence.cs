using System.Collections.Generic;

namespace _fenlaVik.Values
{
    /// <summary>
    /// One coded concept: code value, coding scheme and meaning.
    /// </summary>
    public class CodeSequence
    {
        public string CodeValue { get; }
        public string CodingSchemeDesignator { get; }
        public string CodeMeaning { get; }

        public CodeSequence(string CodeValue, string CodingSchemeDesignator, string CodeMeaning)
        {
            this.CodeValue = CodeValue;
            this.CodingSchemeDesignator = CodingSchemeDesignator;
            this.CodeMeaning = CodeMeaning;
        }

        /// <summary>
        /// The code as a sequence of one item, the form a content item dictionary holds it in.
        /// </summary>
        public IList<IDictionary<Keyword, object>> ToSequence()
        {
            return new List<IDictionary<Keyword, object>>
            {
                new Dictionary<Keyword, object>
                {
                    { Keyword.CodeValue, CodeValue },
                    { Keyword.CodingSchemeDesignator, CodingSchemeDesignator },
                    { Keyword.CodeMeaning, CodeMeaning }
                }
            };
        }
    }
}
