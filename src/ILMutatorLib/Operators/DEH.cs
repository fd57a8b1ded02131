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
    /// <summary>
    /// Operator koji mijenja metodu koja se delegira za event handling
    /// </summary>
    public class DEH : MutationObjectOperator
    {
        /// <summary>
        /// Metoda koja pronalazi instrukcije koje su ldftn <br/>
        /// Ukoliko je ispunjen uvjet da je ldftn u instrukcijama za event handler metode, zamjenjuje istu <br/>
        /// Promjena se primjenjuje kroz ILProcessor
        /// </summary>
        protected override bool find(AssemblyDefinition asm, out string before, out string after, out MutationInfo mInfo)
        {
            before = null;
            after = null;
            mInfo = null;
            ModuleDefinition md = asm.MainModule;
            Collection<TypeDefinition> tdc = md.Types;
            foreach (TypeDefinition td in tdc)
            {
                // <Module>, value types and interfaces are skipped; only classes are searched for
                // subscriptions.
                if (!(td.FullName == "<Module>" || td.IsValueType || td.IsInterface))
                {
                    IEnumerable<MethodDefinition> mdc = td.GetMethods();
                    foreach (MethodDefinition mdef in mdc)
                    {
                        if (mdef.HasBody)
                        {
                            Collection<Instruction> ic = mdef.Body.Instructions;
                            foreach (Instruction instruction in ic)
                            {
                                //1. instrukcija iza koja treba doći metoda je newobj instrukcija
                                //2. instrukcija prije koje treba doći metoda je ldftn
                                //3. operand od ldftn metode mora biti metoda koja ima add_
                                if (instruction.OpCode == OpCodes.Ldftn && 
                                    instruction.Next != null && instruction.Next.OpCode == OpCodes.Newobj &&
                                    instruction.Next.Next != null && instruction.Next.Next.OpCode == OpCodes.Callvirt &&
                                    instruction.Next.Next.Operand is MethodReference && ((MethodReference)(instruction.Next.Next.Operand)).Name.Contains("add_"))
                                {
                                    MethodReference methodRef = (MethodReference)(instruction.Operand);
                                    MethodDefinition methodDef = Helper.GetInstance().getMethodDefByMemberRef(methodRef);

                                    // A replacement is chosen only if it has the same parameter
                                    // types and has not already been used at this site.
                                    MethodDefinition replacingMethodDefinition = findSimilarEHMD(mdef, instruction, methodDef);
                                    
                                    if (replacingMethodDefinition != null)
                                    {
                                        ILProcessor cw = mdef.Body.GetILProcessor();
                                        Instruction replacedInstruction = cw.Create(OpCodes.Ldftn, replacingMethodDefinition);


                                        // The body text is captured on both sides of the
                                        // replacement so the change can be shown.
                                        before = Helper.GetInstance().methodBody(mdef);
                                        cw.Replace(instruction, replacedInstruction);
                                        after = Helper.GetInstance().methodBody(mdef);
                                        // The key records the site and both handlers, so a later
                                        // run chooses a different replacement or a different site.
                                        applied.Add(getHash(mdef, instruction, methodDef, replacingMethodDefinition));
                                        mInfo = new MutationInfo(mdef);
                                        // At most one mutation is applied per call.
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
            get { return "Method delegated for event handling change"; }
        }

        /// <summary>
        /// Pronalazi MethodDefinition od koje delegate, takva treba biti MethodDefinition koja se delegira
        /// </summary>
        /// <param name="md">Method definicija u kojoj se nalazi ldftn instrukcija</param>
        /// <param name="inst">Instrukcija učitavanja koja se promatra</param>
        /// <param name="eventHandlerMethodDefinition">Metoda koja se delegira za event handling</param>
        private MethodDefinition findSimilarEHMD(MethodDefinition md, Instruction inst, MethodDefinition eventHandlerMethodDefinition)
        {
            // Candidates come only from the type that declares the original handler.
            TypeReference typeRef = eventHandlerMethodDefinition.DeclaringType;
            TypeDefinition typeDef = Helper.GetInstance().getTypeDef(typeRef);
            foreach (MethodDefinition method in typeDef.GetMethods())
            {
                // Compared by reference; the original handler is never chosen as its own
                // replacement.
                if (eventHandlerMethodDefinition != method)
                {
                    if (Helper.GetInstance().sameParameters(eventHandlerMethodDefinition.Parameters, method.Parameters))
                    {
                        if (!applied.Contains(getHash(md, inst, eventHandlerMethodDefinition, method)))
                        {
                            return method;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Stvara hash koji služi u listi primijenjenih mutacija
        /// </summary>
        private string getHash(MethodDefinition method, Instruction inst, MethodDefinition methodToReplace, MethodDefinition replacingMethod)
        {
            // The site is identified by type, method and instruction offset, so the key changes if
            // offsets shift.
            StringBuilder hash = new StringBuilder();
            hash.Append(method.DeclaringType.FullName);
            hash.Append("||");
            hash.Append(method.Name);
            hash.Append("||");
            hash.Append(inst.Offset);
            hash.Append("||");
            hash.Append(methodToReplace.DeclaringType.FullName);
            hash.Append("||");
            hash.Append(methodToReplace.Name);
            hash.Append("||");
            foreach (ParameterDefinition pd in methodToReplace.Parameters)
            {
                // Parameter types and names of the original handler are included to tell overloads
                // apart.
                hash.Append(pd.ParameterType);
                hash.Append(pd.Name);
            }
            hash.Append("||");
            hash.Append(replacingMethod.Name);

            return hash.ToString();
        }
    }
}
