/*
 * Runs the example program's Main with its console output captured and checks three runs: the
 * usage line, the refusal of a junk file, and a full run over the sample assembly and its NUnit
 * tests.
 */
using System;
using System.IO;
using Xunit;

namespace ILMutatorLib.Tests
{
    public class ExampleTests
    {
        static string start(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Output is redirected only for the call and restored in finally even if Main throws;
            // newlines are changed to \n so the expected strings hold on any platform.
            Console.SetOut(output);
            try
            {
                Example.Program.Main(args);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString().Replace(Environment.NewLine, "\n");
        }

        [Fact]
        public void MutatesTestsAndReportsAsTheReadmeShows()
        {
            Assert.StartsWith("Usage: ", start());
            string junk = Path.Combine(SampleFiles.Copy(), "Junk.dll");
            File.WriteAllText(junk, "not an assembly");
            Assert.Equal("Not valid .NET assembly\n", start(junk));

            // The test assembly needs the NUnit framework beside it, so all three files are copied
            // into one folder.
            string dir = SampleFiles.Copy("Samples.dll", "Samples.Tests.dll", "nunit.framework.dll");
            string output = start(Path.Combine(dir, "Samples.dll"), Path.Combine(dir, "Samples.Tests.dll"));

            Assert.Contains("  ROR: Replace relational operator with other relational operator\n", output);
            Assert.Contains("Original: 5 test cases\nAORB: 3 mutants in ", output);
            Assert.Contains("  AORB_2\n    - add \n    + mul \n    alive\n  AORB_3\n    - add \n    + div \n    killed\n", output);
            Assert.EndsWith("Records saved under mutation_results and tests_results\n", output);
        }
    }
}
