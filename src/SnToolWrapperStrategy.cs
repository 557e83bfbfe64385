/*
 * Implements the signing operations by running the sn.exe command-line tool at a fixed path,
 * except reading a public key, which parses the key file in process. Every tool call goes through
 * RunSnTool, which waits for the process and turns any failure into
 * SigningManager.SnkToolErrorException, so callers see one exception type.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace C1.Silverlight.XapOptimizer.Signing
{
    class SnToolWrapperStrategy : ISigningStrategy
    {
        private string snToolPath;

        public SnToolWrapperStrategy(string snToolPath)
        {
            this.snToolPath = snToolPath;
        }

        #region ISigningStrategy Members

        /// <summary>
        /// Success is judged by the key file existing after the run; a failing run throws instead
        /// of returning false.
        /// </summary>
        public bool CreateStrongNameKeyPair(string snkOutputPath)
        {
            RunSnTool(string.Format("-k \"{0}\"", snkOutputPath));
            return File.Exists(snkOutputPath);
        }

        public byte[] GetPublicKey(string snkInputPath)
        {
            // The stream is closed whichever way it ends, also when StrongNameKeyPair throws on a
            // file that is not a key pair.
            using (FileStream fs = File.Open(snkInputPath, FileMode.Open, FileAccess.Read))
            {
                StrongNameKeyPair pair = new StrongNameKeyPair(fs);
                var publicKey = pair.PublicKey;
                fs.Close();
                return publicKey;
            }
        }

        /// <summary>
        /// Line breaks are removed and case is folded before the suffix test, so output ending
        /// "Assembly 'a.dll' is valid\r\n" yields true; a non-zero exit throws rather than
        /// returning false.
        /// </summary>
        public bool VerifyAssembly(string assemblyPath)
        {
            string output = RunSnTool(string.Format("-v \"{0}\"", assemblyPath));
            return output.ToLower().Replace("\r\n", "").EndsWith("is valid");
        }

        public void ResignAssembly(string assemblyPath, string snkInputPath)
        {
            // The -Ra option re-signs the already built assembly with the key pair from the snk
            // file.
            RunSnTool(string.Format("-Ra \"{0}\" \"{1}\"", assemblyPath, snkInputPath));
        }

        /// <summary>
        /// Runs sn without a window and with both streams redirected, returning standard output;
        /// the process is disposed on every path.
        /// </summary>
        public string RunSnTool(string arguments)
        {
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = snToolPath;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.Arguments = arguments;

                    process.Start();
                    process.WaitForExit();
                    // A non-zero exit raises the exception with the full command line, the exit
                    // code and the captured standard output.
                    if (process.ExitCode != 0)
                    {
                        throw new SigningManager.SnkToolErrorException(string.Format("{0} {1}", snToolPath, arguments), process.ExitCode, process.StandardOutput.ReadToEnd());
                    }
                    return process.StandardOutput.ReadToEnd();
                }
            }
            catch (SigningManager.SnkToolErrorException)
            {
                // Rethrown unchanged so the general catch below does not wrap the exception raised
                // above a second time.
                throw;
            }
            catch (Win32Exception ex)
            {
                // Process.Start throws Win32Exception when it cannot launch the file, for instance
                // at a wrong path; its ErrorCode becomes the HResult.
                throw new SigningManager.SnkToolErrorException(string.Format("{0} {1}", snToolPath, arguments),
                                                               ex.Message,
                                                               ex.ErrorCode);
            }
            catch (Exception ex)
            {
                // Any other failure is wrapped with HResult 0 and exit code 0.
                throw new SigningManager.SnkToolErrorException(string.Format("{0} {1}", snToolPath, arguments),
                                                               ex.Message,
                                                               0);
            }
        }

        #endregion
    }
}
