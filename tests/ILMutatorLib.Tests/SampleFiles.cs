using System;
using System.ComponentModel;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ILMutatorLib.Tests
{
    /// <summary>
    /// Copies the built samples into a new folder for each test, so each test loads its own path
    /// and its mutants land beside that copy.
    /// </summary>
    internal static class SampleFiles
    {
        public static string Copy(params string[] names)
        {
            string dir = Path.Combine(Path.GetTempPath(), "ilmutator-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string name in names)
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(dir, name));
            return dir;
        }

        /// <summary>
        /// Loads Samples.dll from a fresh copy through AssemblyManager, as a caller does.
        /// </summary>
        public static AssemblyItem Load(params string[] names)
        {
            string location = Path.Combine(Copy(names.Length == 0 ? new[] { "Samples.dll" } : names), "Samples.dll");
            AssemblyManager.GetInstance().AddAssemblyItem(location);
            return AssemblyManager.GetInstance().Assemblies.Find(a => a.Location == location);
        }

        public static MutationOperator Operator(string name)
        {
            return OperatorManager.GetInstance().AvailableOperators.Find(o => o.ToString() == name);
        }

        public static int Mutate(AssemblyItem item, string operatorName, bool verify = false)
        {
            string elapsedTime;
            return item.Mutate(Operator(operatorName), out elapsedTime, new BackgroundWorker(), new DoWorkEventArgs(null), verify);
        }
    }
}
