/*
 * Mutation operator that deletes the initial assignment of a value-type field, so the constructor
 * no longer stores the constant into it. find walks every non-value, non-interface type that has
 * constructors. For each value-type field not yet in the inherited applied set, it tries the type
 * initializer for static fields and otherwise the instance constructors. Only a constant stored to
 * the field is recognised, and the store is turned into pops so the constant is discarded.
 * Listings before and after collect in m_src and m_dst, which find hands back and resets. Each
 * call changes at most one field and returns true, or false when no candidate is left.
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
    /// Member variable initialization deletion
    /// </summary>
    sealed class JID : MutationObjectOperator
    {
        /// <summary>
        /// Accumulated listings of the changed constructors, before and after the rewrite; reset to
        /// null once find hands them back.
        /// </summary>
        string m_src;
        string m_dst;

        public override string Info
        {
            get { return "Member variable initialization deletion"; }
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

                TypeReference typeBaseType = typeDef.BaseType;
                Collection<FieldDefinition> fields = typeDef.Fields;
                // The list may include the static constructor, so the instance loops below filter
                // it out.
                List<MethodDefinition> typeConstructors = typeDef.GetConstructors().ToList();
                // Null when the type has no type initializer.
                MethodDefinition typeInitializer = typeDef.GetStaticConstructor();
                // Types without any constructor are skipped, so their static fields are never
                // tried either.
                if (typeConstructors.Count == 0)
                {
                    continue;
                }

                foreach (FieldDefinition fd in fields)
                {
                    // Only value-type fields qualify; a field mutated in an earlier call is
                    // skipped by its key.
                    if (!fd.FieldType.IsValueType || applied.Contains(getHash(typeDef, fd)))
                    {
                        continue;
                    }

                    // if the assigment is part of the static constructor
                    if (fd.IsStatic && typeInitializer != null)
                    {
                        // If the type initializer does not store a constant into this field, the
                        // field is skipped without trying instance constructors; a static field of
                        // a type with no type initializer falls through to the instance check
                        // below.
                        if (!mutateStaticField(fd, typeInitializer))
                        {
                            continue;
                        }
                        else
                        {
                            // Recording the key keeps later calls from choosing this field again,
                            // and clearing m_src and m_dst lets the next mutation start with empty
                            // listings.
                            applied.Add(getHash(typeDef, fd));
                            Console.Out.WriteLine(getHash(typeDef, fd));
                            before = m_src;
                            after = m_dst;
                            m_src = null;
                            m_dst = null;
                            mInfo = new MutationInfo(typeDef);
                            return true;
                        }
                    }

                    // the case its not part of the static constructor
                    bool assignmentFound = false;
                    // The field is reported only if every instance constructor assigns it, so
                    // the constructors are rewritten only once all of them are found to. The
                    // listings of each constructor are appended one after another.
                    foreach (MethodDefinition constructor in typeConstructors)
                    {
                        if (constructor.IsStatic)
                        {
                            continue;
                        }
                        // After the loop, assignmentFound holds the result for the last non-static
                        // constructor checked; if the type has no instance constructor it stays
                        // false.
                        assignmentFound = existsAssignment(fd, constructor, typeBaseType, false);
                        if (!assignmentFound)
                        {
                            break;
                        }
                    }

                    if (assignmentFound)
                    {
                        // This second pass does the rewrite; a constructor that chains to another
                        // constructor of the same type returns early and is left unchanged, while
                        // the constructor it calls gets its own pass.
                        foreach (MethodDefinition constructor in typeConstructors.Where(c => !c.IsStatic))
                        {
                            existsAssignment(fd, constructor, typeBaseType, true);
                        }
                        applied.Add(getHash(typeDef, fd));
                        Console.Out.WriteLine(getHash(typeDef, fd));
                        before = m_src;
                        after = m_dst;
                        m_src = null;
                        m_dst = null;
                        mInfo = new MutationInfo(typeDef);
                        return true;
                    }
                }
            }


            return false;
        }

        /// <summary>
        /// Looks for ldarg.0, constant load, stfld of this field, which is how field initialisers
        /// appear before the base constructor call, and rewrites it when rewrite is true.
        /// </summary>
        bool existsAssignment(FieldDefinition field, MethodDefinition constructor, TypeReference typeBaseType, bool rewrite)
        {
            // Scanning stops at the first base-constructor call, so only stores ahead of it count;
            // a call to another constructor of the same type counts as found, with no rewrite.
            Collection<Instruction> ic = constructor.Body.Instructions;
            ILProcessor cw = constructor.Body.GetILProcessor();
            foreach (Instruction inst in ic)
            {
                if (inst.OpCode == OpCodes.Call
                    && ((MethodReference)inst.Operand).DeclaringType == typeBaseType
                    && ((MethodReference)inst.Operand).Name.Contains(".ctor"))
                {
                    break;
                }

                if (inst.OpCode == OpCodes.Call
                    && ((MethodReference)inst.Operand).DeclaringType == constructor.DeclaringType
                    && ((MethodReference)inst.Operand).Name.Contains(".ctor"))
                {
                    return true;
                }

                // Each step examines three consecutive instructions; once that window would run
                // past the end of the body, the search ends with false.
                Instruction first = inst;
                if (first.Next == null)
                {
                    return false;
                }
                Instruction second = first.Next;
                if (second.Next == null)
                {
                    return false;
                }
                Instruction third = second.Next;
                // Matches ldarg.0, a constant load, stfld of this field, such as the sequence an
                // initialiser like int count = 5 produces.
                if (first.OpCode == OpCodes.Ldarg_0
                    && Helper.GetInstance().opCodeIsConstantLoading(second.OpCode)
                    && third.OpCode == OpCodes.Stfld
                    && third.Operand == field)
                {
                    if (!rewrite)
                    {
                        return true;
                    }
                    // += on the null field yields just this listing, and later constructors append
                    // theirs after it.
                    m_src += Helper.GetInstance().methodBody(constructor);
                    Instruction popInst = cw.Create(OpCodes.Pop);
                    // The stfld is rewritten into two pops, of the constant and of this, so the
                    // field is no longer assigned here.
                    cw.InsertAfter(third, cw.Create(OpCodes.Pop));
                    // The extra pop is inserted after third while third is still in the body, so
                    // it must come before the Replace; afterward the constant and then ldarg.0's
                    // value are both popped.
                    cw.Replace(third, popInst);
                    m_dst += Helper.GetInstance().methodBody(constructor);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Finds a constant load followed directly by stsfld of the field and replaces the stsfld
        /// with pop, which drops the constant; m_src and m_dst are assigned here, not appended.
        /// </summary>
        bool mutateStaticField(FieldDefinition field, MethodDefinition constructor)
        {
            Collection<Instruction> ic = constructor.Body.Instructions;
            ILProcessor cw = constructor.Body.GetILProcessor();
            foreach (Instruction inst in ic)
            {
                Instruction first = inst;
                if (first.Next == null)
                {
                    return false;
                }
                Instruction second = first.Next;
                if (second.Next == null)
                {
                    return false;
                }
                if (Helper.GetInstance().opCodeIsConstantLoading(first.OpCode)
                    && second.OpCode == OpCodes.Stsfld
                    && second.Operand == field)
                {
                    m_src = Helper.GetInstance().methodBody(constructor);
                    Instruction popInst = cw.Create(OpCodes.Pop);
                    cw.Replace(second, popInst);
                    m_dst = Helper.GetInstance().methodBody(constructor);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Key example N.Counter||System.Int32count: the type's full name, then the field type and
        /// name run together.
        /// </summary>
        String getHash(TypeDefinition type, FieldDefinition field)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(type.FullName);
            sb.Append("||");
            sb.Append(field.FieldType + field.Name);
            return sb.ToString();
        }
    }
}
