/*
 * Records a test run in a form XmlSerializer can write: a start and finish time and, for each
 * assembly, a name, a path and one entry per operator. Each operator entry holds the number of
 * mutants and the number of killed mutants. Save writes the whole tree as one XML file in
 * tests_results below the current directory, named from the start time. Every type has an implicit
 * public parameterless constructor and public read/write properties, which XmlSerializer uses to
 * write it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace ILMutatorLib
{
    public class TestResults
    {
        private List<AssemblyTestResults> m_listAsmTestResults = new List<AssemblyTestResults>();
        private DateTime m_timeOfStart;
        private DateTime m_timeOfFinish;

        public DateTime TimeOfStart
        {
            get { return m_timeOfStart; }
            set { m_timeOfStart = value; }
        }

        public DateTime TimeOfFinish
        {
            get { return m_timeOfFinish; }
            set { m_timeOfFinish = value; }
        }

        public List<AssemblyTestResults> ListAsmTestResults
        {
            get { return m_listAsmTestResults; }
            set { m_listAsmTestResults = value; }
        }

        public void Save()
        {
            if (!Directory.Exists("tests_results"))
            {
                Directory.CreateDirectory("tests_results");
            }
            // Colons are removed from the time so it can go into a file name; the date is written
            // as yyyy-MM-dd, so no date separator of the current culture can split the name.
            string time = this.TimeOfStart.ToLongTimeString();
            time = time.Replace(":", "");
            string output = @".\tests_results\" + this.TimeOfStart.ToString("yyyy-MM-dd") + "_" + time + ".xml";
            // FileMode.Create replaces a file of the same name, so two runs started in the same
            // second keep only the later one. The path uses backslashes, as on Windows.
            FileStream file = new FileStream(output, FileMode.Create);
            using (file)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(TestResults));
                serializer.Serialize(file, this);
            }
        }
    }

    public class AssemblyTestResults
    {
        private string m_assemblyName;
        private string m_assemblyPath;
        /// <summary>
        /// The list starts empty, so a new entry serializes with an empty operator list rather than
        /// none.
        /// </summary>
        private List<OperatorMutantsCount> m_listOperatorMutants = new List<OperatorMutantsCount>();

        public string AssemblyName
        {
            get { return m_assemblyName; }
            set { m_assemblyName = value; }
        }

        public string AssemblyPath
        {
            get { return m_assemblyPath; }
            set { m_assemblyPath = value; }
        }

        public List<OperatorMutantsCount> ListOperatorMutants
        {
            get { return m_listOperatorMutants; }
            set { m_listOperatorMutants = value; }
        }
    }

    /// <summary>
    /// Both counts are set by the caller; nothing here checks that killed stays at or below all.
    /// </summary>
    public class OperatorMutantsCount
    {
        private string m_operatorName;
        private int m_allMutantsCount;
        private int m_killedMutantsCount;

        public string OperatorName
        {
            get { return m_operatorName; }
            set { m_operatorName = value; }
        }

        public int AllMutantsCount
        {
            get { return m_allMutantsCount; }
            set { m_allMutantsCount = value; }
        }

        public int KilledMutantsCount
        {
            get { return m_killedMutantsCount; }
            set { m_killedMutantsCount = value; }
        }
    }
}
