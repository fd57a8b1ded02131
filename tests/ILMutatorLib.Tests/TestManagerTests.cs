/*
 * Runs the NUnit console through the shared TestManager on Samples.Tests.dll, first against the
 * original Samples.dll and then against its AORB mutants, and judges each mutant by comparing its
 * run with the original's. The original must be run before any mutant, since CheckKilled compares
 * against the original's test cases. Hand-built results check the case-by-case and timing
 * comparisons without starting a process. The last test saves the Multiplier setting to the app
 * config, reads it back and then restores it.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Xunit;

namespace ILMutatorLib.Tests
{
    public class TestManagerTests
    {
        /// <summary>
        /// Sets the console path again on each call, so the finally block below can restore it with
        /// a bare call after a test has changed it.
        /// </summary>
        static TestManager manager()
        {
            TestManager manager = TestManager.GetInstance();
            // Mono's Process.Start needs a full path to start nunit-console.
            manager.NUnitConsolePath = Path.GetFullPath(ConfigurationManager.AppSettings["NUnitPath"]);
            return manager;
        }

        static string samplesTests()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Samples.Tests.dll");
        }

        [Fact]
        public void RunsTheTestsOnTheOriginalAndTellsKilledMutantsFromLiveOnes()
        {
            AssemblyItem item = SampleFiles.Load();
            SampleFiles.Mutate(item, "AORB");
            Assert.True(manager().CheckPath());

            item.AddTest(samplesTests());
            manager().RunTests(item.Location, item.Tests[0]);
            // Five cases, one for each [Test] method in the fixture, and every case passes on the
            // original.
            Assert.Equal(5, item.Tests[0].TestCases.Count);
            Assert.All(item.Tests[0].TestCases, c => Assert.Equal("True", c.success));

            // AORB_1 makes Add(2, 2) a subtraction, AORB_2 a multiplication that gives 4 as well.
            foreach (MutatedAssembly mutant in item.MutatedAssemblies.Take(2))
            {
                mutant.AddTest(samplesTests());
                manager().RunTests(mutant.LocationName, mutant.Tests[0]);
                // Marks the mutant killed when its run differs from the original's, and adds "
                // (killed)" to its operator name.
                mutant.CheckKilled(item);
            }
            Assert.True(item.MutatedAssemblies[0].IsKilled);
            Assert.Equal("AORB_1 (killed)", item.MutatedAssemblies[0].OperatorName);
            // Only case 0 differs between the original's run and the first mutant's run.
            Assert.Equal(new[] { 0 }, item.Tests[0].GetDifferences(item.MutatedAssemblies[0].Tests[0].TestCases));
            Assert.False(item.MutatedAssemblies[1].IsKilled);
            Assert.Equal("AORB_2", item.MutatedAssemblies[1].OperatorName);

            // Debian's own runner refuses the options and writes no result file; the file of the
            // first run beside the original is not read as this run's result.
            Test again = new Test(samplesTests());
            // A directory rather than the console, so the run cannot produce a result.
            TestManager.GetInstance().NUnitConsolePath = "/usr/bin";
            try
            {
                TestManager.GetInstance().RunTests(item.Location, again);
            }
            finally
            {
                manager();
            }
            // Result stays null, so a result file left by an earlier run was not read for this
            // one.
            Assert.Null(again.Result);
        }

        /// <summary>
        /// Builds a Test from "success time" strings, where the part before the space is the
        /// outcome and the part after it is the time.
        /// </summary>
        static Test run(params string[] successAndTime)
        {
            testcaseType[] cases = successAndTime.Select(s => new testcaseType { success = s.Split(' ')[0], time = s.Split(' ')[1] }).ToArray();
            Test test = new Test("T.dll");
            test.Result = new resultType { testsuite = new testsuiteType { results = new resultsType { Items = cases } } };
            return test;
        }

        [Fact]
        public void ComparesTwoRunsCaseByCase()
        {
            Test original = run("True 0.01", "True 0.01", "False 0.01");

            // Case 1 changes from True to False. Case 0 changes only in its time, so it is not
            // counted.
            Assert.Equal(new[] { 1 }, original.GetDifferences(run("True 5", "False 0.01", "False 0.01").TestCases));
            // A run with a different number of cases gives no differences, even though its case 0
            // disagrees.
            Assert.Empty(original.GetDifferences(run("False 0.01", "False 0.01").TestCases));
            // 100 times the original's 0.01 is 1: 2 is more, 0.5 is not; outcomes must agree.
            Assert.Equal(new[] { 1 }, original.GetTimeDifferences(run("True 0.5", "True 2", "True 0.5").TestCases));
        }

        [Fact]
        public void SavedSettingsAreReadBack()
        {
            TestManager manager = TestManager.GetInstance();
            int multiplier = manager.Multiplier;
            try
            {
                manager.Multiplier = multiplier + 6;
                manager.SaveSettingsToAppConfig();
                // Cleared first, so the assertion can only pass if the value comes from the
                // config.
                manager.Multiplier = 0;
                manager.GetSettingsFromAppConfig();
                Assert.Equal(multiplier + 6, manager.Multiplier);
            }
            finally
            {
                // Saves the old value back, so the stored setting is left as it was for later
                // runs.
                manager.Multiplier = multiplier;
                manager.SaveSettingsToAppConfig();
            }
        }
    }
}
