using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Mono.Collections.Generic;

namespace ILMutatorLib
{
    /// <summary>
    /// Pomocna singleton klasa
    /// </summary>
    internal sealed class Helper
    {
        /// <summary>
        /// Instanca klase DefaultAssemblyResolver
        /// Uspostavlja jednu instancu po runtimeu, jer inaće prouzrokuje pad u performansama zbog održavanja keša
        /// </summary>
        private DefaultAssemblyResolver resolver;

        /// <summary>
        /// One shared instance per process; creation is not locked, so first use from two threads
        /// at once can build two helpers with separate resolver caches.
        /// </summary>
        private static Helper m_helper;
        /// <summary>
        /// Dohvaća instacnu Helper klase, stvara ju ako je nema
        /// </summary>
        public static Helper GetInstance()
        {
            if (m_helper == null)
            {
                m_helper = new Helper();
            }

            return m_helper;
        }

        /// <summary>
        /// Private so that GetInstance is the only way to obtain a Helper and every caller shares
        /// the same resolver.
        /// </summary>
        private Helper()
        {
            this.resolver = new DefaultAssemblyResolver();
        }

        /// <summary>
        /// Registrira jedan direktorij u resolver koji dohvaća tipove asemblyja.
        /// </summary>
        /// <param name="directory_path">Putanja do direktorija u kojem se nalazi assembly</param>
        internal void RegisterSearchDirectory(string directory_path)
        {
            // Directories accumulate for the life of the process; there is no way to remove one.
            this.resolver.AddSearchDirectory(directory_path);
        }

        /// <summary>
        /// Metoda koja ispituje da li se instrukcije odnosi na ldarg instrukciju
        /// Ukoliko je tako dohvaća tip tog argumenta
        /// </summary>
        /// <param name="method">Method definicija metode za koju se ispituju argumenti</param>
        /// <param name="inst">Instrukcija koja se ispituje</param>
        /// <param name="typeRef">Referenca na tip koji dohvaćamo</param>
        internal bool opCodeIsArgumentLoading(MethodDefinition method, Instruction inst, out TypeReference typeRef)
        {
            typeRef = null;
            OpCode opCode = inst.OpCode;
            int index = -1;

            // The Sequence of a parameter is its argument slot, which counts the implicit this only
            // when there is one, so it lines up with the short forms below and goes through the
            // same HasThis adjustment.
            if (opCode == OpCodes.Ldarg || opCode == OpCodes.Ldarg_S)
            {
                index = ((ParameterDefinition)(inst.Operand)).Sequence;
            }
            else if (opCode == OpCodes.Ldarg_0)
            {
                // In an instance method argument slot 0 is this, whose type is the declaring type
                // rather than any entry of Parameters.
                if (method.HasThis)
                {
                    typeRef = method.DeclaringType;
                    return true;
                }
                else
                {
                    index = 0;
                }
            }
            else if (opCode == OpCodes.Ldarg_1)
            {
                index = 1;
            }
            else if (opCode == OpCodes.Ldarg_2)
            {
                index = 2;
            }
            else if (opCode == OpCodes.Ldarg_3)
            {
                index = 3;
            }
            else
            {
                return false;
            }

            // Parameters excludes this, so in an instance method slot N maps to Parameters[N-1];
            // for example ldarg.2 maps to Parameters[1].
            if (method.HasThis)
            {
                index--;
            }

            // Throws if the slot does not exist in Parameters, so the instruction must belong to
            // the given method.
            typeRef = method.Parameters[index].ParameterType;
            return true;
        }

