/*
 * Carries the message for assemblies that AssemblyItem refuses to load.
 */
using System;

namespace ILMutatorLib
{
    public class MutatorException : Exception
    {
        public MutatorException(string message) : base(message) { }
    }
}
