/*
 * Keeps the process-wide list of loaded assembly items, each identified by its file location. A
 * single instance is created lazily by GetInstance and shared by all callers. Adding rejects a
 * location already in the list and registers the file's directory with Helper as a search
 * directory. Removing or reloading an item first clears its mutated assemblies, and reloading
 * rebuilds every item from its stored location in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace ILMutatorLib
{
    public sealed class AssemblyManager
    {
        #region SINGLETON IMPLEMENTATION
        private static AssemblyManager m_assemblyManager;
        #endregion

        #region FIELDS
        private List<AssemblyItem> m_assemblies;
        #endregion

        #region METHODS

        public static AssemblyManager GetInstance()
        {
            if (m_assemblyManager == null)
            {
                m_assemblyManager = new AssemblyManager();
            }
            return m_assemblyManager;
        }

        private AssemblyManager()
        {
            m_assemblies = new List<AssemblyItem>();
        }

        public void AddAssemblyItem(String location)
        {
            // Duplicates are found by exact, case-sensitive comparison of the location strings.
            if (asmLoaded(location))
            {
                throw new MutatorException("Assembly already loaded");
            }

            AssemblyItem asmItem = new AssemblyItem(location);
            m_assemblies.Add(asmItem);
            // register the assembly directory as a search directory
            Helper.GetInstance().RegisterSearchDirectory(Path.GetDirectoryName(location));
        }

        public void RemoveAssemblyItem(AssemblyItem asmItem)
        {
            asmItem.ClearMutatedAssemblies();
            m_assemblies.Remove(asmItem);
        }

        private Boolean asmLoaded(String location)
        {
            if (m_assemblies == null || m_assemblies.Count == 0)
            {
                return false;
            }

            foreach (AssemblyItem ai in m_assemblies)
            {
                if (ai.Location.Equals(location))
                {
                    return true;
                }
            }

            return false;
        }

        public List<AssemblyItem> Assemblies
        {
            get { return m_assemblies; }
        }

        public void ReloadAssemblies()
        {
            // Locations are copied out first because the list is emptied before re-adding, and
            // each item's mutated assemblies are cleared on the way.
            List<String> asmLocations = new List<String>();
            foreach (AssemblyItem ai in m_assemblies)
            {
                asmLocations.Add(ai.Location);
                ai.ClearMutatedAssemblies();
            }

            // Emptying the list lets AddAssemblyItem pass its duplicate check for every location;
            // each re-add constructs a new AssemblyItem and registers its directory again.
            m_assemblies.RemoveRange(0, m_assemblies.Count);
            foreach (String location in asmLocations)
            {
                AddAssemblyItem(location);
            }
        }
        #endregion
    }
}
