/*
 * Mutates one assembly with each available operator in turn and prints the listing lines each
 * mutant changed. When a test assembly is also given, it runs the NUnit tests on the original and
 * on every mutant and counts the killed ones. Two record trees are built up front and filled
 * inside the operator loop: MutationResults holds mutant counts and times per operator, and
 * TestResults holds all and killed mutants per operator. Both are saved at the end, TestResults
 * only when tests were run. mutate runs each operator's Mutate on a BackgroundWorker and blocks
 * until it completes; printChanges diffs a mutant's two listings with DiffEngine.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using DifferenceEngine;
using ILMutatorLib;

namespace Example
{
    /// <summary>
    /// Mutates an assembly with every operator, shows what each mutant changed and, given the
    /// assembly's NUnit tests, which mutants the tests kill; then saves the run records.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments the program prints its usage and exits with 1 before anything is
            // loaded.
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: Example.exe <assembly> [<NUnit test assembly>]");
                return 1;
            }
            try
            {
                // A file AddAssemblyItem refuses, such as one that is no .NET assembly, is
                // reported by the exception's message and the exit code is 1.
                AssemblyManager.GetInstance().AddAssemblyItem(args[0]);
            }
            catch (MutatorException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            // AddAssemblyItem returns nothing, so the new entry is found again by its location,
            // matched against the exact string passed in.
            AssemblyItem item = AssemblyManager.GetInstance().Assemblies.Find(a => a.Location == args[0]);

            Console.WriteLine("Operators:");
            foreach (MutationOperator mOperator in OperatorManager.GetInstance().AvailableOperators)
            {
                Console.WriteLine("  " + mOperator + ": " + mOperator.Info);
            }

            // Both records share one start time, and each holds a single per-assembly entry that
            // the operator loop appends to.
            MutationResults mutationResults = new MutationResults { TimeOfStart = DateTime.Now };
            AssemblyMutationResult mutated = new AssemblyMutationResult { AssemblyName = item.Name, AssemblyPath = item.Location };
            mutationResults.ListAsmMutRes.Add(mutated);
            TestResults testResults = new TestResults { TimeOfStart = mutationResults.TimeOfStart };
            AssemblyTestResults tested = new AssemblyTestResults { AssemblyName = item.Name, AssemblyPath = item.Location };
            testResults.ListAsmTestResults.Add(tested);

            TestManager testManager = null;
            if (args.Length > 1)
            {
                testManager = TestManager.GetInstance();
                // Resolves a relative runner path against the current directory at this point, so
                // later runs get an absolute path.
                testManager.NUnitConsolePath = Path.GetFullPath(testManager.NUnitConsolePath);
                item.AddTest(args[1]);
                // The original is tested once before any mutant, and its results stay in
                // item.Tests[0]; item is the object later passed to each mutant's CheckKilled.
                testManager.RunTests(item.Location, item.Tests[0]);
                Console.WriteLine("Original: " + item.Tests[0].TestCases.Count + " test cases");
            }

            foreach (MutationOperator mOperator in OperatorManager.GetInstance().AvailableOperators)
            {
                // Mutants are appended to item.MutatedAssemblies, so the count before this
                // operator marks where its new mutants start; for example, if AORB made 3 mutants
                // starting from 0, the next operator's mutants start at index 3, and
                // GetRange(first, count) takes only those.
                int first = item.MutatedAssemblies.Count;
                string elapsedTime;
                int count = mutate(item, mOperator, out elapsedTime);
                Console.WriteLine(mOperator + ": " + count + " mutants in " + elapsedTime + " s");
                mutated.ListOpCountTime.Add(new OperatorCountTime { OperatorName = mOperator.ToString(), OperatorApplicationCount = count, TimeOfApplication = elapsedTime });

                int killed = 0;
                foreach (MutatedAssembly mutant in item.MutatedAssemblies.GetRange(first, count))
                {
                    printChanges(mutant);
                    if (testManager != null)
                    {
                        // The same test assembly is attached to each mutant and run against the
                        // mutant's own file.
                        mutant.AddTest(args[1]);
                        testManager.RunTests(mutant.LocationName, mutant.Tests[0]);
                        mutant.CheckKilled(item);
                        Console.WriteLine("    " + (mutant.IsKilled ? "killed" : "alive"));
                        // killed counts only this operator's mutants and stays 0 when no test
                        // assembly was given.
                        killed += mutant.IsKilled ? 1 : 0;
                    }
                }
                tested.ListOperatorMutants.Add(new OperatorMutantsCount { OperatorName = mOperator.ToString(), AllMutantsCount = count, KilledMutantsCount = killed });
            }

            mutationResults.TimeOfFinish = DateTime.Now;
            mutationResults.Save();
            if (testManager != null)
            {
                // The test record reuses the mutation record's finish time, so both records carry
                // the same start and finish.
                testResults.TimeOfFinish = mutationResults.TimeOfFinish;
                testResults.Save();
            }
            Console.WriteLine("Records saved under mutation_results" + (testManager != null ? " and tests_results" : ""));
            return 0;
        }

        /// <summary>
        /// Runs Mutate on a BackgroundWorker, as a program with a window would, and waits for it;
        /// an exception thrown there is thrown again here.
        /// </summary>
        private static int mutate(AssemblyItem item, MutationOperator mOperator, out string elapsedTime)
        {
            int count = 0;
            string time = null;
            Exception error = null;
            BackgroundWorker worker = new BackgroundWorker { WorkerSupportsCancellation = true };
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                // The worker and its DoWorkEventArgs are passed to Mutate, so Mutate can see a
                // cancellation request on that worker and set e.Cancel.
                worker.DoWork += (sender, e) => count = item.Mutate(mOperator, out time, worker, e, true);
                // BackgroundWorker puts an exception thrown in DoWork into e.Error; the handler
                // keeps it and then releases the wait.
                worker.RunWorkerCompleted += (sender, e) => { error = e.Error; done.Set(); };
                worker.RunWorkerAsync();
                // Blocks until the completed handler runs, so one operator finishes before the
                // next starts, and count and time are read only after DoWork has set them.
                done.WaitOne();
            }
            if (error != null)
            {
                // An exception from Mutate is thrown again on the calling thread, so Main sees it
                // as if mutate had thrown it.
                throw error;
            }
            elapsedTime = time;
            return count;
        }

        /// <summary>
        /// Prints the mutant's name and the listing lines that its mutation took out (-) and put in
        /// (+).
        /// </summary>
        private static void printChanges(MutatedAssembly mutant)
        {
            Console.WriteLine("  " + mutant.OperatorName);
            // Both listings are split into lines; SlowPerfect matches a longest common
            // subsequence, so only lines outside that match are printed.
            DiffList_Text source = new DiffList_Text(mutant.SourceListing);
            DiffList_Text destination = new DiffList_Text(mutant.DestinationListing);
            foreach (DiffResultSpan span in new DiffEngine().ProcessDiff(source, destination, DiffEngineLevel.SlowPerfect))
            {
                // A Replace span pairs source and destination lines one to one, so each index i
                // prints its removed line and then its added line; DeleteSource has no destination
                // index (-1) and AddDestination has no source index, so each side is read only for
                // the statuses that have it. For example, a Replace of length 1 prints "- add "
                // and then "+ mul ".
                for (int i = 0; i < span.Length; i++)
                {
                    if (span.Status == DiffResultSpanStatus.Replace || span.Status == DiffResultSpanStatus.DeleteSource)
                    {
                        Console.WriteLine("    - " + ((TextLine)source.GetByIndex(span.SourceIndex + i)).Line);
                    }
                    if (span.Status == DiffResultSpanStatus.Replace || span.Status == DiffResultSpanStatus.AddDestination)
                    {
                        Console.WriteLine("    + " + ((TextLine)destination.GetByIndex(span.DestIndex + i)).Line);
                    }
                }
            }
        }
    }
}
