/*
 * Runs an NUnit test assembly against a mutant assembly and keeps the settings for doing so. A
 * single shared instance loads the NUnit folder and the multiplier settings from the executable's
 * configuration when it is first created. RunTests copies the mutant, the test assembly, its
 * config and the test's referenced assemblies into a fresh temp folder. It then runs nunit-console
 * on the copy with a time limit, stores the parsed XML result on the Test and returns the console
 * output. Referenced-assembly lists are cached between runs until ClearRefAsmTables resets them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using System.Configuration;

namespace ILMutatorLib
{
    public sealed class TestManager
    {
        /// <summary>
        /// Holds the folder containing nunit-console.exe, not the executable itself; CheckPath and
        /// RunTests append the file name.
        /// </summary>
        private string m_nunit_console_path;
        
        // static
        private static TestManager m_testManager = null;
        // dictionaries
        private AssemblyName[] assemblyRefAssemblies;
        /// <summary>
        /// These reference lists are filled by the first RunTests and reused by later ones; only
        /// the test's list is used to copy files.
        /// </summary>
        private AssemblyName[] testsRefAssemblies;
        // multiplier
        private int m_multiplier;
        private bool m_enableMultiplier;
        // process
        private string processOutput;

        private TestManager()
        {
            GetSettingsFromAppConfig();
        }

        public static TestManager GetInstance()
        {
            if (m_testManager == null)
            {
                m_testManager = new TestManager();
            }
            return m_testManager;
        }

        public string NUnitConsolePath
        {
            get
            {
                return this.m_nunit_console_path;
            }
            set
            {
                this.m_nunit_console_path = value;
            }
        }

        public bool ExistsPath
        {
            get { return !String.IsNullOrEmpty(m_nunit_console_path); }
        }

        public bool CheckPath()
        {
            return File.Exists(NUnitConsolePath + "\\nunit-console.exe");
        }
        public bool CheckPath(string path)
        {
            return File.Exists(path + "\\nunit-console.exe");
        }

        /// <summary>
        /// After this, the next RunTests loads both assemblies again to rebuild the lists, which is
        /// needed when a different assembly or test is used.
        /// </summary>
        public void ClearRefAsmTables()
        {
            assemblyRefAssemblies = null;
            testsRefAssemblies = null;
        }

        #region Multiplier

        public int Multiplier
        {
            get
            {
                return this.m_multiplier;
            }
            set
            {
                this.m_multiplier = value;
            }
        }

        public bool EnableMultiplier
        {
            get
            {
                return this.m_enableMultiplier;
            }
            set
            {
                this.m_enableMultiplier = value;
            }
        }
        #endregion

        // returns the result of the test suite
        public string RunTests(string assemblyPath, Test test)
        {
            string retVal = String.Empty;

            string currDir = Directory.GetCurrentDirectory();
            string tempDir = currDir + "\\temp";

            try
            {
                // referenced assemblies
                if (assemblyRefAssemblies == null)
                {
                    // mutated assembly
                    Assembly origAsm = Assembly.LoadFile(assemblyPath);
                    // Assembly.LoadFile loads the file into the running process, where it stays.
                    // Because of the cache, the list comes from the first assemblyPath seen.
                    assemblyRefAssemblies = origAsm.GetReferencedAssemblies();
                }
                // tests
                string testPath = test.Location;

                if (testsRefAssemblies == null)
                {
                    Assembly testAsm = Assembly.LoadFile(testPath);
                    testsRefAssemblies = testAsm.GetReferencedAssemblies();
                }

                // =========== Create test environment ===========
                // delete existing temp directory
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                }
                // create new temp directory
                Directory.CreateDirectory(tempDir);

                // copy mutant assembly - executable assembly under test
                FileInfo origAsmFI = new FileInfo(assemblyPath);
                string origAsmDir = origAsmFI.DirectoryName;
                // The mutant is copied before the references, so a reference with the same file
                // name finds the target already present and the mutant is not replaced by the
                // original. File.Copy does not overwrite, which the fresh folder allows.
                File.Copy(assemblyPath, tempDir + "\\" + origAsmFI.Name);
                // copy test
                FileInfo testFI = new FileInfo(testPath);
                string targetTestPath = tempDir + "\\" + testFI.Name;
                File.Copy(testPath, targetTestPath);
                // copy test config
                string testConfigPath = testPath + ".config";
                if (File.Exists(testConfigPath))
                    File.Copy(testConfigPath, targetTestPath + ".config");

                // copy referenced assemblies to test's dir
                string testDir = testFI.DirectoryName;
                // Each reference is looked up as Name.dll, then as Name.exe, in the test's own
                // folder. References not found there, such as framework ones, are not copied.
                foreach (AssemblyName refAsm in testsRefAssemblies)
                {
                    string refAsmPathDLL = refAsm.Name + ".dll";
                    string refAsmPathEXE = refAsm.Name + ".exe";
                    string origRefAsmPathDLL = testDir + "\\" + refAsmPathDLL;
                    string origRefAsmPathEXE = testDir + "\\" + refAsmPathEXE;
                    string targetRefAsmPathDLL = tempDir + "\\" + refAsmPathDLL;
                    string targetRefAsmPathEXE = tempDir + "\\" + refAsmPathEXE;

                    if (File.Exists(origRefAsmPathDLL) && !File.Exists(targetRefAsmPathDLL))
                    {
                        File.Copy(origRefAsmPathDLL, targetRefAsmPathDLL);
                    }
                    else if (File.Exists(origRefAsmPathEXE) && !File.Exists(targetRefAsmPathEXE))
                    {
                        File.Copy(origRefAsmPathEXE, targetRefAsmPathEXE);
                    }
                }
                // ========== End creating test env. ===========

                // =========== Run test environment ============
                string XMLoutput = "\"" + origAsmDir + "\\" + testFI.Name + "_result.xml\"";
                // The result file is written beside the mutant assembly, outside the temp folder,
                // so it outlives the cleanup. For a test named Calc.Tests.dll, the file is
                // Calc.Tests.dll_result.xml.
                string XMLoutputAbsolute = origAsmDir + "\\" + testFI.Name + "_result.xml";

                Process process = new Process();
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardOutput = true;
                // Output is gathered line by line through OutputHandler once BeginOutputReadLine
                // is called after Start.
                process.OutputDataReceived += OutputHandler;
                process.StartInfo.FileName = NUnitConsolePath + "\\nunit-console";
                process.StartInfo.Arguments = "\"" + targetTestPath + "\" /nologo /xml:" + XMLoutput;

                processOutput = null;
                // An earlier run's result file is deleted, so a run that writes none gets no result.
                File.Delete(XMLoutputAbsolute);

                process.Start();
                process.BeginOutputReadLine();

                // A run still going after 20000 ms, that is 20 seconds, is killed. The
                // parameterless WaitForExit then also waits for the redirected output to be fully
                // read.
                if (!process.WaitForExit(20000))
                {
                    process.Kill();
                }
                process.WaitForExit();

                // output of a test
                retVal = processOutput + Environment.NewLine;

                // process the result xml
                if (File.Exists(XMLoutputAbsolute))
                {
                    test.Result = GetResult(XMLoutputAbsolute);
                }
                // ========= End running test environment ==========
            }
            finally
            {
                // delete created temp directory
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                }
            }
            return retVal;
        }

        // handler for nunit output
        private void OutputHandler(object sendingProcess, DataReceivedEventArgs outLine)
        {
            // Empty lines are dropped and the rest are joined with newlines. The handler runs on a
            // thread other than the caller's.
            if (!String.IsNullOrEmpty(outLine.Data))
            {
                processOutput = processOutput == null ? outLine.Data : processOutput + Environment.NewLine + outLine.Data;
            }
        }

        public resultType GetResult(string location)
        {
            // DTD processing is refused and no resolver is set, so a result file carrying a DTD
            // makes reading throw and nothing outside the file is fetched.
            XmlSerializer serializer = new XmlSerializer(typeof(resultType));
            Stream stream = new FileStream(location, FileMode.Open);
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            XmlReader reader = XmlReader.Create(stream, settings);
            resultType result;
            // Closed also when the file does not deserialize, so it is not left locked.
            try
            {
                result = (resultType)serializer.Deserialize(reader);
            }
            finally
            {
                reader.Close();
                stream.Close();
            }
            return result;
        }

        #region Settings

        public void GetSettingsFromAppConfig()
        {
            // NUnitPath, EnableMultiplier and Multiplier must each exist. A missing key makes the
            // indexer return null and reading Value throws, and text that bool.Parse or int.Parse
            // rejects throws too, so the constructor and GetInstance fail.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                        
            NUnitConsolePath = config.AppSettings.Settings["NUnitPath"].Value;
            EnableMultiplier = bool.Parse(config.AppSettings.Settings["EnableMultiplier"].Value);
            Multiplier = int.Parse(config.AppSettings.Settings["Multiplier"].Value);
        }

        public void SaveSettingsToAppConfig()
        {
            // Only the three existing keys are updated. Modified mode writes just the changed
            // settings back to the executable's configuration file.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            config.AppSettings.Settings["NUnitPath"].Value = NUnitConsolePath;
            config.AppSettings.Settings["EnableMultiplier"].Value = EnableMultiplier.ToString();
            config.AppSettings.Settings["Multiplier"].Value = Multiplier.ToString();

            config.Save(ConfigurationSaveMode.Modified);
        }
        #endregion
    }
}
