using Xunit;

namespace ILMutatorLib.Tests
{
    public class DecompilerTests
    {
        [Fact]
        public void DecompilesTheMutatedMethodBeforeAndAfter()
        {
            AssemblyItem item = SampleFiles.Load();
            Assert.Equal(1, SampleFiles.Mutate(item, "ROR"));

            // The mutation info is saved beside each mutant under its path plus ".mi.xml".
            MutationInfo info = MutationInfo.Deserialize(item.MutatedAssemblies[0].LocationName + ".mi.xml");
            MyDecompiler decompiler = new MyDecompiler(info);

            Assert.Contains("return a < b;", decompiler.CSharpCodeForOriginal());
            Assert.Contains("return a > b;", decompiler.CSharpCodeForMutant());
        }
    }
}
