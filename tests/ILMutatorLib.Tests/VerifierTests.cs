/*
 * Runs AORB mutation with verification both with and without a PEVerify folder under the current
 * directory. The mutant count should be three either way. Because the folder is shared process
 * state, these tests rely on the assembly-wide setting that disables parallel tests.
 */
using System;
using System.IO;
using Xunit;

namespace ILMutatorLib.Tests
{
    /// <summary>
    /// AssemblyVerifier starts PEVerify\PEVerify.exe under the current directory; these tests place
    /// the stand-in there or take it away.
    /// </summary>
    public class VerifierTests
    {
        /// <summary>
        /// Deletes any earlier folder first, so a test always starts without one and only gets it
        /// back when present is true.
        /// </summary>
        static void placeStandIn(bool present)
        {
            string dir = Path.Combine(Directory.GetCurrentDirectory(), "PEVerify");
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            if (!present)
                return;
            Directory.CreateDirectory(dir);
            foreach (string name in new[] { "PEVerify.exe", "Mono.Cecil.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(dir, name));
        }

        [Fact]
        public void VerifiesEachMutantWhenThePEVerifyStandInIsThere()
        {
            placeStandIn(true);
            AssemblyItem item = SampleFiles.Load();
            Assert.Equal(3, SampleFiles.Mutate(item, "AORB", true));
            // An empty string means no mutant drew a complaint.
            Assert.Equal("", item.MutatedAssemblyVerifierResults);

            string junk = Path.Combine(Path.GetDirectoryName(item.Location), "Junk.dll");
            File.WriteAllText(junk, "not an assembly");
            string output;
            // A text file gives a nonzero result and an "Error: " message.
            Assert.NotEqual(0, new AssemblyVerifier(junk).Verify(out output));
            Assert.StartsWith("Error: ", output);
        }

        [Fact]
        public void MutatesWithoutVerifyingWhenPEVerifyIsMissing()
        {
            placeStandIn(false);
            AssemblyItem item = SampleFiles.Load();
            // CheckPath reports the folder as missing, yet mutation still yields all three
            // mutants.
            Assert.False(new AssemblyVerifier(item.Location).CheckPath());
            Assert.Equal(3, SampleFiles.Mutate(item, "AORB", true));
        }
    }
}
