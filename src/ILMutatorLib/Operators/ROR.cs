/*
 * Swaps cgt for clt and clt for cgt, one instruction per mutant. find walks classes and their
 * methods with bodies in order, and mutates the first comparison whose key (method, IL offset, new
 * opcode) is not yet in applied. Each cgt or clt has only one alternative in the list, so every
 * such instruction yields exactly one mutant. ceq and the .un forms are not touched.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Mono.Collections.Generic;

namespace ILMutatorLib.Operators
{
    /// <summary>
    /// Relational Operator Replacement
    /// </summary>
    sealed class ROR : MutationStandardOperator
    {
        protected override bool find(AssemblyDefinition asm, out string before, out string after, out MutationInfo mInfo)
        {
            before = null;
            after = null;
            mInfo = null;

            List<OpCode> opcodes = new List<OpCode>(new OpCode[] { OpCodes.Cgt, OpCodes.Clt });

            ModuleDefinition module = asm.MainModule;
            Collection<TypeDefinition> types = module.Types;
            foreach (TypeDefinition type in types)
            {
                // Skips the <Module> pseudo-type, value types and interfaces.
                if (type.FullName == "<Module>")
                    continue;
                if (type.IsValueType)
                    continue;
                if (type.IsInterface)
                    continue;
                IEnumerable<MethodDefinition> methods = type.GetMethods();
                foreach (MethodDefinition method in methods)
                {
                    if (!method.HasBody)
                        continue;
                    // The method returns right after the replacement, so the instruction list is
                    // never enumerated after it changes.
                    foreach (Instruction instruction in method.Body.Instructions)
                    {
                        if (!opcodes.Contains(instruction.OpCode))
                            continue;
                        foreach (OpCode opcode in opcodes)
                        {
                            if (instruction.OpCode == opcode)
                                continue;
                            // Apply reloads the original on each pass, so offsets stay the same
                            // across passes and identify the instruction.
                            if (applied.Contains(getHash(method, instruction, opcode)))
                                continue;
                            // The listing is taken before the swap and again after it.
                            before = Helper.GetInstance().methodBody(method);
                            ILProcessor worker = method.Body.GetILProcessor();
                            Instruction newInstruction = worker.Create(opcode);
                            worker.Replace(instruction, newInstruction);
                            after = Helper.GetInstance().methodBody(method);
                            applied.Add(getHash(method, instruction, opcode));
                            mInfo = new MutationInfo(method);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public override string Info
        {
            get { return "Replace relational operator with other relational operator";  }
        }

        /// <summary>
        /// The key joins the declaring type, method name, parameter types and names, instruction
        /// offset and replacement opcode, separated by "||".
        /// </summary>
        private string getHash(MethodDefinition method, Instruction instruction, OpCode opcode)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(method.DeclaringType.FullName);
            sb.Append("||");
            sb.Append(method.Name);
            sb.Append("||");
            foreach (ParameterDefinition param in method.Parameters)
            {
                sb.Append(param.ParameterType);
                sb.Append(param.Name);
            }
            sb.Append("||");
            sb.Append(instruction.Offset);
            sb.Append("||");
            sb.Append(opcode);
            return sb.ToString();
        }
    }
}
