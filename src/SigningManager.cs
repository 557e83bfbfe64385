/*
 * Fronts strong-name signing for callers: it locates and tests an sn.exe, checks key file paths
 * before handing work to a strategy, and computes public key tokens itself. The constructor always
 * builds an SnToolWrapperStrategy from the options' tool path, so every delegated call runs that
 * tool, and FindSnExe or ValidateSnExe can supply a working path beforehand. Failures surface as
 * the two nested exception types, which carry either the missing key path or the tool command with
 * its output and error codes.
 */
using System;
using System.Security.Cryptography;
using System.Reflection.Emit;
using System.IO;
using System.Collections.Generic;

namespace C1.Silverlight.XapOptimizer.Signing
{
    public class SigningManager
    {
        private ISigningStrategy _strategy;
        /// <summary>
        /// Candidate locations under Program Files (x86), tried in this order so the newest SDK and
        /// its x64 build win when several exist.
        /// </summary>
        private static readonly List<string> _snPaths = new List<string>() {
            @"Microsoft SDKs\Windows\v8.0A\bin\NETFX 4.0 Tools\x64\sn.exe",
            @"Microsoft SDKs\Windows\v8.0A\bin\NETFX 4.0 Tools\sn.exe",
            @"Microsoft SDKs\Windows\v7.0A\Bin\x64\sn.exe",
            @"Microsoft SDKs\Windows\v7.0A\Bin\sn.exe",
            @"Microsoft SDKs\Windows\v6.0A\Bin\sn.exe",
        };

        /// <summary>
        /// Checks the path cheaply first, then proves the tool works by having it generate a key
        /// pair into a temporary file; any exception from that run means invalid.
        /// </summary>
        public static bool ValidateSnExe(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            if (!File.Exists(path))
            {
                return false;
            }

            if ((File.GetAttributes(path) & FileAttributes.Directory) != 0)
            {
                // it is a directory
                return false;
            }

            // The comparison covers only the file name and ignores case, so a file named SN.EXE in
            // any folder passes this step.
            if (Path.GetFileName(path).ToLower() != "sn.exe")
            {
                return false;
            }

            // GetTempFileName creates an empty file that sn -k then writes to; it is deleted on
            // both outcomes, and delete errors are swallowed so they cannot change the result.
            string snkPath = Path.GetTempFileName();
            try
            {
                SnToolWrapperStrategy snStrategy = new SnToolWrapperStrategy(path);
                snStrategy.RunSnTool(string.Format("-k \"{0}\"", snkPath));
            }
            catch
            {
                try
                {
                    File.Delete(snkPath);
                }
                catch { }
                return false;
            }

            try
            {
                File.Delete(snkPath);
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Returns the first candidate that passes ValidateSnExe, or an empty string, never null,
        /// when none does.
        /// </summary>
        public static string FindSnExe()
        {
            string pfdir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            foreach (var p in _snPaths)
            {
                string path = Path.Combine(pfdir, p);
                if (ValidateSnExe(path))
                {
                    return path;
                }
            }
            return string.Empty;
        }

        public SigningManager(SigningOptions options)
        {
            _strategy = new SnToolWrapperStrategy(options.SnToolPath);
        }

        public bool CreateStrongNameKeyPair(string snkOutputPath)
        {
            return _strategy.CreateStrongNameKeyPair(snkOutputPath);
        }

        /// <summary>
        /// A missing key file yields null rather than an exception; other read failures come from
        /// the strategy.
        /// </summary>
        public byte[] GetPublicKey(string snkInputPath)
        {
            if (!File.Exists(snkInputPath))
            {
                return null;
            }

            return _strategy.GetPublicKey(snkInputPath);
        }

        /// <summary>
        /// Derives the .NET public key token from the SHA-1 hash of the key by taking its last 8
        /// bytes in reverse order; for a 20-byte hash, bytes 12 to 19 are copied and byte 19 ends
        /// up first.
        /// </summary>
        public byte[] PublicKeyTokenFromPublicKey(byte[] publicKey)
        {
            SHA1Managed sha1 = new SHA1Managed();
            byte[] hash = sha1.ComputeHash(publicKey);
            byte[] token = new byte[8];
            Array.Copy(hash, hash.Length - token.Length, token, 0, token.Length);
            Array.Reverse(token, 0, token.Length);
            return token;
        }

        public bool VerifyAssembly(string assemblyPath)
        {
            return _strategy.VerifyAssembly(assemblyPath);
        }

        /// <summary>
        /// A null or empty key path means no signing, so the method returns quietly; a named key
        /// file that does not exist throws SnkFileNotFoundException before the tool runs.
        /// </summary>
        public void ResignAssembly(string assemblyPath, string snkInputPath)
        {
            if (string.IsNullOrEmpty(snkInputPath))
            {
                return;
            }

            if (!File.Exists(snkInputPath))
            {
                throw new SnkFileNotFoundException(snkInputPath);
            }

            _strategy.ResignAssembly(assemblyPath, snkInputPath);
        }

        public class SnkFileNotFoundException : Exception
        {
            public string Path { get; private set; }

            public SnkFileNotFoundException(string path)
            {
                Path = path;
            }
        }

        /// <summary>
        /// Raised for sn failures: the first constructor records a non-zero exit code with the
        /// tool's standard output, the second a launch or other error message with an HResult,
        /// leaving the unused code at 0.
        /// </summary>
        public class SnkToolErrorException : Exception
        {
           public string Command { get; private set; }
           public int ExitCode    { get; private set; }
           public string Output { get; private set; }

           public int HResult { get; private set; }

            public SnkToolErrorException(string command, int exitCode, string output)
            {
                Command = command;
                ExitCode = exitCode;
                Output = output;
                HResult = 0;
            }

            public SnkToolErrorException(string command, string output, int hresult)
            {
                Command = command;
                ExitCode = 0;
                Output = output;
                HResult = hresult;
            }
        }
    }
}
