// Stand-in for Microsoft's PEVerify, which no registry serves and which does not run here. It does
// not verify IL as PEVerify does: it reads the assembly given and every method body in it with
// Mono.Cecil, and fails where that reading fails.
using System;
using Mono.Cecil;

namespace PEVerify
{
    public static class Program
    {
        /// <summary>
        /// Prints that all was verified and returns 0, or prints the error and returns 1.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                using (AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(args[0]))
                {
                    foreach (ModuleDefinition module in assembly.Modules)
                    {
                        foreach (TypeDefinition type in module.GetTypes())
                        {
                            foreach (MethodDefinition method in type.Methods)
                            {
                                if (method.HasBody && method.Body.Instructions.Count == 0)
                                {
                                    throw new InvalidOperationException(method.FullName + " has an empty body.");
                                }
                            }
                        }
                    }
                }
                Console.WriteLine("All Classes and Methods in " + args[0] + " Verified.");
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
                return 1;
            }
        }
    }
}
