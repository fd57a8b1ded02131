/*
 * Produces delegate-target mutants. find scans the method bodies of the main module's top-level
 * reference types for a newobj whose type has System.MulticastDelegate as its base and that is
 * directly preceded by ldftn. getSimilarMD picks another method of the target's declaring type
 * with the same parameters, and the ldftn operand is replaced with it, so the delegate is bound to
 * a different method. Keys in applied record each site and substitute already used, so repeated
 * calls return fresh mutants until none remain.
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
    public class DMC : MutationObjectOperator
    {
        protected override bool find(AssemblyDefinition asm, out string before,
           out string after, out MutationInfo mInfo)
        {

            before = null;
            after = null;
            mInfo = null;
            ModuleDefinition module = asm.MainModule;
            Collection<TypeDefinition> types = module.Types;

            foreach (TypeDefinition type in types)
            {
                if (type.FullName == "<Module>" || type.IsValueType || type.IsInterface)
                    continue;

                IEnumerable<MethodDefinition> methods = type.GetMethods();

                foreach (MethodDefinition method in methods)
                {
                    if (method.HasBody)
                    {
                        Collection<Instruction> instructions = method.Body.Instructions;
                        foreach (Instruction inst in instructions)
                        {
                            // newobj's operand is the constructor being invoked, so its
                            // DeclaringType is the type being created.
                            if (inst.OpCode == OpCodes.Newobj)
                            {
                                MethodReference methodRef = inst.Operand as MethodReference;
                                TypeReference typeRef = methodRef.DeclaringType;
                                // The base type is compared by full name, and a null result from
                                // getBaseType skips the instruction.
                                TypeDefinition baseType = Helper.GetInstance().getBaseType(typeRef);
                                if (baseType != null && baseType.FullName.Equals("System.MulticastDelegate")
                                    && inst.Previous.OpCode == OpCodes.Ldftn)
                                {

                                    Instruction prev = inst.Previous;
                                    MethodReference referenced = prev.Operand as MethodReference;
                                    MethodDefinition methodDefinition
                                        = Helper.GetInstance().getMethodDefByMemberRef(referenced);
                                    // methodDefinition is the current target. md is the
                                    // substitute, or null when every same-parameter sibling has
                                    // already been used at this site.
                                    MethodDefinition md = getSimilarMD(method, prev, methodDefinition);
                                    if (md != null)
                                    {
                                        ILProcessor worker = method.Body.GetILProcessor();
                                        // Only the referenced method changes, so the newobj that
                                        // follows still receives a function pointer.
                                        Instruction newInstruction = worker.Create(OpCodes.Ldftn, md);
                                        before = Helper.GetInstance().methodBody(method);
                                        worker.Replace(prev, newInstruction);
                                        after = Helper.GetInstance().methodBody(method);
                                        applied.Add(getHash(method, prev, methodDefinition, md));
                                        mInfo = new MutationInfo(method);
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        public override string Info
        {
            get
            {
                return "Delegated method change";
            }
        }

        /// <summary>
        /// Returns the first method of the target's declaring type, in the order GetMethods yields
        /// them, that is not the target, has matching parameters per sameParameters, and has no
        /// applied key for this site. Example: with target Foo(int) and siblings Bar(int) and
        /// Baz(int), the first call yields Bar, the next Baz, and the third null.
        /// </summary>
        private MethodDefinition getSimilarMD(MethodDefinition md, Instruction inst, MethodDefinition methodDefinition)
        {
            TypeReference typeRef = methodDefinition.DeclaringType;
            TypeDefinition typeDef = Helper.GetInstance().getTypeDef(typeRef);
            foreach (MethodDefinition m in typeDef.GetMethods())
            {
                if (methodDefinition != m
                    && Helper.GetInstance().sameParameters(methodDefinition.Parameters, m.Parameters)
                    && !applied.Contains(getHash(md,inst,methodDefinition,m)))
                {
                    return m;
                }
            }
            return null;
        }

        /// <summary>
        /// Key layout: caller type and name, ldftn offset, the original target's type, name and
        /// parameter list, then the substitute's name, all separated by "||". find adds the same
        /// key that getSimilarMD tests.
        /// </summary>
        private string getHash(MethodDefinition md, Instruction inst, MethodDefinition methodDefinition,
            MethodDefinition method)
        {
            StringBuilder hash = new StringBuilder();
            hash.Append(md.DeclaringType.FullName);
            hash.Append("||");
            hash.Append(md.Name);
            hash.Append("||");
            hash.Append(inst.Offset);
            hash.Append("||");
            hash.Append(methodDefinition.DeclaringType.FullName);
            hash.Append("||");
            hash.Append(methodDefinition.Name);
            hash.Append("||");
            foreach (ParameterDefinition param in methodDefinition.Parameters)
            {
                hash.Append(param.ParameterType);
                hash.Append(param.Name);
            }
            hash.Append("||");
            hash.Append(method.Name);
            return hash.ToString();
        }
    }
}
