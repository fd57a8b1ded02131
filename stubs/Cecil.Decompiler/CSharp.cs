// Stand-in for the Cecil.Decompiler library, which no registry serves. It holds only what
// ILMutatorLib's MyDecompiler calls and hands the work on to the served ICSharpCode.Decompiler,
// which writes one method of the file it was read from as C#.
using System.IO;
using System.Reflection.Metadata.Ecma335;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.CSharp;
using Mono.Cecil;

namespace Cecil.Decompiler
{
    /// <summary>
    /// Writes plain text to the given writer.
    /// </summary>
    public class PlainTextFormatter
    {
        private TextWriter m_writer;

        public PlainTextFormatter(TextWriter writer)
        {
            m_writer = writer;
        }

        public void Write(string text)
        {
            m_writer.Write(text);
        }
    }
}

namespace Cecil.Decompiler.Languages
{
    public enum CSharpVersion
    {
        V3,
    }

    public interface ILanguage
    {
        ILanguageWriter GetWriter(PlainTextFormatter formatter);
    }

    public interface ILanguageWriter
    {
        void Write(MethodDefinition method);
    }

    /// <summary>
    /// The C# language; V3 decompiles with C# 3 language features.
    /// </summary>
    public class CSharp : ILanguage
    {
        public static ILanguage GetLanguage(CSharpVersion version)
        {
            return new CSharp();
        }

        public ILanguageWriter GetWriter(PlainTextFormatter formatter)
        {
            return new CSharpWriter(formatter);
        }

        private class CSharpWriter : ILanguageWriter
        {
            private PlainTextFormatter m_formatter;

            public CSharpWriter(PlainTextFormatter formatter)
            {
                m_formatter = formatter;
            }

            /// <summary>
            /// Decompiles the method from the file its module was read from, found by its token.
            /// </summary>
            public void Write(MethodDefinition method)
            {
                CSharpDecompiler decompiler = new CSharpDecompiler(method.Module.FileName,
                    new DecompilerSettings(LanguageVersion.CSharp3));
                m_formatter.Write(decompiler.DecompileAsString(
                    MetadataTokens.EntityHandle(method.MetadataToken.ToInt32())));
            }
        }
    }
}
