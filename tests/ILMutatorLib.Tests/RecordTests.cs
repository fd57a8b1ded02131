/*
 * Checks that MutationResults and TestResults each save to a single XML file in their own folder
 * and read back with the same values. Also checks that a symbol file is written beside each mutant
 * only when the allowPDB setting in the test process's configuration is on.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using Xunit;

namespace ILMutatorLib.Tests
{
    public class RecordTests
    {
        /// <summary>
        /// Reads back the only file Save left in the folder; Single fails the test if there is none
        /// or more than one.
        /// </summary>
        static T readBack<T>(string folder)
        {
            string[] files = Directory.GetFiles(folder);
            Assert.Single(files);
            using (FileStream file = File.OpenRead(files[0]))
                return (T)new XmlSerializer(typeof(T)).Deserialize(file);
        }

        [Fact]
        public void SavesEachRunRecordToOneFile()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Saving runs under the invariant culture so the result does not depend on the
            // machine's settings, and the previous culture is restored in finally.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                // Records left by earlier runs are removed first, because readBack needs exactly
                // one file in each folder.
                foreach (string folder in new[] { "mutation_results", "tests_results" })
                    if (Directory.Exists(folder))
                        Directory.Delete(folder, true);
                DateTime start = new DateTime(2026, 12, 13, 17, 5, 9);

                MutationResults mutationResults = new MutationResults { TimeOfStart = start };
                AssemblyMutationResult assembly = new AssemblyMutationResult { AssemblyName = "Samples.dll" };
                // TimeOfApplication is a string, so "0,12" is expected back exactly as it was
                // written, comma included.
                assembly.ListOpCountTime.Add(new OperatorCountTime { OperatorName = "ROR", OperatorApplicationCount = 1, TimeOfApplication = "0,12" });
                mutationResults.ListAsmMutRes.Add(assembly);
                mutationResults.Save();
                OperatorCountTime saved = readBack<MutationResults>("mutation_results").ListAsmMutRes[0].ListOpCountTime[0];
                Assert.Equal("ROR 1 0,12", saved.OperatorName + " " + saved.OperatorApplicationCount + " " + saved.TimeOfApplication);

                TestResults testResults = new TestResults { TimeOfStart = start };
                AssemblyTestResults tested = new AssemblyTestResults { AssemblyName = "Samples.dll" };
                tested.ListOperatorMutants.Add(new OperatorMutantsCount { OperatorName = "AORB", AllMutantsCount = 3, KilledMutantsCount = 2 });
                testResults.ListAsmTestResults.Add(tested);
                testResults.Save();
                OperatorMutantsCount counted = readBack<TestResults>("tests_results").ListAsmTestResults[0].ListOperatorMutants[0];
                Assert.Equal("AORB 3 2", counted.OperatorName + " " + counted.AllMutantsCount + " " + counted.KilledMutantsCount);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// Changes allowPDB in the test process's own configuration file and saves it; the key must
        /// already exist there, because the settings indexer gives null for a missing key and
        /// setting Value on it would throw.
        /// </summary>
        static void allowPDB(bool value)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings["allowPDB"].Value = value.ToString();
            config.Save(ConfigurationSaveMode.Modified);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WritesSymbolsBesideEachMutantOnlyWhenAllowed(bool allowed)
        {
            AssemblyItem item = SampleFiles.Load("Samples.dll", "Samples.pdb");
            // The setting goes back to false in finally, so later tests run without symbols even
            // if this one fails.
            allowPDB(allowed);
            try
            {
                Assert.Equal(2, SampleFiles.Mutate(item, "LOR"));
            }
            finally
            {
                allowPDB(false);
            }
            // The symbol file keeps the original's name, Samples.pdb, in each mutant's folder.
            foreach (MutatedAssembly mutant in item.MutatedAssemblies)
                Assert.Equal(allowed, File.Exists(Path.Combine(Path.GetDirectoryName(mutant.LocationName), "Samples.pdb")));
        }
    }
}
