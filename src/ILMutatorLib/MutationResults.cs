/*
 * Records a mutation run in a form XmlSerializer can write: a start and finish time and, for each
 * assembly, a name, a path and a list of operator entries. Each operator entry holds an operator
 * name, an application count and a time kept as text. Save writes the whole tree as one XML file
 * whose name comes from the start time. Every type here has an implicit public parameterless
 * constructor and public read/write properties, which is what XmlSerializer uses to write it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace ILMutatorLib
{
    public class MutationResults
    {
        private List<AssemblyMutationResult> m_listAsmMutRes = new List<AssemblyMutationResult>();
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

        public List<AssemblyMutationResult> ListAsmMutRes
        {
            get { return m_listAsmMutRes; }
            set { m_listAsmMutRes = value; }
        }

        /// <summary>
        /// Writes into mutation_results below the current directory and creates that folder on
        /// first use. The path is built with backslashes, as on Windows. ToLongTimeString follows
        /// the current culture; with a long time of 14:05:09, removing the colons gives 140509, for
        /// a name like yyyy-MM-dd_140509.xml. FileMode.Create replaces an existing file, so two
        /// runs started in the same second end up with one file.
        /// </summary>
        public void Save()
        {
            if (!Directory.Exists("mutation_results"))
            {
                Directory.CreateDirectory("mutation_results");
            }
            string time = this.TimeOfStart.ToLongTimeString();
            time = time.Replace(":", "");
            string output = @".\mutation_results\" + this.TimeOfStart.ToString("yyyy-MM-dd") + "_" + time + ".xml";
            FileStream file = new FileStream(output, FileMode.Create);
            using (file)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(MutationResults));
                serializer.Serialize(file, this);
            }
        }
    }

    public class AssemblyMutationResult
    {
        private string m_assemblyName;
        private string m_assemblyPath;
        private List<OperatorCountTime> m_listOpCountTime = new List<OperatorCountTime>();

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

        public List<OperatorCountTime> ListOpCountTime
        {
            get { return m_listOpCountTime; }
            set { m_listOpCountTime = value; }
        }
    }

    public class OperatorCountTime
    {
        private string m_operatorName;
        private int m_operatorApplicationCount;
        private string m_timeOfApplication;

        public string OperatorName
        {
            get { return m_operatorName; }
            set { m_operatorName = value; }
        }

        public int OperatorApplicationCount
        {
            get { return m_operatorApplicationCount; }
            set { m_operatorApplicationCount = value; }
        }

        public string TimeOfApplication
        {
            get { return m_timeOfApplication; }
            set { m_timeOfApplication = value; }
        }
    }

}
