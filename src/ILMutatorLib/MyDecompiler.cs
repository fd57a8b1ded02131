using Mono.Cecil;
using Mono.Cecil.Rocks;
using Cecil.Decompiler.Languages;
using System.IO;
using Cecil.Decompiler;

namespace ILMutatorLib
{
    public class MyDecompiler
    {
        private MutationInfo m_mutationInfo;

        public MyDecompiler(MutationInfo mi)
        {
            m_mutationInfo = mi;
        }

        public string CSharpCodeForOriginal()
        {
            MethodDefinition md = getMethodFromAssembly(m_mutationInfo.AssemblyPath);
            return getCSharpCodeFromMethod(md);
        }

        public string CSharpCodeForMutant()
        {
            MethodDefinition md = getMethodFromAssembly(m_mutationInfo.MutatedAssemblyPath);
            return getCSharpCodeFromMethod(md);
        }

        /// <summary>
        /// Opens the assembly again from disk and returns the first method in the type whose name
        /// matches, ignoring parameters and constructors. Returns null when no method matches.
        /// </summary>
        private MethodDefinition getMethodFromAssembly(string asmPath)
        {
            AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(asmPath);
            TypeDefinition type = assembly.MainModule.GetType(m_mutationInfo.TypeName);
            foreach (MethodDefinition md in type.GetMethods())
            {
                if (md.Name == m_mutationInfo.MethodName)
                    return md;
            }
            return null;
        }

        private string getCSharpCodeFromMethod(MethodDefinition method)
		{
			// A null method gives null text.
			if (method != null) {
				ILanguage il = CSharp.GetLanguage(CSharpVersion.V3);
				StringWriter sw = new StringWriter();
				ILanguageWriter writer = il.GetWriter(new PlainTextFormatter(sw));
				writer.Write(method);
				return sw.GetStringBuilder().ToString();
			}
			return null;
        }
    }
}
