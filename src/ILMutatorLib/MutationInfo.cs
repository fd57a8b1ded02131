using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using Mono.Cecil;

namespace ILMutatorLib
{
    /// <summary>
    ///     Detalji o svim mutiranim tipovima i metodama koju su mutirani u sklopu primjene operatora
    /// </summary>
    [Serializable]
    public class MutationInfo
    {
        /// <summary>
        /// Ime asemblyja iz kojeg je dohvaćen tip s op mutiracijom
        /// </summary>
        public String AssemblyName { get; set; }

        /// <summary>
        /// Putanja do asemblyja iz kojeg je dohvaćen tip s op mutiracijom
        /// </summary>
        public String AssemblyPath { get; set; }

        /// <summary>
        /// Putanja do asemblyja koji je mutiran
        /// </summary>
        public String MutatedAssemblyPath { get; set; }

        /// <summary>
        /// Potpuno ime tipa nad kojim je izvršena mutacija
        /// </summary>
        public String TypeName { get; set; }

        /// <summary>
        /// Ime metode nad kojom je izvršena mutacija
        /// </summary>
        public String MethodName { get; set; }

        /// <summary>
        /// Inicijalizira novu instancu MutationInfo
        /// </summary>
        public MutationInfo()
        { 
                    
        }

        /// <summary>
        /// Inicijalizira novu instancu MutationInfo i postavlja TypeName na
        /// ime tipa zadane reference
        /// </summary>
        public MutationInfo(TypeReference type)
        {
            // Only the type name is set; the assembly and path properties stay null until
            // assigned.
            this.TypeName = type.FullName;
        }

        /// <summary>
        /// Inicijalizira novu instancu MutationInfo i postavlja TypeName i MethodName na imena zadane reference
        /// </summary>
        public MutationInfo(MethodReference method)
            : this(method.DeclaringType)
        {
            this.MethodName = method.Name;
        }

        ///<summary>
        /// Metoda koja serijalizira objekt u Xml i vraca ga kao string
        ///</summary>
        public string Serialize()
        {
            MemoryStream ms = new MemoryStream();
            XmlSerializer s = new XmlSerializer(typeof(MutationInfo));

            // Serialize flushes the writer, so the stream holds the whole document.
            XmlTextWriter wr = new XmlTextWriter(ms, Encoding.UTF8);
            s.Serialize(wr, this);

            // Decoding with a new UTF8Encoding leaves a leading byte order mark as a character in
            // the string.
            return UTF8ByteArrayToString(ms.ToArray());
        }

        private string UTF8ByteArrayToString(byte[] characters)
        {
            UTF8Encoding encoding = new UTF8Encoding();

            return encoding.GetString(characters);
        }

        #region Serialization and Deserialization

        /// <summary>
        /// Metoda koja deserijalizira objekt MutationInfo iz datoteke <see cref="path"/> i vraća instancu objekta
        /// </summary> 
        public static MutationInfo Deserialize(String path)
        {
            // StreamReader removes the byte order mark, and the text is encoded again to UTF-8
            // bytes for the reader.
            using (TextReader reader = new StreamReader(path))
            {
                string xml = reader.ReadToEnd();
                XmlSerializer s = new XmlSerializer(typeof(MutationInfo));
                byte[] xmlByteArray = StringToUTF8ByteArray(xml);
                MemoryStream ms = new MemoryStream(xmlByteArray);
                XmlReaderSettings settings = new XmlReaderSettings();
                // DTDs are refused and external resources are not resolved when the file is read.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                using (XmlReader xmlReader = XmlReader.Create(ms, settings))
                {
                    return (MutationInfo)s.Deserialize(xmlReader);
                }
            }
        }

        private static byte[] StringToUTF8ByteArray(string xml)
        {
            UTF8Encoding encoding = new UTF8Encoding();

            return encoding.GetBytes(xml);
        }

        #endregion
    }
}
