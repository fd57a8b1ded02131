/*
 * Replaces a method's body with a forwarding call to an overload of the same name. Within each
 * class, a method qualifies when another overload has at least one but fewer parameters, the same
 * static-ness and return type, no object-array parameter, and no call back to the method.
 * checkParams lists every way to feed that overload from the method's own parameters by exact
 * type. Each combination of method, overload and mapping is keyed in applied, and find stops after
 * the first new one, which insertInstructions applies in place.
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
    /// Overloading Method Contents Replacement
    /// </summary>
    sealed class OMR : MutationObjectOperator
    {
        private string m_src;
        private string m_dst;

        public override string Info
        {
            get { return "Overloading method contents change"; }
        }

        protected override bool find(AssemblyDefinition asm, out string before, out string after, out MutationInfo mInfo)
        {
            before = null;
            after = null;
            mInfo = null;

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
                    if (hasVariableNumberOfParameters(method))
                        continue;
                    // The list includes the method itself, so more than one entry means at least
                    // one overload exists.
                    MethodDefinition[] matchingMethods = methods.Where(m => m.Name == method.Name).ToArray();
                    if (matchingMethods != null && matchingMethods.Length > 1)
                    {
                        foreach (MethodDefinition foundedMethod in matchingMethods)
                        {
                            if (method == foundedMethod)
                                continue;
                            if (foundedMethod.Parameters.Count == 0)
                                continue;
                            if (hasVariableNumberOfParameters(foundedMethod))
                                continue;
                            // Only forwarding to a shorter overload is tried: Foo(int, int) may
                            // call Foo(int), but not the reverse.
                            if (method.Parameters.Count <= foundedMethod.Parameters.Count)
                                continue;
                            if ((method.IsStatic && !foundedMethod.IsStatic) || 
                                (!method.IsStatic && foundedMethod.IsStatic))
                                continue;
                            if (method.MethodReturnType.ReturnType.FullName != foundedMethod.MethodReturnType.ReturnType.FullName)
                                continue;
                            // If the overload already calls this method, forwarding to it would
                            // make the two methods call each other without end.
                            if (callsMethod(foundedMethod, method)) 
                                continue;
                            List<Collection<ParameterDefinition>> newParams = checkParams(method.Parameters, foundedMethod.Parameters);
                            if (newParams.Count == 0)
                                continue;
                            foreach (Collection<ParameterDefinition> pc in newParams)
                            {
                                string hash = getHash(method, foundedMethod, pc);
                                // Mappings already used in this run are skipped, and the first
                                // unused one is applied and returned.
                                if (applied.Contains(hash))
                                    continue;
                                insertInstructions(method, foundedMethod, pc);
                                before = m_src;
                                after = m_dst;
                                // The key is also written to standard output.
                                Console.Out.WriteLine(hash);
                                applied.Add(hash);
                                mInfo = new MutationInfo(method);
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Captures the listing first. Then, in front of the old first instruction, it inserts
        /// ldarg.0 for instance methods, one load per mapped parameter, a call and a ret, and
        /// deletes everything after the ret. This removes the old body and its handlers; local
        /// variables are left as they were.
        /// </summary>
        private void insertInstructions(MethodDefinition method, MethodDefinition foundedMethod, 
            Collection<ParameterDefinition> parameters)
        {
            m_src = Helper.GetInstance().methodBody(method);
            bool bothStatic = (method.IsStatic && foundedMethod.IsStatic);
            ILProcessor worker = method.Body.GetILProcessor();
            Instruction first = method.Body.Instructions[0];
            if (!bothStatic)
            {
                Instruction ldArg0 = worker.Create(OpCodes.Ldarg_0);
                worker.InsertBefore(first, ldArg0);
            }
            foreach (ParameterDefinition param in parameters)
            {
                worker.InsertBefore(first, Helper.GetInstance().createLdArg(method, param));
            }
            // OpCodes.Call binds directly to the overload, without virtual dispatch.
            Instruction call = worker.Create(OpCodes.Call, foundedMethod);
            worker.InsertBefore(first, call);
            Instruction ret = worker.Create(OpCodes.Ret);
            worker.InsertBefore(first, ret);
            Instruction removable = first;
            // After each removal, ret.Next is the next old instruction still present, so the loop
            // ends once ret is the last instruction.
            while (removable != null)
            {
                worker.Remove(removable);
                removable = ret.Next;
            }
            // The exception handlers guarded the removed code, so they go with it.
            method.Body.ExceptionHandlers.Clear();
            m_dst = Helper.GetInstance().methodBody(method);
        }

        /// <summary>
        /// Builds every tuple of the method's parameters, repeats allowed, that fills the
        /// overload's slots, and keeps the tuples whose type names match slot by slot. Column i
        /// cycles through the method's parameters, each repeated methodCount^i times, so row r
        /// holds parameter (r / methodCount^i) % methodCount. For a method (int a, string b, int c)
        /// and an overload (int, int) there are 9 rows, of which (a,a), (c,a), (a,c) and (c,c)
        /// match.
        /// </summary>
        private List<Collection<ParameterDefinition>> checkParams(Collection<ParameterDefinition> methodParams,
            Collection<ParameterDefinition> foundedMethodParams)
        {
            int foundedCount = foundedMethodParams.Count;
            int methodCount = methodParams.Count;
            int num = (int)Math.Pow(methodCount, foundedCount);
            ParameterDefinition[,] matrix = new ParameterDefinition[num, foundedCount];
            for (int i = 0; i < foundedCount; i++)
            {
                int coef = (int)Math.Pow(methodCount, i);
                int j = 0;
                while (j < num)
                {
                    for (int k = 0; k < methodCount; k++)
                    {
                        for (int l = 0; l < coef; l++)
                        {
                            matrix[j, i] = methodParams[k];
                            j++;
                        }
                    }
                }
            }
            List<Collection<ParameterDefinition>> availableCollections = new List<Collection<ParameterDefinition>>();
            for (int i = 0; i < num; i++)
            {
                bool ok = true;
                Collection<ParameterDefinition> pdc = new Collection<ParameterDefinition>();
                for (int j = 0; j < foundedCount; j++)
                {
                    // Only an exact type-name match counts; no widening or conversion is
                    // considered.
                    if (matrix[i, j].ParameterType.FullName == foundedMethodParams[j].ParameterType.FullName)
                        pdc.Add(matrix[i, j]);
                    else
                        ok = false;
                }
                if (ok)
                    availableCollections.Add(pdc);
            }
            return availableCollections;
        }

        /// <summary>
        /// Looks for a call or callvirt to a method with the same name and parameter list, whatever
        /// its declaring type.
        /// </summary>
        private bool callsMethod(MethodDefinition foundedMethod, MethodDefinition method)
        {
            if (foundedMethod.HasBody)
            {
                foreach (Instruction inst in foundedMethod.Body.Instructions)
                {
                    if (inst.OpCode == OpCodes.Call || inst.OpCode == OpCodes.Callvirt)
                    {
                        MethodReference mr = (MethodReference)inst.Operand;
                        if (mr.Name == method.Name && mr.Parameters.Count == method.Parameters.Count &&
                            Helper.GetInstance().sameParameters(mr.Parameters, method.Parameters))
                            return true;
                    }
                }
            }
            return false;
        }

        private bool hasVariableNumberOfParameters(MethodDefinition method)
        {
            if (method.Parameters.Count == 0)
                return false;
            foreach (ParameterDefinition param in method.Parameters)
            {
                // Any parameter of type object[] counts, not only params arrays. Other array types
                // pass.
                if (param.ParameterType.Name == "Object[]")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The key joins the declaring type, the method name and parameters, the overload name and
        /// parameters, and the chosen mapping, separated by "||".
        /// </summary>
        private string getHash(MethodDefinition method, MethodDefinition foundedMethod,
            Collection<ParameterDefinition> parameters)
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
            sb.Append(foundedMethod.Name);
            sb.Append("||");
            foreach (ParameterDefinition param in foundedMethod.Parameters) {
                sb.Append(param.ParameterType);
                sb.Append(param.Name);
            }
            sb.Append("||");
            foreach (ParameterDefinition param in parameters)
            {
                sb.Append(param.ParameterType);
                sb.Append(param.Name);
            }
            return sb.ToString();
        }
    }
}
