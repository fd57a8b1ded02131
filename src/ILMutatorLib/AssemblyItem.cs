/*
 * Wraps an original assembly file: it loads the file with Cecil, refuses signed or non-.NET
 * images, and collects mutants already saved in the sibling "<name>_mutated" folder. Mutate passes
 * the file path to an operator's Apply, which writes new mutant folders, and adds the returned
 * mutants to the shared list. ClearMutatedAssemblies removes the mutants from disk and from the
 * list. The same list drives the count shown by ToString and the combined verifier messages.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;
using System.IO;
using System.ComponentModel;

namespace ILMutatorLib
{
    /// <summary>
    /// Referencira originalni assembly
    /// </summary>
    public class AssemblyItem : MyAssembly
    {
        private string m_location;
        private AssemblyDefinition m_assembly;
        private List<MutatedAssembly> m_mutatedAssemblies = new List<MutatedAssembly>();

        internal AssemblyItem(string location)
        {
            m_location = location;
            try
            {
                m_assembly = AssemblyDefinition.ReadAssembly(location);
                // A non-empty public key token marks a strong-named assembly, and such assemblies
                // are refused.
                if (m_assembly.Name.PublicKeyToken.Length > 0)
                {
                    throw new MutatorException("Cannot load signed assembly");
                }
            }
            catch (BadImageFormatException)
            {
                throw new MutatorException("Not valid .NET assembly");
            }
            AddExistingMutatedAssemblies(location);
        }

        // MUTANTI

        public List<MutatedAssembly> MutatedAssemblies
        {
            get { return m_mutatedAssemblies; }
        }

        // PROPERTIJI KLASE

        public string Location
        {
            get { return m_location; }
        }

        public string Name
        {
            // The name is built from the assembly name and the module kind, not from the file
            // name. Any kind other than Dll gets ".exe".
            get { return m_assembly.Name.Name + (m_assembly.MainModule.Kind == ModuleKind.Dll ? ".dll" : ".exe"); }
        }

        public override string ToString()
        {
            string str = Name;
            if (MutatedAssemblies.Count > 0)
                str += " (" + MutatedAssemblies.Count + ")";
            return str;
        }

        // MUTIRANJE

        public int Mutate(MutationOperator mOperator, out string elapsedTime, BackgroundWorker worker, DoWorkEventArgs e, bool verify)
        {
            // Repeated calls keep adding mutants to the list, but the return value counts only the
            // mutants made by this call.
            List<MutatedAssembly> gen = mOperator.Apply(m_location, out elapsedTime, worker, e, verify);
            m_mutatedAssemblies.AddRange(gen);

            return gen.Count;
        }

        public void ClearMutatedAssemblies()
        {
            foreach (MutatedAssembly ma in MutatedAssemblies)
            {
                // Location is the mutant's own subfolder, so its parent is the shared "_mutated"
                // folder. The first pass therefore deletes every mutant folder at once, and the
                // Exists check skips the rest.
                DirectoryInfo parent = Directory.GetParent(ma.Location);
                if (Directory.Exists(parent.FullName))
                    Directory.Delete(parent.FullName, true);
            }
            MutatedAssemblies.Clear();
        }

        // ucitavanja postojecih mutanata
        private void AddExistingMutatedAssemblies(string location)
        {
            FileInfo fi = new FileInfo(location);
            string name = fi.Name.Replace(fi.Extension, "");
            string path = fi.DirectoryName;

            // For "C:\x\Foo.dll" this gives "C:\x\Foo_mutated". Save in MutationOperator builds
            // this folder from the assembly name, so earlier mutants are found only when the file
            // name and the assembly name agree.
            string mutants = path + "\\" + name + "_mutated";
            if (!Directory.Exists(mutants))
                return;

            string[] subdirs = Directory.GetDirectories(mutants);
            foreach (string dirName in subdirs)
            {
                string mutant = dirName + "\\" + fi.Name;
                string mutantSrc = dirName + "\\" + fi.Name + ".src";
                string mutantDst = dirName + "\\" + fi.Name + ".dst";
                // A subfolder counts as a mutant only when the assembly and both listing files
                // exist. The .mi.xml file is not read, so reloaded mutants have no MutationInfo
                // and no tests.
                if (File.Exists(mutant) && File.Exists(mutantSrc) && File.Exists(mutantDst))
                {
                    string src = File.ReadAllText(mutantSrc);
                    string dst = File.ReadAllText(mutantDst);
                    MutatedAssembly mutated = new MutatedAssembly(dirName, fi.Name, src, dst);
                    MutatedAssemblies.Add(mutated);
                }
            }
        }

        // Provera da li su verifikovani svi assembliji
        public string MutatedAssemblyVerifierResults
        {
            get
            {
                // Messages are joined with no separator. An empty string means no mutant reported
                // a verifier failure.
                string msg = "";
                foreach (MutatedAssembly item in MutatedAssemblies)
                {
                    if (!string.IsNullOrEmpty(item.VerifierResult))
                        msg += item.VerifierResult;
                }
                return msg;
            }
        }
    }
}
