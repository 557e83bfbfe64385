/*
 * Drives SigningManager from the command line. It takes sn.exe from the third argument or from
 * FindSnExe and checks it with ValidateSnExe. It then creates the key file if needed, prints the
 * public key token derived from that key, re-signs the assembly and prints what VerifyAssembly
 * returns. A SnkToolErrorException from any tool step is reported with its command, exit code and
 * output, and the program returns 1; success returns 0.
 */
using System;
using System.IO;
using C1.Silverlight.XapOptimizer.Signing;

namespace Example
{
    class Program
    {
        /// <summary>
        /// Example KEY ASSEMBLY [SN]: makes KEY when it does not exist, prints its public key token,
        /// re-signs ASSEMBLY with it and prints whether it verifies.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Example KEY ASSEMBLY [SN]");
                return 1;
            }

            // FindSnExe may return an empty string when no tool is found, and ValidateSnExe then
            // refuses it.
            string snToolPath = args.Length > 2 ? args[2] : SigningManager.FindSnExe();
            if (!SigningManager.ValidateSnExe(snToolPath))
            {
                Console.WriteLine("No usable sn.exe: '{0}'", snToolPath);
                return 1;
            }

            SigningManager manager = new SigningManager(new SigningOptions { SnToolPath = snToolPath });
            try
            {
                // A key is created only when the file is absent, so an existing key file is reused
                // as it is.
                if (!File.Exists(args[0]))
                {
                    manager.CreateStrongNameKeyPair(args[0]);
                    Console.WriteLine("Created key pair {0}", args[0]);
                }

                byte[] token = manager.PublicKeyTokenFromPublicKey(manager.GetPublicKey(args[0]));
                // Bytes become lowercase hex without separators, e.g. {0xB7, 0x7A} prints as b77a.
                Console.WriteLine("Public key token: {0}", BitConverter.ToString(token).Replace("-", "").ToLower());

                // The assembly file is re-signed where it lies, and the verification below checks
                // that same file.
                manager.ResignAssembly(args[1], args[0]);
                Console.WriteLine("Verified: {0}", manager.VerifyAssembly(args[1]));
            }
            catch (SigningManager.SnkToolErrorException ex)
            {
                Console.WriteLine("sn.exe failed: {0}", ex.Command);
                Console.WriteLine("Exit code: {0}", ex.ExitCode);
                Console.WriteLine(ex.Output);
                return 1;
            }
            return 0;
        }
    }
}
