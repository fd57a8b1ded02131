/*
 * Runs one mutation operator over an assembly file. Apply loops, reloading the original from disk
 * on each pass so that every mutant holds a single change. It optionally attaches pdb symbols and
 * asks the subclass's find for the next mutation not yet listed in applied. Each hit is saved to
 * its own numbered folder and can be checked by AssemblyVerifier. The loop ends when find reports
 * nothing, MaxMutants is reached or the worker is cancelled, and applied is then cleared so the
 * next run starts over.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;
using System.IO;
using System.Configuration;
using Mono.Cecil.Pdb;
using System.ComponentModel;

namespace ILMutatorLib
{
    public abstract class MutationOperator
    {
        /// <summary>
        /// Holds the keys of mutations made in the current Apply run. find adds to it, and Save
        /// numbers mutant folders by its count.
        /// </summary>
        protected List<string> applied = new List<string>();

        protected int maxMutants = 0;

        /// <summary>
        /// On true, the subclass has mutated asm in place, filled the out values and recorded the
        /// mutation's key in applied. Without that key, the loop would find the same spot again on
        /// the next reload.
        /// </summary>
        protected abstract bool find(AssemblyDefinition asm, out string before, out string after, out MutationInfo mInfo);

        protected internal List<MutatedAssembly> Apply(string asmLocation, out string elapsedTime, BackgroundWorker worker, DoWorkEventArgs e, bool verify)
        {
            List<MutatedAssembly> retList = new List<MutatedAssembly>();
            bool found = true;

            DateTime start = DateTime.Now;

            do
            {
                AssemblyDefinition asm = AssemblyDefinition.ReadAssembly(asmLocation);
                if (pdbExists(asmLocation, asm))
                {
                    PdbReaderProvider pf = new PdbReaderProvider();
                    ISymbolReader symbolReader = pf.GetSymbolReader(asm.MainModule, asmLocation);
                    asm.MainModule.ReadSymbols(symbolReader);
                }

                string before, after;
                MutationInfo mInfo;
                found = find(asm, out before, out after, out mInfo);
                if (found)
                {
                    MutatedAssembly mAsm = Save(asmLocation, asm, before, after, mInfo);
                    retList.Add(mAsm);

                    // verifikovanje mutacije
                    if (verify)
                    {
                        AssemblyVerifier verifier = new AssemblyVerifier(mAsm.LocationName);
                        if (verifier.CheckPath())
                        {
                            string output;
                            int result = verifier.Verify(out output);
                            // A non-zero result keeps the verifier output on the mutant. A zero
                            // result, or a failed CheckPath, leaves VerifierResult empty.
                            if (result != 0)
                                mAsm.VerifierResult = output;
                        }
                    }
                }
                // Cancellation is checked only after the current mutant is saved, so a finished
                // mutant is kept when the run stops.
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }
            } while (found && (maxMutants== 0 || retList.Count != maxMutants));

            TimeSpan time = DateTime.Now - start;
            // Whole seconds, minutes included, and milliseconds in three digits, e.g. 1 min 2.05 s
            // shows as "62,050".
            elapsedTime = (int)time.TotalSeconds + "," + time.Milliseconds.ToString("000");

            applied.Clear();
            return retList;
        }

        protected internal MutatedAssembly Save(string location, AssemblyDefinition asm, string before, string after, MutationInfo mInfo)
        {
            string dirName = Path.GetDirectoryName(location) + "\\" + asm.Name.Name + "_mutated";
            if (!Directory.Exists(dirName))
                Directory.CreateDirectory(dirName);
            // find has already added its key before this runs, so for an operator class named ROR
            // the first mutant goes to "..._mutated\ROR_1", the next to ROR_2, and so on.
            string asmLocation = Path.GetDirectoryName(location) + "\\" +
                asm.Name.Name + "_mutated" + "\\" + ToString() + "_" + applied.Count;
            Directory.CreateDirectory(asmLocation);

            // ubacivanje informacija o asm u mInfo
            mInfo.AssemblyPath = location;

            // Symbols read in Apply are written beside the mutant by mAsm.Save.
            MutatedAssembly mAsm = new MutatedAssembly(asm, asmLocation, before, after, mInfo);
            mAsm.Save();
            return mAsm;
        }

        private bool pdbExists(string location, AssemblyDefinition asm)
        {
            DirectoryInfo dirInfo = Directory.GetParent(location);
            string pdb = dirInfo.FullName + "\\" + asm.Name.Name + ".pdb";
            // The pdb name comes from the assembly name. Symbols are loaded only when that file
            // exists and the allowPDB setting is true.
            return File.Exists(pdb) && allowPDB;
        }

        private bool allowPDB
        {
            get
            {
                // The setting is read on every call. A missing key or a value that does not parse
                // gives false.
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                bool val = false;
                if (config.AppSettings.Settings["allowPDB"] != null)
                {
                    bool.TryParse(config.AppSettings.Settings["allowPDB"].Value, out val);
                }
                return val;
            }
        }

        public abstract string Info
        {
            get;
        }

        public override string ToString()
        {
            return this.GetType().Name;
        }

        public int MaxMutants
        {
            get { return maxMutants; }
            set { maxMutants = value; }
        }
    }
}
