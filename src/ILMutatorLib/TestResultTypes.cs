using System.Xml.Serialization;

namespace ILMutatorLib
{
    /// <summary>
    /// Root of the result file that NUnit 2.x's console runner writes; only the members that Test
    /// and TestManager read are mapped, the rest of the file is skipped.
    /// </summary>
    [XmlRoot("test-results")]
    public class resultType
    {
        [XmlElement("test-suite")]
        public testsuiteType testsuite { get; set; }
    }

    public class testsuiteType
    {
        public resultsType results { get; set; }
    }

    /// <summary>
    /// The suites and test cases of one suite, in document order.
    /// </summary>
    public class resultsType
    {
        [XmlElement("test-suite", typeof(testsuiteType))]
        [XmlElement("test-case", typeof(testcaseType))]
        public object[] Items { get; set; }
    }

    /// <summary>
    /// success and time are kept as the strings of the file ("True", "0.052").
    /// </summary>
    public class testcaseType
    {
        [XmlAttribute]
        public string success { get; set; }

        [XmlAttribute]
        public string time { get; set; }
    }
}
