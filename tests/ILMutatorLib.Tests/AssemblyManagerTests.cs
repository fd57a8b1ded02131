/*
 * Checks that AssemblyManager loads an unsigned assembly under its file name and refuses, each
 * with its own MutatorException message, a second load of the same path, a file that is no
 * assembly and a signed assembly.
 */
using System.IO;
using Xunit;

namespace ILMutatorLib.Tests
{
    public class AssemblyManagerTests
    {
        [Fact]
        public void UnsignedAssemblyLoadsOnceUnderItsFileName()
        {
            AssemblyItem item = SampleFiles.Load();

            Assert.Equal("Samples.dll", item.ToString());
            MutatorException e = Assert.Throws<MutatorException>(() => AssemblyManager.GetInstance().AddAssemblyItem(item.Location));
            Assert.Equal("Assembly already loaded", e.Message);
        }

        [Fact]
        public void RefusesFilesThatCannotBeMutated()
        {
            string junk = Path.Combine(SampleFiles.Copy(), "Junk.dll");
            File.WriteAllText(junk, "not an assembly");
            MutatorException e = Assert.Throws<MutatorException>(() => AssemblyManager.GetInstance().AddAssemblyItem(junk));
            Assert.Equal("Not valid .NET assembly", e.Message);

            // The core library's assembly is used as a signed file that surely exists.
            e = Assert.Throws<MutatorException>(() => AssemblyManager.GetInstance().AddAssemblyItem(typeof(object).Assembly.Location));
            Assert.Equal("Cannot load signed assembly", e.Message);
        }
    }
}
