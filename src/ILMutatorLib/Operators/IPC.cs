/*
 * Produces mutants that drop the arguments passed to a base-class constructor. For a constructor
 * that calls a base constructor with parameters, the call is retargeted to the base's
 * parameterless instance constructor, and the instructions that pushed its arguments become nops.
 * find walks the constructors of the main module's top-level reference types and skips any already
 * recorded in applied. callsParentsConstructor performs the rewrite in place and leaves the
 * rendered bodies in m_src and m_dst for find to return. A constructor is keyed by its type and
 * signature, so each is mutated at most once.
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
    sealed internal class IPC : MutationObjectOperator
    {
        /// <summary>
        /// Body text before and after the rewrite. It is written by callsParentsConstructor and
        /// read by find straight after that returns true.
        /// </summary>
        private string m_src;
        private string m_dst;

        public override string Info
        {
            get
            {
                return "Explicit call of a parent’s constructor deletion";
            }
        }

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

                IEnumerable<MethodDefinition> constructors = type.GetConstructors();

                foreach (MethodDefinition constructor in constructors)
                {
                    if (applied.Contains(getHash(constructor, type)))
                        continue;
                    if (callsParentsConstructor(constructor, type))
                    {
                        Console.Out.WriteLine(getHash(constructor, type));
                        before = m_src;
                        after = m_dst;
                        mInfo = new MutationInfo(constructor);
                        return true;
                    }
                }
            }
            return false;
        }

        private bool callsParentsConstructor(MethodDefinition constructor, TypeDefinition declaringType)
        {
            TypeReference baseType = declaringType.BaseType;

            // Only types whose base is something other than object are considered, since the check
            // below needs the base type's constructors.
            if (baseType.FullName == "System.Object")
            {
                return false;
            }

            if (!constructor.HasBody)
                return false;

            Collection<Instruction> instructions = constructor.Body.Instructions;
            
            foreach (Instruction inst in instructions)
            {
                // Each constructor call is tested in turn. Calls to this type's own constructors
                // fail the declaring-type check in isParameterfulConstructorOfTheBaseType, so the
                // scan continues past them.
                if (inst.OpCode == OpCodes.Call && Helper.GetInstance().isConstructor(inst.Operand as MethodReference))
                {
                    int numberOfParams;
                    MethodDefinition baseParameterlessConstructor;
                    if (isParameterfulConstructorOfTheBaseType(inst.Operand as MethodReference, baseType,
                        out numberOfParams, out baseParameterlessConstructor))
                    {
                        m_src = Helper.GetInstance().methodBody(constructor);
                        ILProcessor worker = constructor.Body.GetILProcessor();
                        Instruction nop = worker.Create(OpCodes.Nop);
                        // Only the operand changes, so the call instruction keeps its place and
                        // any branch that targets it stays valid.
                        inst.Operand = constructor.DeclaringType.Module.Import(baseParameterlessConstructor);
                        Instruction pushTheFirstVarOnTopOfTheStack = null;
                        // Walks backwards from the call to the nearest ldarg.0, which loads the
                        // instance, and replaces every instruction in between with a nop of its
                        // own. This relies on an ldarg.0 preceding the call.
                        for (pushTheFirstVarOnTopOfTheStack = inst.Previous;
                            pushTheFirstVarOnTopOfTheStack.OpCode != OpCodes.Ldarg_0; 
                            pushTheFirstVarOnTopOfTheStack = nop.Previous)
                        {
                            // Each step moves from the nop just inserted, so the walk continues
                            // over instructions still in the body. Example: ldarg.0; ldarg.1;
                            // ldc.i4.5; call Base::.ctor(string, int32) becomes ldarg.0; nop; nop;
                            // call Base::.ctor().
                            nop = worker.Create(OpCodes.Nop);
                            worker.Replace(pushTheFirstVarOnTopOfTheStack, nop);
                        }
                        m_dst = Helper.GetInstance().methodBody(constructor);
                        applied.Add(getHash(constructor, declaringType));
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the base type has more than one constructor, including an
        /// instance constructor with no parameters and one with parameters matching methodRef by
        /// declaring type, name, count and sameParameters. The parameterless constructor is handed
        /// back for the retarget.
        /// </summary>
        private bool isParameterfulConstructorOfTheBaseType(
            MethodReference methodRef, TypeReference baseType, 
            out int numberOfParams,
            out MethodDefinition baseParameterlessConstructor)
        {
            numberOfParams = 0;
            baseParameterlessConstructor = null;

            TypeDefinition baseTypeDef = Helper.GetInstance().getTypeDef(baseType);

            List<MethodDefinition> constructors = baseTypeDef.GetConstructors().ToList();
            
            bool hasParameterlessConstructor = false;
            bool hasSimilarParameterfulConstructor = false;

            // A base with a single constructor cannot offer both the parameterful target and a
            // parameterless replacement.
            if (constructors.Count > 1)
            {
                foreach (MethodDefinition constructor in constructors)
                {
                    if (constructor.Parameters.Count == 0 && !constructor.IsStatic)
                    {
                        baseParameterlessConstructor = constructor;
                        hasParameterlessConstructor = true;
                    }
                    if (constructor.Parameters.Count > 0 &&
                        methodRef.DeclaringType.FullName == constructor.DeclaringType.FullName
                        && methodRef.Name == constructor.Name
                        && methodRef.Parameters.Count == constructor.Parameters.Count
                        && Helper.GetInstance().sameParameters(methodRef.Parameters, constructor.Parameters))
                    {
                        numberOfParams = constructor.Parameters.Count;
                        hasSimilarParameterfulConstructor = true;
                    }
                }
            }
            if (hasParameterlessConstructor)
            {
                return hasSimilarParameterfulConstructor;
            }
            return false;
        }

        /// <summary>
        /// Key: declaring type, constructor name, and each parameter's type and name, which tells
        /// overloaded constructors apart.
        /// </summary>
        private string getHash(MethodDefinition constructor, TypeDefinition declaringType)
        {
            StringBuilder hash = new StringBuilder();
            hash.Append(declaringType.FullName);
            hash.Append("||");
            hash.Append(constructor.Name);
            hash.Append("||");
            foreach (ParameterDefinition param in constructor.Parameters)
            {
                hash.Append(param.ParameterType);
                hash.Append(param.Name);
            }
            return hash.ToString();
        }
    }


}
