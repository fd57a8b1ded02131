/*
 * Produces equality-comparison mutants, swapping reference comparison and content comparison in
 * either direction. find walks the method bodies of the main module's top-level reference types
 * and acts on the first eligible site. A ceq between two reference-typed operands, or a call to a
 * non-string op_Equality, becomes a callvirt to object.Equals(object). A callvirt to object.Equals
 * becomes a call to the first operand type's op_Equality when one exists, and otherwise ceq.
 * Operand types come from getTypeRefForArgs, and each mutated site is keyed in applied so it is
 * not mutated again.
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
    sealed internal class EOC : MutationObjectOperator
    {
        public override string Info
        {
            get
            {
                return "Reference comparison and content comparison replacement";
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
            // object.Equals(object) is imported into the main module once, so every inserted
            // callvirt can reference it from this assembly.
            var methodInfoForEquals =
                typeof(object).GetMethod("Equals", new[] { typeof(object) });
            MethodReference equalsMethodReference = asm.MainModule.Import(methodInfoForEquals);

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

                            ILProcessor worker = method.Body.GetILProcessor();
                            if (inst.OpCode == OpCodes.Ceq)
                            {
                                // list holds the type references reported for the comparison's
                                // operands, and only exactly two are accepted.
                                IList<TypeReference> list = Helper.GetInstance().getTypeRefForArgs(method, inst);
                                // Left operands typed String or Object, or named NULL, are
                                // excluded. isEquality must also recognise how the ceq result is
                                // consumed.
                                if (list.Count == 2 &&
                                    !list[0].IsValueType &&
                                    list[0].FullName != "System.String" &&
                                    list[0].FullName != "System.Object" &&
                                    list[0].Name != "NULL" &&
                                    !list[1].IsValueType
                                    && isEquality(inst) && !mutationAlreadyApplied(method, inst))
                                {
                                    before = Helper.GetInstance().methodBody(method);
                                    // ceq and callvirt Equals both take two values and push one,
                                    // so the stack shape around the site is unchanged.
                                    Instruction callNew = worker.Create(OpCodes.Callvirt, equalsMethodReference);
                                    worker.Replace(inst, callNew);
                                    applied.Add(getHash(method, inst));
                                    after = Helper.GetInstance().methodBody(method);
                                    mInfo = new MutationInfo(method);
                                    return true;
                                }
                            }
                            else if (inst.OpCode == OpCodes.Call && inst.Operand.ToString().Contains("op_Equality") 
                                && !mutationAlreadyApplied(method, inst))
                            {
                                // String equality already compares contents, so string == string
                                // is left alone.
                                if ((inst.Operand as MethodReference).Parameters[0].ParameterType.FullName == "System.String"
                                    && (inst.Operand as MethodReference).Parameters[1].ParameterType.FullName == "System.String")
                                    continue;

                                IList<TypeReference> list = Helper.GetInstance().getTypeRefForArgs(method, inst);
                                if (list.Count == 2 &&
                                    !list[0].IsValueType &&
                                    list[0].Name != "NULL" &&
                                    !list[1].IsValueType)
                                {
                                    before = Helper.GetInstance().methodBody(method);
                                    // A static op_Equality and the instance Equals both consume
                                    // two references and push a bool, so the call is replaced one
                                    // for one.
                                    Instruction callNew = worker.Create(OpCodes.Callvirt, equalsMethodReference);
                                    worker.Replace(inst, callNew);                                   
                                    applied.Add(getHash(method, inst));
                                    after = Helper.GetInstance().methodBody(method);
                                    mInfo = new MutationInfo(method);
                                    return true;
                                }
                            }
                            else if (inst.OpCode == OpCodes.Callvirt && inst.Operand as MethodReference != null
                                && (inst.Operand as MethodReference).DeclaringType.FullName == "System.Object"
                                && (inst.Operand as MethodReference).Name == "Equals" && !mutationAlreadyApplied(method, inst))
                            {
                                    before = Helper.GetInstance().methodBody(method);
                                    // Only list[0] is read here, because the receiver's type
                                    // decides which op_Equality is looked up.
                                    IList<TypeReference> list = Helper.GetInstance().getTypeRefForArgs(method, inst);
                                    TypeReference typeRef = list[0];
                                    MethodReference opEqualityForType = null;
                                    // Object declares no op_Equality, and the constant placeholder
                                    // names no type to look in, so the lookup is skipped and ceq is
                                    // used.
                                    if (typeRef.FullName != "System.Object" && typeRef.Name != "constant")
                                    { 
                                        opEqualityForType = getOpEqualityFor(typeRef);
                                    }
                                    if (opEqualityForType != null)
                                    {
                                        // The operator may be defined in another assembly, so it
                                        // is imported into this module before the call is built.
                                        Instruction callNewEquals = worker.Create(OpCodes.Call, module.Import(opEqualityForType));
                                        worker.Replace(inst, callNewEquals);
                                        applied.Add(getHash(method, inst));
                                    }
                                    else
                                    { 
                                        // Without a user-defined operator, ceq gives the reference
                                        // comparison that == means for classes.
                                        Instruction callNewEq = worker.Create(OpCodes.Ceq);
                                        worker.Replace(inst, callNewEq);
                                        applied.Add(getHash(method, inst));
                                    }
                                    after = Helper.GetInstance().methodBody(method);
                                    mInfo = new MutationInfo(method);
                                    return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        private bool mutationAlreadyApplied(MethodDefinition method, Instruction inst)
        {
            return applied.Contains(getHash(method, inst));
        }

        /// <summary>
        /// Searches the type itself, then each base type up to but not including System.Object, and
        /// returns the first op_Equality found. When a type declares several overloads, the first
        /// in Methods is taken whatever its parameters. Interfaces yield null. Example: for Derived
        /// : Base : object with op_Equality only on Base, the own search finds nothing and the loop
        /// returns Base's operator on its first step.
        /// </summary>
        private MethodReference getOpEqualityFor(TypeReference typeRef)
        {
            MethodReference result = null;
            TypeDefinition def = Helper.GetInstance().getTypeDef(typeRef);
            if (def.IsInterface)
                return result;
           
            MethodDefinition[] methods = def.Methods.Where(m => m.Name == "op_Equality").ToArray();
            if (methods != null && methods.Length > 0)
            { 
                result = methods[0];
            }

            if (result == null)
            {
                for (TypeDefinition baseDef = Helper.GetInstance().getBaseType(def);
                    baseDef.FullName != "System.Object";
                    baseDef = Helper.GetInstance().getBaseType(baseDef))
                {
                    methods = baseDef.Methods.Where(m => m.Name == "op_Equality").ToArray();
                    if (methods != null && methods.Length > 0)
                    {
                        result = methods[0];
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Decides whether a ceq result feeds an equality test by matching the IL that follows it.
        /// An optional "ldc.i4.0; ceq" pair negates the result. After that, "stloc n; ldloc n;
        /// brtrue" gives true for a backward branch without negation, or a forward branch with
        /// negation. Without negation, a following stloc or ldloc alone also counts. Example: ceq;
        /// ldc.i4.0; ceq; stloc.0; ldloc.0; brtrue forward gives isUp false and negation true, so
        /// the result is true.
        /// </summary>
        private bool isEquality(Instruction inst)
        {
            bool isProceededByTheNegation = inst.Next != null 
                && inst.Next.OpCode == OpCodes.Ldc_I4_0 &&
                inst.Next.Next != null && inst.Next.Next.OpCode == OpCodes.Ceq;
            Instruction possibleStoreLoad;
            if (isProceededByTheNegation)
            {
                possibleStoreLoad = inst.Next.Next.Next;
            }           
            else
            {
                possibleStoreLoad = inst.Next;
            }
            if (isStoringLoading(possibleStoreLoad))
            {
                // Skips the stloc/ldloc pair to land on the instruction that would be the branch.
                possibleStoreLoad = possibleStoreLoad.Next.Next;
                bool isUp;
                if (isBrtrue(possibleStoreLoad, out isUp))
                {
                    return isUp ^ isProceededByTheNegation;
                }
            }
            // A negated result that did not match store, load and brtrue is rejected.
            if (!isProceededByTheNegation)
            {
                int index = 0;
                if (Helper.GetInstance().opCodeIsLocalVariableStoring(possibleStoreLoad, out index) ||
                    Helper.GetInstance().opCodeIsLocalVariableLoading(possibleStoreLoad, out index))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True only for a store to a local immediately followed by a load of the same local index.
        /// </summary>
        private bool isStoringLoading(Instruction inst)
        {
            int storeIndex = 0;
            if (Helper.GetInstance().opCodeIsLocalVariableStoring(inst, out storeIndex))
            {
                inst = inst.Next;
                int loadIndex;
                if (Helper.GetInstance().opCodeIsLocalVariableLoading(inst, out loadIndex))
                {
                    if (storeIndex == loadIndex)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// jumpUp compares the branch target's offset with the branch's own, so it is true for
        /// backward jumps.
        /// </summary>
        private bool isBrtrue(Instruction inst, out bool jumpUp)
        {
            if (inst.OpCode == OpCodes.Brtrue || inst.OpCode == OpCodes.Brtrue_S)
            {
                jumpUp = ((inst.Operand as Instruction).Offset < inst.Offset);
                return true;
            }
            jumpUp = false;
            return false;
        }

        /// <summary>
        /// The key holds the declaring type, method name, parameter types and names, and
        /// instruction offset, but no opcode, so a site is mutated at most once whichever branch
        /// handled it.
        /// </summary>
        private string getHash(MethodDefinition method, Instruction instruction)
        {
            StringBuilder hash = new StringBuilder();
            hash.Append(method.DeclaringType.FullName);
            hash.Append("||");
            hash.Append(method.Name);
            hash.Append("||");
            foreach (ParameterDefinition param in method.Parameters)
            {
                hash.Append(param.ParameterType);
                hash.Append(param.Name);
            }
            hash.Append("||");
            hash.Append(instruction.Offset);
            return hash.ToString();
        }
    }
}
