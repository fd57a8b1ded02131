/*
 * Base for original and mutant assemblies that holds an ordered test list.
 * MutatedAssembly.CheckKilled pairs tests by index, so the order of this list matters.
 */
using System.Collections.Generic;

namespace ILMutatorLib
{
    public abstract class MyAssembly
    {
        private List<Test> m_tests = new List<Test>();

        public void AddTest(string location)
        {
            m_tests.Add(new Test(location));
        }

        public void RemoveTest(Test test)
        {
            m_tests.Remove(test);
        }

        public List<Test> Tests
        {
            get { return m_tests; }
        }
    }
}
