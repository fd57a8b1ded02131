/*
 * Checks each mutation operator on the sample assembly: how many mutants it makes, their names and
 * files, and the listing lines each mutant changed, found by diffing its .src and .dst files with
 * DiffEngine. Other tests cover the MaxMutants limit and cancellation, the listing of mutants
 * already on disk when the same file is loaded again, and the deletion of the mutants folder on
 * reload and on removal.
 */
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Linq;
using DifferenceEngine;
using Xunit;

namespace ILMutatorLib.Tests
{
    public class OperatorTests
    {
        /// <summary>
        /// The listing lines that differ between the mutant's .src and .dst, "-" for the first and
        /// "+" for the second, found with DifferenceEngine.
        /// </summary>
        static string changes(MutatedAssembly mutant)
        {
            // The text is split on '\n' and the same lines are given to the diff, so span indexes
            // point into these arrays; Trim then drops indentation and any '\r' left at a line
            // end.
            string[] src = File.ReadAllText(mutant.LocationName + ".src").Split('\n');
            string[] dst = File.ReadAllText(mutant.LocationName + ".dst").Split('\n');
            ArrayList spans = new DiffEngine().ProcessDiff(new DiffList_Text(string.Join("\n", src)),
                new DiffList_Text(string.Join("\n", dst)), DiffEngineLevel.SlowPerfect);
            string text = "";
            foreach (DiffResultSpan span in spans)
            {
                // The status test sits in the loop condition: Replace and DeleteSource print their
                // source lines with "-", Replace and AddDestination print their destination lines
                // with "+", and NoChange prints nothing.
                for (int i = 0; span.Status != DiffResultSpanStatus.AddDestination && span.Status != DiffResultSpanStatus.NoChange && i < span.Length; i++)
                    text += "-" + src[span.SourceIndex + i].Trim() + "\n";
                for (int i = 0; span.Status != DiffResultSpanStatus.DeleteSource && span.Status != DiffResultSpanStatus.NoChange && i < span.Length; i++)
                    text += "+" + dst[span.DestIndex + i].Trim() + "\n";
            }
            return text;
        }

        /// <summary>
        /// Each "|"-separated part is what the diff of one mutant, in the order made, must hold; "&"
        /// separates pieces of it that need not stand together, and a piece after "!" it must not
        /// hold.
        /// </summary>
        [Theory]
        [InlineData("AORB", "-add\n+sub|-add\n+mul|-add\n+div")]
        [InlineData("SOR", "-shl\n+shr")]
        [InlineData("ROR", "-clt\n+cgt")]
        [InlineData("LOR", "-or\n+xor|-or\n+and")]
        [InlineData("DEH", "+ldftn System.Void Samples.Subscriber::OnOther(System.Object,System.EventArgs)")]
        [InlineData("DMC", "+ldftn System.Void Samples.Subscriber::OnOther(System.Object,System.EventArgs)"
            + "|+ldftn System.String Samples.Converter::Lower(System.String)"
            + "|-ldftn System.Void Samples.Pipeline::First()\n+ldftn System.Void Samples.Pipeline::Second()"
            + "|-ldftn System.Void Samples.Pipeline::Second()\n+ldftn System.Void Samples.Pipeline::First()")]
        [InlineData("DMO", "-ldftn System.Void Samples.Pipeline::First()\n+ldftn System.Void Samples.Pipeline::Second()")]
        [InlineData("EHC", "+newobj System.Void System.FormatException::.ctor()\n+throw"
            + "|+newobj System.Void System.NullReferenceException::.ctor()\n+throw"
            + "|+newobj System.Void System.NullReferenceException::.ctor()\n+throw")]
        [InlineData("EHR", "-Catch System.NullReferenceException|-endfinally&-Finally")]
        [InlineData("EOC", "-ceq\n+callvirt System.Boolean System.Object::Equals(System.Object)"
            + "|-call System.Boolean Samples.Money::op_Equality(Samples.Money,Samples.Money)\n+callvirt System.Boolean System.Object::Equals(System.Object)"
            + "|-callvirt System.Boolean System.Object::Equals(System.Object)\n+ceq"
            + "|-ceq\n+callvirt System.Boolean System.Object::Equals(System.Object)"
            + "|-callvirt System.Boolean System.Object::Equals(System.Object)\n+call System.Boolean System.Version::op_Equality(System.Version,System.Version)"
            + "|-callvirt System.Boolean System.Object::Equals(System.Object)\n+ceq")]
        [InlineData("IPC", "-ldstr dog\n-call System.Void Samples.Animal::.ctor(System.String)\n+nop\n+call System.Void Samples.Animal::.ctor()")]
        [InlineData("JID", "-stfld System.Int32 Samples.Counter::Start\n+pop\n+pop|-stsfld System.Int32 Samples.Counter::Step\n+pop"
            + "|-stfld System.Int32 Samples.Tally::Min\n+pop\n+pop&!Max")]
        [InlineData("OMR", "-ldarg.2&+call System.String Samples.Greeter::Greet(System.String)&-Catch System.NullReferenceException"
            + "|-ldarg.1&+call System.String Samples.Greeter::Greet(System.String)&-Catch System.NullReferenceException")]
        [InlineData("PNC", "-newobj System.Void Samples.Animal::.ctor()\n+newobj System.Void Samples.Dog::.ctor()")]
        public void EachOperatorMakesOneMutantForEachChangeItsRulesAllow(string operatorName, string expected)
        {
            AssemblyItem item = SampleFiles.Load();
            // There is one expected part per mutant, in creation order; AORB's three parts, for
            // example, mean AORB_1 turns add into sub, AORB_2 into mul and AORB_3 into div.
            string[] mutants = expected.Split('|');

            // The count Mutate returns must equal the number of parts exactly, so an extra or a
            // missing mutant fails the test.
            Assert.Equal(mutants.Length, SampleFiles.Mutate(item, operatorName));
            for (int i = 0; i < mutants.Length; i++)
            {
                // Index i is expected to hold the mutant named with suffix i + 1, so the item must
                // start with no earlier mutants.
                MutatedAssembly mutant = item.MutatedAssemblies[i];
                Assert.Equal(operatorName + "_" + (i + 1), mutant.OperatorName);
                // Each mutant file lies at LocationName, with its mutation info beside it at
                // LocationName + ".mi.xml".
                Assert.True(File.Exists(mutant.LocationName) && File.Exists(mutant.LocationName + ".mi.xml"));
                // Each '&' piece is checked on its own against the mutant's whole diff, so the
                // pieces may fall in different spans; a '!' piece must be absent, as when JID's
                // third mutant removes the store to Min and must not touch Max.
                foreach (string piece in mutants[i].Split('&'))
                    if (piece.StartsWith("!"))
                        Assert.DoesNotContain(piece.Substring(1), changes(mutant));
                    else
                        Assert.Contains(piece, changes(mutant));
            }
        }

