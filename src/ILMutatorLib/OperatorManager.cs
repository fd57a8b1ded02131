/*
 * Holds one instance of every concrete MutationOperator subclass found in this assembly, built
 * once and handed out through a single shared manager.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ILMutatorLib
{
    public sealed class OperatorManager
    {
        private List<MutationOperator> m_availableOperators = new List<MutationOperator>();
        private static OperatorManager m_operatorManager = null;

        /// <summary>
        /// Reflection finds each non-abstract class deriving from MutationOperator.
        /// Activator.CreateInstance needs a public parameterless constructor on each of them, or
        /// the scan throws and no manager is made. List order follows GetTypes.
        /// </summary>
        private OperatorManager()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            Type[] types = assembly.GetTypes();
            foreach (Type type in types)
            {
                if (type.IsClass &&
                    type.IsSubclassOf(typeof(MutationOperator)) &&
                    !type.IsAbstract)
                {
                    m_availableOperators.Add((MutationOperator)Activator.CreateInstance(type));
                }
            }
        }

        public List<MutationOperator> AvailableOperators
        {
            get
            {
                return this.m_availableOperators;
            }
        }

        public static OperatorManager GetInstance()
        {
            if (m_operatorManager == null)
            {
                m_operatorManager = new OperatorManager();
            }
            return m_operatorManager;
        }
    }    
}