        /// <summary>
        /// Metoda koja ispituje da li se instrukcije odnosi na loading local variable operaciju
        /// Ukoliko je tako dohvaća tip koji se učitava
        /// </summary>
        internal bool opCodeIsLocalVariableLoading(MethodDefinition method, Instruction inst, out TypeReference typeRef)
        {
            typeRef = null;
            OpCode opCode = inst.OpCode;
            int index = -1;
            if (opCode == OpCodes.Ldloc || opCode == OpCodes.Ldloc_S)
            {
                index = ((VariableReference)(inst.Operand)).Index;
            }
            else if (opCode == OpCodes.Ldloc_0)
            {
                index = 0;
            }
            else if (opCode == OpCodes.Ldloc_1)
            {
                index = 1;
            }
            else if (opCode == OpCodes.Ldloc_2)
            {
                index = 2;
            }
            else if (opCode == OpCodes.Ldloc_3)
            {
                index = 3;
            }
            else
            {
                return false;
            }
            
            // Variables is indexed by the same slot number the ldloc forms use, so no adjustment
            // is needed here, unlike arguments.
            typeRef = method.Body.Variables[index].VariableType;
            return true;
        }

        /// <summary>
        /// Like the overload above but returns only the slot number, and -1 when the instruction is
        /// not a local load.
        /// </summary>
        internal bool opCodeIsLocalVariableLoading(Instruction instruction, out int index) 
        {
            OpCode opCode = instruction.OpCode;
            if (opCode == OpCodes.Ldloc || opCode == OpCodes.Ldloc_S)
            {
                index = ((VariableReference)(instruction.Operand)).Index;
                return true;
            }
            else if (opCode == OpCodes.Ldloc_0)
            {
                index = 0;
                return true;
            }
            else if (opCode == OpCodes.Ldloc_1)
            {
                index = 1;
                return true;
            }
            else if (opCode == OpCodes.Ldloc_2)
            {
                index = 2;
                return true;
            }
            else if (opCode == OpCodes.Ldloc_3)
            {
                index = 3;
                return true;
            }

            index = -1;
            return false;
        }

        /// <summary>
        /// Mirror of the load check for stloc forms; index is -1 on false.
        /// </summary>
        internal bool opCodeIsLocalVariableStoring(Instruction instruction, out int index)
        {
            OpCode opCode = instruction.OpCode;
            if (opCode == OpCodes.Stloc || opCode == OpCodes.Stloc_S)
            {
                index = ((VariableReference)(instruction.Operand)).Index;
                return true;
            }
            else if (opCode == OpCodes.Stloc_0)
            {
                index = 0;
                return true;
            }
            else if (opCode == OpCodes.Stloc_1)
            {
                index = 1;
                return true;
            }
            else if (opCode == OpCodes.Stloc_2)
            {
                index = 2;
                return true;
            }
            else if (opCode == OpCodes.Stloc_3)
            {
                index = 3;
                return true;
            }

            index = -1;
            return false;
        }