        [Fact]
        public void MaxMutantsAndCancellationStopTheRun()
        {
            AssemblyItem item = SampleFiles.Load();
            MutationOperator aorb = SampleFiles.Operator("AORB");
            string elapsedTime;
            // The limit cuts AORB, which otherwise makes three mutants, to one; finally sets it
            // back to 0, the value the other tests run with, even if the assertion fails.
            aorb.MaxMutants = 1;
            try
            {
                Assert.Equal(1, item.Mutate(aorb, out elapsedTime, new BackgroundWorker(), new DoWorkEventArgs(null), false));
            }
            finally
            {
                aorb.MaxMutants = 0;
            }

            // Cancellation is requested before Mutate starts, yet LOR still makes one of its two
            // mutants before it stops and sets e.Cancel.
            BackgroundWorker worker = new BackgroundWorker { WorkerSupportsCancellation = true };
            worker.CancelAsync();
            DoWorkEventArgs e = new DoWorkEventArgs(null);
            Assert.Equal(1, item.Mutate(SampleFiles.Operator("LOR"), out elapsedTime, worker, e, false));
            Assert.True(e.Cancel);
        }

        [Fact]
        public void MutantsAlreadyOnDiskAreListedWhenLoaded()
        {
            AssemblyItem item = SampleFiles.Load();
            SampleFiles.Mutate(item, "LOR");

            string sameFile = Path.GetDirectoryName(item.Location) + "\\Samples.dll";
            AssemblyManager.GetInstance().AddAssemblyItem(sameFile);
            AssemblyItem again = AssemblyManager.GetInstance().Assemblies.Find(a => a.Location == sameFile);

            // The new entry finds the two LOR mutants already in the mutants folder and shows
            // their count in its name; the names are sorted so the check does not depend on the
            // order they are listed in.
            Assert.Equal("Samples.dll (2)", again.ToString());
            Assert.Equal(new[] { "LOR_1", "LOR_2" }, again.MutatedAssemblies.Select(m => m.OperatorName).OrderBy(n => n));
        }

        [Fact]
        public void ReloadingAndRemovingDeleteTheMutantsFolderOnly()
        {
            AssemblyItem item = SampleFiles.Load();
            string dir = Path.GetDirectoryName(item.Location);
            SampleFiles.Mutate(item, "ROR");
            // Mutating creates a Samples_mutated folder beside the assembly.
            Assert.True(Directory.Exists(Path.Combine(dir, "Samples_mutated")));

            // Reloading gives an entry with no mutants and deletes that folder.
            AssemblyManager.GetInstance().ReloadAssemblies();
            AssemblyItem reloaded = AssemblyManager.GetInstance().Assemblies.Find(a => a.Location == item.Location);
            Assert.Equal("Samples.dll", reloaded.ToString());
            Assert.False(Directory.Exists(Path.Combine(dir, "Samples_mutated")));

            SampleFiles.Mutate(reloaded, "ROR");
            // Removal also deletes the mutants folder, but it keeps the assembly file and takes
            // the entry out of Assemblies.
            AssemblyManager.GetInstance().RemoveAssemblyItem(reloaded);
            Assert.False(Directory.Exists(Path.Combine(dir, "Samples_mutated")));
            Assert.True(File.Exists(item.Location));
            Assert.DoesNotContain(reloaded, AssemblyManager.GetInstance().Assemblies);
        }
    }
}
