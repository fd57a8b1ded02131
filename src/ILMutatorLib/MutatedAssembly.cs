/*
 * Describes one mutant: its folder, its file name, the mutated method's listing before and after
 * the change, the verifier output and whether tests killed it. The first constructor takes an
 * in-memory Cecil assembly; Save writes it out with its listings and MutationInfo and then drops
 * it. The second constructor rebuilds a mutant from files on disk and holds no assembly, so only
 * the first kind supports Save.
 */
using System;
using System.IO;
using Mono.Cecil;

namespace ILMutatorLib {
    /// <summary>
    /// Referencira mutirani assembly
    /// </summary>
    public class MutatedAssembly : MyAssembly {
        private AssemblyDefinition m_asm;

        private string m_location;
        private string m_srcListing;
        private string m_dstListing;
        private string m_name;

        private MutationInfo m_mInfo;

        private bool m_isKilled = false;

        private string m_verifierResult = "";
        /// <summary>
        /// Constructor, assembly za snimanje!
        /// </summary>
        public MutatedAssembly(AssemblyDefinition asm, string location, string before, string after, MutationInfo mInfo) {
            m_asm = asm;
            m_location = location;
            m_name = m_asm.Name.Name + (m_asm.MainModule.Kind == ModuleKind.Dll ? ".dll" : ".exe");
            m_srcListing = before;
            m_dstListing = after;

            m_mInfo = mInfo;
            m_mInfo.AssemblyName = m_name;
            m_mInfo.MutatedAssemblyPath = LocationName;
        }

        /// <summary>
        /// Constructor, postojeci assembly u folderu_mutated
        /// </summary>
        public MutatedAssembly(string location, string name, string src, string dst) {
            m_asm = null;
            m_location = location;
            m_name = name;
            m_srcListing = src;
            m_dstListing = dst;
        }

        public string Name {
            get { return m_name; }
        }

        public string Location {
            get { return m_location; }
        }

        public string LocationName {
            get { return Location + "\\" + Name; }
        }

        public string OperatorName {
            get {
                // Returns the last path segment of the folder: "C:\x\Foo_mutated\ROR_2" gives
                // "ROR_2". With no separator, LastIndexOfAny returns -1 and the whole string is
                // kept.
                string res = m_location.Substring(m_location.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
                if (m_isKilled)
                    res += " (killed)";
                return res;
            }
        }

        public string SourceListing {
            get { return m_srcListing; }
        }

        public string DestinationListing {
            get { return m_dstListing; }
        }

        public void Save() {
            using (Stream fs = new FileStream(LocationName, FileMode.Create)) {
                // Symbols are written only when Apply loaded a pdb into the main module.
                // FileMode.Create overwrites any existing file.
                m_asm.Write(fs, new WriterParameters { WriteSymbols = m_asm.MainModule.HasSymbols });
            }
            using (StreamWriter sw = File.CreateText(LocationName+".src")) {
                sw.Write(SourceListing);
            }
            using (StreamWriter sw = File.CreateText(LocationName + ".dst")) {
                sw.Write(DestinationListing);
            }
            using (StreamWriter sw = File.CreateText(LocationName + ".mi.xml")) {
                sw.Write(m_mInfo.Serialize());
            }
            // Because the assembly is released here, Save can run only once; a second call would
            // dereference null.
            m_asm = null;
        }

        public override string ToString() {
            return OperatorName;
        }

        public void CheckKilled(AssemblyItem asmItem) {
            // Tests are paired by index, so both lists must be in the same order. If the counts
            // differ, the mutant is marked not killed. A single original test that reports a
            // difference against the mutant's test cases is enough to mark it killed.
            if (this.Tests.Count == asmItem.Tests.Count) {
                for (int i = 0; i < this.Tests.Count; i++) {
                    Test t1 = this.Tests[i];
                    Test t2 = asmItem.Tests[i];
                    if (t2.GetDifferences(t1.TestCases).Count > 0) {
                        m_isKilled = true;
                        return;
                    }
                }
            }
            m_isKilled = false;
        }

        public bool IsKilled {
            get { return m_isKilled; }
        }

        public string VerifierResult {
            get { return m_verifierResult; }
            set { m_verifierResult = value; }
        }
    }
}
