/*
 * Mutation operator that reverses the order of two delegated methods combined into the same local
 * variable. find scans the method bodies of every non-value, non-interface type, skipping event
 * add accessors. It looks for two Delegate.Combine calls whose results are cast and stored to one
 * local, then swaps the ldftn instructions that supply their target methods. Each call performs at
 * most one swap and returns true with listings of the method before and after it. The inherited
 * applied set, keyed by method signature and the two ldftn offsets, keeps later calls from
 * repeating a swap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Mono.Collections.Generic;

namespace ILMutatorLib.Operators
{
    public class DMO : MutationObjectOperator
    {
        protected override bool find(AssemblyDefinition asm, out string before, out string after, out MutationInfo mInfo)
        {
            before = null;
            after = null;
            mInfo = null;

            ModuleDefinition md = asm.MainModule;
            Collection<TypeDefinition> tdc = md.Types;
            foreach (TypeDefinition typeDef in tdc)
            {
                String typeName = typeDef.FullName;
                // <Module> is the module's pseudo-type; value types and interfaces are skipped as
                // well.
                if (typeName == "<Module>" || typeDef.IsValueType || typeDef.IsInterface)
                {
                    continue;
                }

                IEnumerable<MethodDefinition> methods = typeDef.GetMethods();
                foreach (MethodDefinition method in methods)
                {
                    // Special-name methods starting with add_, as event add accessors are named,
                    // are left out of the search.
                    if (!method.HasBody || isAddForEvent(method))
                    {
                        continue;
                    }
                    Collection<Instruction> ic = method.Body.Instructions;
                    Instruction mE1 = null;
                    MethodReference mI1 = null;
                    Instruction mE2 = null;
                    MethodReference mI2 = null;
                    // Index of the local that the first Combine's result is stored to, or -1 when
                    // it is not cast and stored.
                    int storedVariable = -1;
                    foreach (Instruction inst in ic)
                    {
                        // Matches only calls to System.Delegate.Combine, which C# delegate +=
                        // compiles to.
                        if (inst.OpCode == OpCodes.Call
                            && ((MethodReference)inst.Operand).DeclaringType.FullName.Equals("System.Delegate")
                            && ((MethodReference)inst.Operand).Name.Equals("Combine"))
                        {
                            // If no ldftn precedes the first Combine, mI1 stays null and the next
                            // Combine is taken as the first again.
                            if (mI1 == null)
                            {
                                mI1 = delegatedMethod(inst, out mE1);
                                storedVariable = localVariable(inst);
                            }
                            else if (storedVariable != -1 && localVariable(inst) == storedVariable)
                            {
                                // Only a later Combine whose result goes to the first one's local
                                // gets here; if the first was not stored, storedVariable stays -1
                                // and no pair forms in this method.
                                mI2 = delegatedMethod(inst, out mE2);

                                // The key is built from the two ldftn offsets, so each pair in a
                                // method is swapped only once across calls. A Combine with no ldftn
                                // of its own walks back to the first one's, which is no pair.
                                if (mI2 != null && mE2 != mE1 && !applied.Contains(getHash(method, mE1, mE2)))
                                {
                                    ILProcessor cw = method.Body.GetILProcessor();
                                    // before and after are Helper listings of the whole method
                                    // body, taken on either side of the swap.
                                    before = Helper.GetInstance().methodBody(method);
                                    // Together the two Replace calls exchange the positions of the
                                    // two ldftn instructions, so each delegate is created for the
                                    // other's target method.
                                    cw.Replace(mE2, mE1);
                                    cw.Replace(mE1, mE2);
                                    after = Helper.GetInstance().methodBody(method);
                                    mInfo = new MutationInfo(method);

                                    applied.Add(getHash(method, mE1, mE2));
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        private bool isAddForEvent(MethodDefinition method)
        {
            if (method.IsSpecialName && method.Name.StartsWith("add_"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Walks backwards from the Combine call to the nearest ldftn and returns its target
        /// method, or null when no ldftn comes before the call.
        /// </summary>
        private MethodReference delegatedMethod(Instruction instruction, out Instruction ldftnInst)
        {
            Instruction inst = instruction;
            while (inst != null && inst.OpCode != OpCodes.Ldftn)
            {
                inst = inst.Previous;
            }
            ldftnInst = inst;
            return inst == null ? null : (MethodReference)inst.Operand;
        }

        /// <summary>
        /// Returns the index of the local a Combine's result goes to, accepting only the shape
        /// call, castclass, local store; any other shape gives -1.
        /// </summary>
        private int localVariable(Instruction instruction)
        {
            if (instruction.Next.OpCode == OpCodes.Castclass)
            {
                int storeIndex = 0;
                if (Helper.GetInstance().opCodeIsLocalVariableStoring(instruction.Next.Next, out storeIndex))
                {
                    return storeIndex;
                }
            }
            return -1;
        }

        public override string Info
        {
            get { return "Delegated method order change"; }
        }


        /// <summary>
        /// Key example N.Handlers||Wire||System.Int32count||5||17: declaring type, method name,
        /// each parameter's type and name run together, then the two ldftn offsets.
        /// </summary>
        private String getHash(MethodDefinition md, Instruction firstInstruction, Instruction secondInstruction)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(md.DeclaringType.FullName);
            sb.Append("||");
            sb.Append(md.Name);
            sb.Append("||");
            foreach (ParameterDefinition pd in md.Parameters)
            {
                sb.Append(pd.ParameterType);
                sb.Append(pd.Name);
            }
            sb.Append("||");
            sb.Append(firstInstruction.Offset);
            sb.Append("||");
            sb.Append(secondInstruction.Offset);
            return sb.ToString();
        }
    }
}
