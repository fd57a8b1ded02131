using System.Diagnostics;
using System.IO;

namespace ILMutatorLib
{
    /// <summary>
    /// Wraps PEVerify, which is expected under a PEVerify folder relative to the current directory.
    /// </summary>
    public class AssemblyVerifier
    {
        private Process peVerify = new Process();

        public AssemblyVerifier(string location)
        {
            peVerify.StartInfo.UseShellExecute = false;
            peVerify.StartInfo.CreateNoWindow = true;
            peVerify.StartInfo.RedirectStandardOutput = true;
            // Made full, since Mono looks a relative name up on PATH.
            peVerify.StartInfo.FileName = Path.GetFullPath(@".\PEVerify\PEVerify.exe");
            peVerify.StartInfo.Arguments = "\"" + location + "\"";
        }

        // runs PEVerify and returns its exit code
        public int Verify(out string output)
        {
            // Output is read to the end before waiting for exit, so a full pipe buffer cannot
            // block both processes.
            peVerify.Start();
            output = peVerify.StandardOutput.ReadToEnd();
            peVerify.WaitForExit();
            int exitCode = peVerify.ExitCode;
            // Releases the process handle.
            peVerify.Close();
            return exitCode;
        }

        /// <summary>
        /// Only checks that the file exists, under the current directory.
        /// </summary>
        public bool CheckPath()
        {
            return File.Exists(peVerify.StartInfo.FileName);
        }
    }
}
