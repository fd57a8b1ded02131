/*
 * Pairs a test assembly path with its parsed NUnit result and compares that result with a
 * mutant's. TestCases flattens the nested suites into one list of test cases in file order. Both
 * comparisons match the two lists by position and return an empty list when the counts differ.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ILMutatorLib
{
    public sealed class Test
    {
        private string m_location;
        private resultType m_result;

        public Test(string location)
        {
            this.m_location = location;
        }

        public string Location
        {
            get
            {
                return this.m_location;
            }
        }

        public resultType Result
        {
            get
            {
                return this.m_result;
            }
            set
            {
                this.m_result = value;
            }
        }

        public List<testcaseType> TestCases
        {
            get
            {
                List<testcaseType> list = new List<testcaseType>();
                // With no result set yet, for example before any run has written a result file,
                // the list is empty.
                if (this.Result != null)
                {
                    testsuiteType tst = this.Result.testsuite;
                    getTestCasesRecursive(tst.results, list);
                }
                return list;
            }
        }

        /// <summary>
        /// The walk is depth first: the cases of a nested suite are added where that suite stands
        /// among its siblings, so the order follows the result file.
        /// </summary>
        private void getTestCasesRecursive(resultsType results, List<testcaseType> testCases)
        {
            if (results.Items != null)
            {
                foreach (object testCaseOrTestSuite in results.Items)
                {
                    if (testCaseOrTestSuite is testsuiteType) // recursion
                    {
                        testsuiteType tst = (testsuiteType)testCaseOrTestSuite;
                        getTestCasesRecursive(tst.results, testCases);
                    }
                    if (testCaseOrTestSuite is testcaseType)
                    {
                        testcaseType tcase = (testcaseType)testCaseOrTestSuite;
                        testCases.Add(tcase);
                    }
                }
            }
        }
        
        public List<int> GetDifferences(List<testcaseType> mutant)
        {
            List<int> indexes = new List<int>();
            List<testcaseType> firstList = this.TestCases;

            // Lists of different length give an empty list rather than a partial comparison.
            if (mutant.Count == firstList.Count)
            {
                for (int i = 0; i < firstList.Count; i++)
                {
                    // For example, original outcomes passed, passed, failed against a mutant's
                    // passed, failed, failed give [1].
                    if (firstList[i].success != mutant[i].success)
                    {
                        indexes.Add(i);
                    }
                }
            }
            return indexes;
        }

        /// <summary>
        /// For test cases with the same outcome, adds the index when the mutant time is greater than
        /// 100 times the original time, for example 2 against 0.01, which gives 1. Parsing uses the
        /// current culture.
        /// </summary>
        public List<int> GetTimeDifferences(List<testcaseType> mutant)
        {
            List<int> indexes = new List<int>();
            List<testcaseType> firstList = this.TestCases;

            if (mutant.Count == firstList.Count)
            {
                for (int i = 0; i < firstList.Count; i++)
                {
                    if (firstList[i].success == mutant[i].success)
                    {
                        // Both times go through Double.Parse, so a missing or unparsable time
                        // throws and ends the comparison. An original time of 0 makes any positive
                        // mutant time count.
                        double time1 = Double.Parse(firstList[i].time);
                        double time2 = Double.Parse(mutant[i].time);

                        if (time2 > 100 * time1)
                        {
                            indexes.Add(i);
                        }
                    }
                }
            }
            return indexes;
        }

        /// <summary>
        /// A Test shows as its location when turned into text.
        /// </summary>
        public override string ToString()
        {
            return this.Location;
        }
    }
}
