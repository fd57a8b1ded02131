/*
 * Mutation operator that swaps the class created by a new expression for a direct subclass,
 * turning Animal a = new Animal() into Animal a = new Dog(). find searches methods that have a
 * body and set InitLocals. It looks for a newobj of a parameterless constructor whose result is
 * stored straight into a local declared with exactly the constructed type. It then takes the first
 * direct child class that has a parameterless constructor and whose key is not yet in the
 * inherited applied set, and points the newobj at that child's constructor. Each call makes at
 * most one change and returns listings of the method before and after it.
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
    /// <summary>
    /// New method call with child class type
    /// </summary>
    sealed class PNC : MutationObjectOperator
    {
        public override string Info
        {
            get { return "New method call with child class type"; }
        }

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
                if (typeName == "<Module>" || typeDef.IsValueType || typeDef.IsInterface)
                {
                    continue;
                }

                IEnumerable<MethodDefinition> methods = typeDef.GetMethods();
                foreach (MethodDefinition method in methods)
                {
                    if (!method.HasBody)
                    {
                        continue;
                    }
                    MethodBody body = method.Body;
                    // Methods whose locals are not zero-initialised are left out of the search.
                    if (!body.InitLocals)
                    {
                        continue;
                    }
                    Collection<Instruction> ic = body.Instructions;
                    foreach (Instruction inst in ic)
                    {
                        // storeIndex is read only when the newobj is immediately followed by a
                        // store to a local; that local's type must equal the constructor's
                        // declaring type, so a local declared as a base class is not matched.
                        int storeIndex;
                        // find newobj constructor of a new object
                        // we are searching for statements like Animal a = new Dog
                        if (inst.OpCode == OpCodes.Newobj
                            && Helper.GetInstance().isParameterlessConstructor((MethodReference)inst.Operand)
                            && Helper.GetInstance().opCodeIsLocalVariableStoring(inst.Next, out storeIndex))
                        {
                            // check if newobj is followed by a variable storage operator
                            Collection<VariableDefinition> vds = method.Body.Variables;
                            // check, if this object is stored to a variable
                            if (vds[storeIndex].VariableType == ((MethodReference)inst.Operand).DeclaringType)
                            {
                                // retrieve all child classes
                                List<TypeDefinition> childClasses = Helper.GetInstance().getDirectChilds(((MethodReference)inst.Operand).DeclaringType);
                                // Children are tried in the order getDirectChilds returns them,
                                // and keys already applied are skipped, so successive calls on the
                                // same local substitute a different child each time.
                                foreach (TypeDefinition td in childClasses)
                                {
                                    // retrieve default constructor of the child class
                                    MethodDefinition childCtr;
                                    if (Helper.GetInstance().hasParameterlessConstructor(td, out childCtr)
                                        && !applied.Contains(getHash(typeDef, method, vds[storeIndex], childCtr.DeclaringType)))
                                    {
                                        // Only the newobj operand changes; the store to the local
                                        // is left as it is.
                                        before = Helper.GetInstance().methodBody(method);
                                        // override with new constructor
                                        inst.Operand = childCtr;
                                        after = Helper.GetInstance().methodBody(method);
                                        mInfo = new MutationInfo(method);

                                        applied.Add(getHash(typeDef, method, vds[storeIndex], childCtr.DeclaringType));
                                        Console.Out.WriteLine(getHash(typeDef, method, vds[storeIndex], childCtr.DeclaringType));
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

        /// <summary>
        /// Key: type full name, method name, each parameter's type and name run together, the
        /// local's ToString text, then the child type's full name, joined by || as in
        /// N.Zoo||Feed||System.Int32n||…||N.Dog.
        /// </summary>
        private String getHash(TypeDefinition type, MethodDefinition method, VariableReference variable, TypeReference baseClass)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(type.FullName);
            sb.Append("||");
            sb.Append(method.Name);
            sb.Append("||");
            foreach(ParameterDefinition pd in method.Parameters)
            {
                sb.Append(pd.ParameterType);
                sb.Append(pd.Name);
            }
            sb.Append("||");
            sb.Append(variable.ToString());
            sb.Append("||");
            sb.Append(baseClass.FullName);
            return sb.ToString();
        }
    }
}