        /// <summary>
        /// Metoda koja ispituje da li se instrukcija odnosi na učitavanje konstanti
        /// </summary>
        internal bool opCodeIsConstantLoading(Mono.Cecil.Cil.OpCode opCode)
        {
            // Only ldc forms count; ldstr and ldnull are not treated as constants here, and ldnull
            // is handled separately by the caller.
            if (
                opCode == Mono.Cecil.Cil.OpCodes.Ldc_I4 ||
                opCode == Mono.Cecil.Cil.OpCodes.Ldc_I4_S ||
                opCode == Mono.Cecil.Cil.OpCodes.Ldc_I4_M1 ||
                opCode == Mono.Cecil.Cil.OpCodes.Ldc_I4_0 ||
                opCode == Mono.Cecil.Cil.OpCodes.Ldc_I4_1 ||
                opCode == Mono.Cecil.Cil.OpCodes.Ldc_I4_2 ||
                opCode == Mono.Cecil.Cil.OpCodes.Ldc_I4_3 ||
                opCode == Mono.Cecil.Cil.OpCodes.Ldc_I4_4 ||
                opCode == Mono.Cecil.Cil.OpCodes.Ldc_I4_5 ||
                opCode == Mono.Cecil.Cil.OpCodes.Ldc_I4_6 ||
                opCode == Mono.Cecil.Cil.OpCodes.Ldc_I4_7 ||
                opCode == Mono.Cecil.Cil.OpCodes.Ldc_I4_8 ||
                opCode == Mono.Cecil.Cil.OpCodes.Ldc_I8 ||
                opCode == Mono.Cecil.Cil.OpCodes.Ldc_R4 ||
                opCode == Mono.Cecil.Cil.OpCodes.Ldc_R8
                )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Dohvaća Method definition iz Method reference
        /// </summary>
        internal MethodDefinition getMethodDefByMemberRef(MethodReference methodRef)
        {
            MethodDefinition md = null;
            // A definition in the current module is already resolved; anything else is looked up
            // through its declaring type.
            if (methodRef is MethodDefinition)
            {
                md = (MethodDefinition)methodRef;
            }
            else
            {
                //ako MemberReference nije MethodDefinition, znači da se radi o metodi koja je u nekom drugom assemblyju
                //pa dohvaćamo DeclaringType
                TypeDefinition type = getTypeDef(methodRef.DeclaringType);
                if (type != null)
                {
                    // Matching is by name and parameter list; constructors are in Methods too.
                    // Returns null if nothing matches.
                    md = MetadataResolver.GetMethod(type.Methods, methodRef);
                }
            }
            return md;
        }

        /// <summary>
        /// Metoda koja ispituje da li je MethodReference konstruktor
        /// </summary>
        internal bool isConstructor(MethodReference methodRef)
        {
            MethodDefinition md = getMethodDefByMemberRef(methodRef);
            // Static type initializers are excluded, so only instance constructors count.
            if (md != null && md.IsConstructor && !md.IsStatic)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Metoda koja ispituje da li je MethodReference konstruktor bez parametara
        /// </summary>
        internal bool isParameterlessConstructor(MethodReference methodRef)
        {
            MethodDefinition md = getMethodDefByMemberRef(methodRef);
            if (md != null && md.IsConstructor && !md.IsStatic && md.Parameters.Count == 0)
            {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Metoda koja pronalazi inferiorne tipove za dani tip
        /// </summary>
        internal List<TypeDefinition> getDirectChilds(TypeReference typeRef)
        {
            List<TypeDefinition> childs = new List<TypeDefinition>();

            // Only types declared in the module of the reference are searched, so subclasses in
            // other assemblies are never returned.
            foreach (TypeDefinition type in typeRef.Module.Types)
            {
                // Compares by reference identity, not by name; a base type reached through a
                // different reference object is not matched.
                if (type.BaseType == typeRef)
                {
                    childs.Add(type);
                }
            }

            return childs;
        }

        /// <summary>
        /// Metoda koja ispituje da li dani tip posejeduje konstruktor bez argumenata
        /// </summary>
        internal bool hasParameterlessConstructor(TypeDefinition type, out MethodDefinition baseClassconstructor)
        {
            IEnumerable<MethodDefinition> cc = type.GetConstructors();
            baseClassconstructor = null;
            // Returns the first instance constructor without parameters; type initializers are
            // skipped.
            foreach (MethodDefinition md in cc)
            {
                if (!md.IsStatic && md.Parameters.Count == 0)
                {
                    baseClassconstructor = md;
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Metoda koja stvara Cil.Instructiom koja predstavlja učitavanje argumenta na stog
        /// </summary>
        /// <param name="method">MethodDefinition na čijem tijelu se nalazi argument</param>
        /// <param name="param">Definicija paramtera čiju instrukciju dohvaćamo</param>
        internal Instruction createLdArg(MethodDefinition method, ParameterDefinition param)
        {
            Instruction loadInstruction;
            int index = param.Index + 1;
            ILProcessor cw = method.Body.GetILProcessor();

            // For a static method Index + 1 is one higher than the IL slot, so it is reduced; for
            // example the first parameter of a static method gives Index + 1 = 1 and loads with
            // ldarg.0.
            if (method.IsStatic)
            {
                //ukoliko je metoda statička, ldarg_0 se prevodi u argument_1
                index--;
            }

            switch (index)
            {
                case 0:
                    {
                        loadInstruction = cw.Create(OpCodes.Ldarg_0);
                        break;
                    }
                case 1:
                    {
                        loadInstruction = cw.Create(OpCodes.Ldarg_1);
                        break;
                    }
                case 2:
                    {
                        loadInstruction = cw.Create(OpCodes.Ldarg_2);
                        break;
                    }
                case 3:
                    {
                        loadInstruction = cw.Create(OpCodes.Ldarg_3);
                        break;
                    }
                default:
                    {
                        // Slots above 3 fall back to the long ldarg form with the parameter as
                        // operand.
                        loadInstruction = cw.Create(OpCodes.Ldarg, param);
                        break;
                    }
            }

            return loadInstruction;
        }

        /// <summary>
        /// Metoda koja stvara string metode za ispis na konzolu
        /// </summary>
        internal string methodBody(MethodDefinition method)
        {

            StringBuilder sb = new StringBuilder();

            sb.Append(method.DeclaringType.FullName);
            sb.Append(" ");
            sb.Append(method.Name);
            sb.Append("(");

            for (int i = 0; i < method.Parameters.Count; i++)
            {
                sb.Append(method.Parameters[i].ParameterType);
                sb.Append(" ");
                sb.Append(method.Parameters[i].Name);
                if (i != method.Parameters.Count - 1)
                {
                    sb.Append(", ");
                }
            }

            sb.Append(")");
            sb.AppendLine();
            sb.AppendLine();

            foreach (VariableDefinition variable in method.Body.Variables)
            {
                sb.Append(variable.ToString());
                sb.Append(" - ");
                sb.Append(variable.VariableType);
                sb.AppendLine();
            }
            sb.AppendLine();
            sb.AppendLine();

            foreach (Instruction inst in method.Body.Instructions)
            {
                sb.Append(inst.OpCode.ToString());
                sb.Append(" ");
                if (inst.Operand != null)
                {
                    // Branch targets are written as the target offset with an L_ prefix; switch
                    // operands are an instruction array, so they are left blank.
                    if (inst.OpCode.FlowControl == FlowControl.Branch ||
                        inst.OpCode.FlowControl == FlowControl.Cond_Branch)
                    {
                        if (inst.OpCode != OpCodes.Switch)
                        {
                            // Offsets reflect the last computed layout and may be stale after
                            // edits until the body is written again.
                            sb.Append("L_" + ((Instruction)(inst.Operand)).Offset);
                        }
                    }
                    else
                    {
                        sb.Append(inst.Operand);
                    }
                }
                sb.AppendLine();
            }
            foreach (ExceptionHandler exceptionHandler in method.Body.ExceptionHandlers)
            {
                sb.Append(exceptionHandler.HandlerType + " " + exceptionHandler.CatchType);
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Metoda koja dohvaća definiciju tipa po referenci na isti
        /// </summary>
        internal TypeDefinition getTypeDef(TypeReference typeRef)
        {
            TypeDefinition td = null;
            // A generic instance, such as Base<int>, is looked up as its generic type.
            if (typeRef is GenericInstanceType)
            {
                typeRef = typeRef.GetElementType();
            }
            // Types defined in the loaded modules are returned as they are; references are
            // resolved through the shared resolver.
            if (typeRef is TypeDefinition)
            {
                td = (TypeDefinition)typeRef;
            }
            else
            {
                //u suprotonm se radi o tipu iz drugog assemblyja
                AssemblyNameReference asmRef = typeRef.Scope as AssemblyNameReference;
                AssemblyDefinition asmDef;

                // Assumes the scope is an assembly reference; a type whose scope is a module
                // reference leaves asmRef null.
                asmDef = this.resolver.Resolve(asmRef);

                // Only top-level types of the main module are scanned, so nested types are not
                // found and the method returns null for them.
                foreach (TypeDefinition t in asmDef.MainModule.Types)
                {
                    if (t.Namespace == typeRef.Namespace && t.Name == typeRef.Name)
                    {
                        td = t;
                        break;
                    }
                }
            }

            return td;
        }

        /// <summary>
        /// Metoda koja pronalaze najbližu baznu klasu za dani tip
        /// </summary>
        /// <param name="type">Tip za koji dohvaćamo baznu klasu</param>
        internal TypeDefinition getBaseType(TypeReference type)
        {
            TypeDefinition baseType = null;
            // The root of the chain: <Module> and System.Object have no base type to look up.
            if (type.Name == "<Module>" || type.FullName == typeof(object).FullName)
            {
                return null;
            }

            TypeDefinition td = getTypeDef(type);
            // Interfaces have no base class, so the walk stops here.
            if (td != null && td.IsInterface)
            {
                return null;
            }
            if (td != null)
            {
                TypeReference baseTypeRef = td.BaseType;
                baseType = getTypeDef(baseTypeRef);
            }
            return baseType;
        }

        /// <summary>
        /// Looks first under the fixed global assembly cache folder, then beside the referencing
        /// assembly; returns null if neither holds a .dll or .exe.
        /// </summary>
        private string getAssemblyPath(AssemblyNameReference asmReference, string asmTypeLocation)
        {
            string path = null;
            string gacPath = null;
            string[] gac_folders = { "GAC_32", "GAC_64", "GAC_MSIL", "GAC" };
            //provjeri u gac-u

            if (asmReference.PublicKeyToken != null)
            {
                // Only a full 8-byte public key token can form the cache folder name
                // version__token.
                if (asmReference.PublicKeyToken.Length == 8)
                {
                    string version = asmReference.Version.ToString();
                    string token = toHexString(asmReference.PublicKeyToken);


                    foreach (string folder in gac_folders)
                    {
                        // Each cache folder is probed in order, and a .dll is preferred over an
                        // .exe of the same name.
                        gacPath = @"C:\Windows\Assembly\" + folder + @"\" + asmReference.Name + @"\" + version + "__" + token + @"\" + asmReference.Name;
                        //dohvat DLL
                        if (File.Exists(gacPath + ".dll"))
                        {
                            path = (gacPath + ".dll");
                            break;
                        }

                        //dohvat EXE
                        if (File.Exists(gacPath + ".exe"))
                        {
                            path = (gacPath + ".exe");
                            break;
                        }
                    }
                }
            }

            if (path == null)
            {
                //ukoliko nije bio u gac-u
                //može biti u istom direktoriju kao i asembly koji referencira te asembly
                gacPath = Path.GetDirectoryName(asmTypeLocation) + @"\" + asmReference.Name;

                string[] extensions = { ".dll", ".exe" };
                foreach (var extension in extensions)
                {
                    if (File.Exists(gacPath + extension))
                    {
                        path = (gacPath + extension);
                        break;
                    }
                }

            }
            return path;
        }

        /// <summary>
        /// Two lowercase hex digits per byte; for example bytes 0x0A, 0xFF give "0aff". Returns
        /// null for an empty array.
        /// </summary>
        private string toHexString(byte[] publicKeyToken)
        {
            string hexString = null;
            foreach (var item in publicKeyToken)
            {
                hexString += item.ToString("x2");
            }
            return hexString;
        }

        internal int numberOfArgs(MethodReference method)
        {
            return method.Parameters.Count;
        }

        /// <summary>
        /// Metoda koja ispituje da li je tip <see cref="type"/> subklasa tipa <see cref="baseType"/>
        /// </summary>
        internal bool isSubclassOf(TypeReference type, TypeReference baseType)
        {
            // Arrays are never treated as subclasses, not even of object.
            if (type.FullName.EndsWith("[]"))
                return false;

            // Every non-array type counts as a subclass of object without walking the chain.
            if (baseType.FullName == typeof(object).FullName)
                return true;

            TypeReference st = type;

            // Walks up the base types until a name match, an unresolvable base (null), or object.
            do
            {
                st = getBaseType(st);

                if (st == null)
                    return false;

                if (st.FullName == baseType.FullName)
                    return true;
            }
            while (st.FullName != typeof(object).FullName);

            return false;
        }
        /// <summary>
        /// Metoda koja ispituje da li dana kolekcija parametara ima iste tipove u istom redu
        /// </summary>
        internal bool sameParameters(Collection<ParameterDefinition> params1, Collection<ParameterDefinition> params2)
        {
            // Types are compared by full name only; parameter names and modifiers are ignored.
            if (params1.Count != params2.Count)
            {
                return false;
            }

            for (int i = 0; i < params1.Count; i++)
            {
                if (params1[i].ParameterType.FullName != params2[i].ParameterType.FullName)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Dohvaća tip svih argumenata koji učestvuju u zadanoj instrukciji (invokeovoj instrukciji)
        /// </summary>
        /// <param name="method">Method definicija metode u kojoj je evaluirana instrukcija</param>
        /// <param name="inst">Instrukcija za koju se evaluiraju arguemnti koji učestvuju u istoj</param>
        internal List<TypeReference> getTypeRefForArgs(MethodDefinition method, Instruction inst)
        {
            List<TypeReference> args = new List<TypeReference>();

            //1. pronadji koliko argumenata ima instrukcija
            int numberOfArgs = 0;
            // Only call and callvirt get their count from the target; an instance target adds one
            // for this.
            if (inst.OpCode == OpCodes.Call || inst.OpCode == OpCodes.Callvirt)
            {
                if (inst.Operand is MethodReference)
                {
                    //1. od instrukcije dohvati Method reference
                    numberOfArgs = this.numberOfArgs(((MethodReference)(inst.Operand)));
                    if (((MethodReference)(inst.Operand)).HasThis)
                    {
                        numberOfArgs++;
                    }
                }
            }
            // For ceq the two compared operands are the arguments.
            if (inst.OpCode == OpCodes.Ceq)
            {
                //ukoliko je prepoznat hard-coded negative mutant, broj argumenata je 2
                numberOfArgs = 2;
            }

            // Slots are filled from last to first while walking backwards, since the instruction
            // nearest the call pushed the last argument.
            TypeReference[] typeRefs = new TypeReference[numberOfArgs];
            // The loop assumes a previous instruction exists and stops early once every argument
            // has been matched; with no arguments it does not run.
            Instruction previous = inst.Previous;
            while (numberOfArgs > 0)
            {
                if (previous.OpCode == OpCodes.Call || previous.OpCode == OpCodes.Callvirt)
                {
                    // Only the first producer found for a slot is kept; nested calls then raise
                    // the counter to cover their own operands, whose indices fall outside the
                    // array and are skipped.
                    if (numberOfArgs - 1 < typeRefs.Length && typeRefs[numberOfArgs - 1] == null)
                    {
                        typeRefs[numberOfArgs - 1] = ((MethodReference)previous.Operand).MethodReturnType.ReturnType;
                    }
                    numberOfArgs--;
                    if (numberOfArgs == 0)
                    {
                        break;
                    }
                    // The operands of a nested call are also on the stack before it, so they are
                    // added to the count and skipped over.
                    numberOfArgs += ((MethodReference)(previous.Operand)).Parameters.Count;
                    if (((MethodReference)(previous.Operand)).HasThis)
                    {
                        numberOfArgs++;
                    }
                }
                else if (previous.OpCode == OpCodes.Newobj)
                {
                    if (numberOfArgs - 1 < typeRefs.Length && typeRefs[numberOfArgs - 1] == null)
                    {
                        typeRefs[numberOfArgs - 1] = ((MethodReference)previous.Operand).DeclaringType;
                    }
                    numberOfArgs--;
                    if (numberOfArgs == 0)
                    {
                        break;
                    }
                    // newobj consumes its constructor arguments but no this, so only the parameter
                    // count is added.
                    numberOfArgs += ((MethodReference)(previous.Operand)).Parameters.Count;
                }

                else
                {
                    TypeReference tr;
                    if (this.opCodeIsLocalVariableLoading(method, previous, out tr))
                    {
                        if (numberOfArgs - 1 < typeRefs.Length && typeRefs[numberOfArgs - 1] == null)
                        {
                            typeRefs[numberOfArgs - 1] = tr;
                        }
                        numberOfArgs--;
                        if (numberOfArgs == 0)
                        {
                            break;
                        }
                    }
                    //ldarg
                    else if (this.opCodeIsArgumentLoading(method, previous, out tr))
                    {
                        if (numberOfArgs - 1 < typeRefs.Length && typeRefs[numberOfArgs - 1] == null)
                        {
                            typeRefs[numberOfArgs - 1] = tr;
                        }
                        numberOfArgs--;
                        if (numberOfArgs == 0)
                        {
                            break;
                        }
                    }
                    else if (this.opCodeIsConstantLoading(previous.OpCode))
                    {
                        //ako se radi o loadanju konstante za proizvoljni tip ćemo postaviti tip na CONSTANT
                        if (numberOfArgs - 1 < typeRefs.Length && typeRefs[numberOfArgs - 1] == null)
                        {
                            // Literal values are marked with a placeholder type named constant
                            // instead of their real numeric type.
                            typeRefs[numberOfArgs - 1] = new TypeReference("constant", "constant", method.DeclaringType.Module, method.DeclaringType.Module, true);
                        }

                        numberOfArgs--;
                        if (numberOfArgs == 0)
                        {
                            break;
                        }
                    }
                    else if (previous.OpCode == OpCodes.Ldnull)
                    {
                        //ako se radi o loadanju NULL za proizvoljni tip ćemo postaviti tip na NULL
                        if (numberOfArgs - 1 < typeRefs.Length && typeRefs[numberOfArgs - 1] == null)
                        {
                            typeRefs[numberOfArgs - 1] = new TypeReference("NULL", "NULL", method.DeclaringType.Module, method.DeclaringType.Module, false);
                        }

                        numberOfArgs--;
                        if (numberOfArgs == 0)
                        {
                            break;
                        }
                    }
                    //Field
                    else if (previous.OpCode == OpCodes.Ldfld || previous.OpCode == OpCodes.Ldsfld)
                    {
                        if (numberOfArgs - 1 < typeRefs.Length && typeRefs[numberOfArgs - 1] == null)
                        {
                            typeRefs[numberOfArgs - 1] = ((FieldReference)(previous.Operand)).FieldType;
                        }
                        numberOfArgs--;
                        if (numberOfArgs == 0)
                        {
                            break;
                        }
                        // ldfld pops an object reference to read from, so one more earlier value
                        // must be consumed.
                        if (previous.OpCode == OpCodes.Ldfld)
                        {
                            numberOfArgs++;
                        }
                    }
                    else
                    {
                        //ako se radi o nekoj drugoj instrukciji, tip se postavlja na CONSTANT
                        if (numberOfArgs - 1 < typeRefs.Length && typeRefs[numberOfArgs - 1] == null)
                        {
                            // Any other instruction is assumed to push exactly one value and is
                            // typed as constant.
                            typeRefs[numberOfArgs - 1] = new TypeReference("constant", "constant", method.DeclaringType.Module, method.DeclaringType.Module, true);
                        }
                        numberOfArgs--;
                        if (numberOfArgs == 0)
                        {
                            break;
                        }
                    }

                }
                previous = previous.Previous;
            }

            args.AddRange(typeRefs);
            return args;
        }
    }
}
