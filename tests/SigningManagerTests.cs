/*
 * Tests SigningManager against the sn.exe at SnStub. xUnit creates a new instance for each test,
 * so every test gets its own random folder under the temp path for keys, assemblies and fake
 * tools, and Dispose deletes that folder. NewKey and NewAssembly produce their inputs through the
 * manager itself, so most tests also depend on CreateStrongNameKeyPair and GetPublicKey working.
 * Run starts outside programs and returns their standard output. The tests use it to mark files
 * executable with chmod and to compare a token with what sn prints.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using C1.Silverlight.XapOptimizer.Signing;
using Xunit;

namespace Signing.Tests
{
    public class SigningManagerTests : IDisposable
    {
        // The stand-in for the Windows SDK's sn.exe, from tests/bin/Debug/net48/.
        private static readonly string SnStub = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "sn.exe"));

        private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly SigningManager _manager = new SigningManager(new SigningOptions { SnToolPath = SnStub });

        public SigningManagerTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // The delete is recursive, so generated keys, assemblies and tool scripts are all
            // removed after each test.
            Directory.Delete(_dir, true);
        }

        private string NewKey()
        {
            // A random name lets one test create several keys in the same folder without
            // collisions.
            string snk = Path.Combine(_dir, Path.GetRandomFileName() + ".snk");
            Assert.True(_manager.CreateStrongNameKeyPair(snk));
            return snk;
        }

        /// <summary>
        /// Fully signed when sign is true, else delay-signed for the key.
        /// </summary>
        private string NewAssembly(string snk, bool sign)
        {
            var name = new AssemblyName("A" + Path.GetRandomFileName().Replace(".", ""));
            if (sign)
            {
                // With the full key pair, Save writes a signed assembly. With only the public key
                // set, the file carries the key but no valid signature, which VerifyAssembly and
                // ResignAssembly tests rely on.
                name.KeyPair = new StrongNameKeyPair(File.ReadAllBytes(snk));
            }
            else
            {
                name.SetPublicKey(_manager.GetPublicKey(snk));
            }
            // Save writes into _dir only because it is given here as the output directory; the
            // returned path must match this folder and the module file name.
            var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, _dir);
            builder.DefineDynamicModule(name.Name, name.Name + ".dll");
            builder.Save(name.Name + ".dll");
            return Path.Combine(_dir, name.Name + ".dll");
        }

        private static string Run(string file, string arguments)
        {
            var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                // Output is read to the end before WaitForExit so that a child filling the
                // redirected pipe cannot block both processes.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "").ToLower();
        }

        [Fact]
        public void ValidateSnExeAcceptsWorkingToolAndRemovesItsKey()
        {
            // Snapshot of temp files matching the Path.GetTempFileName pattern; the Except
            // afterwards reveals any such file the validation left behind.
            var before = Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp");
            Assert.True(SigningManager.ValidateSnExe(SnStub));
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp").Except(before));
        }

        [Fact]
        public void ValidateSnExeRefusesWhatIsNotAWorkingSnExe()
        {
            // Each prepared path fails differently: a folder named sn.exe, a working copy under
            // another file name, and a script named SN.EXE that exits with 1.
            string folder = Directory.CreateDirectory(Path.Combine(_dir, "sn.exe")).FullName;
            string other = Path.Combine(_dir, "other.exe");
            File.Copy(SnStub, other);
            Run("chmod", "+x \"" + other + "\"");
            string failing = Path.Combine(_dir, "fails", "SN.EXE");
            Directory.CreateDirectory(Path.GetDirectoryName(failing));
            File.WriteAllText(failing, "#!/bin/sh\nexit 1\n");
            Run("chmod", "+x \"" + failing + "\"");

            var before = Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp");
            // Null, empty and nonexistent paths must also be refused, and none of the six cases
            // may leave a temp file.
            Assert.False(SigningManager.ValidateSnExe(null));
            Assert.False(SigningManager.ValidateSnExe(""));
            Assert.False(SigningManager.ValidateSnExe(Path.Combine(_dir, "missing", "sn.exe")));
            Assert.False(SigningManager.ValidateSnExe(folder));
            Assert.False(SigningManager.ValidateSnExe(other));
            Assert.False(SigningManager.ValidateSnExe(failing));
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp").Except(before));
        }

        [Fact]
        public void FindSnExeFindsNoSdkHere()
        {
            // The expected result is an empty string rather than null when no SDK copy of sn.exe
            // is present.
            Assert.Equal(string.Empty, SigningManager.FindSnExe());
        }

        [Fact]
        public void CreateStrongNameKeyPairWritesTheKey()
        {
            string snk = Path.Combine(_dir, "key.snk");
            Assert.True(_manager.CreateStrongNameKeyPair(snk));
            Assert.True(File.Exists(snk));
        }

        [Fact]
        public void GetPublicKeyReadsTheKeyOrNullForAMissingFile()
        {
            // A generated key yields a 160-byte public key, while a missing key file gives null
            // instead of throwing.
            Assert.Equal(160, _manager.GetPublicKey(NewKey()).Length);
            Assert.Null(_manager.GetPublicKey(Path.Combine(_dir, "missing.snk")));
        }

        [Fact]
        public void PublicKeyTokenMatchesEcmaKeyAndSnTool()
        {
            // A fixed 16-byte key is checked against a known token first. Then a generated key's
            // token must equal what sn -tp prints, with Hex producing the same lowercase form.
            var ecma = new byte[16];
            ecma[8] = 4;
            Assert.Equal("b77a5c561934e089", Hex(_manager.PublicKeyTokenFromPublicKey(ecma)));

            string snk = NewKey();
            // Here sn is started by name from the PATH, not from SnStub, and the token is taken
            // from the first capture group.
            string printed = Regex.Match(Run("sn", "-tp \"" + snk + "\""), "Public Key Token: (\\w+)").Groups[1].Value;
            Assert.Equal(printed, Hex(_manager.PublicKeyTokenFromPublicKey(_manager.GetPublicKey(snk))));
        }

        [Fact]
        public void VerifyAssemblyAcceptsSignedAndThrowsForDelaySigned()
        {
            string snk = NewKey();
            Assert.True(_manager.VerifyAssembly(NewAssembly(snk, true)));

            string delaySigned = NewAssembly(snk, false);
            // A delay-signed file is reported by throwing, not by returning false. The exception
            // carries the -v command, a nonzero exit code and the tool's text.
            var ex = Assert.Throws<SigningManager.SnkToolErrorException>(() => _manager.VerifyAssembly(delaySigned));
            Assert.Contains("-v", ex.Command);
            Assert.NotEqual(0, ex.ExitCode);
            Assert.Contains("delay-signed", ex.Output);
        }

        [Fact]
        public void ResignAssemblyMakesDelaySignedAssemblyVerify()
        {
            string snk = NewKey();
            string dll = NewAssembly(snk, false);
            // Re-signing with the same key that supplied the public key turns the delay-signed
            // file into one that verifies.
            _manager.ResignAssembly(dll, snk);
            Assert.True(_manager.VerifyAssembly(dll));
        }

        [Fact]
        public void ResignAssemblyWithoutKeyLeavesAssemblyOrThrowsForMissingKey()
        {
            string dll = NewAssembly(NewKey(), false);
            byte[] before = File.ReadAllBytes(dll);
            // Null and empty key paths leave the file untouched, so its bytes must stay identical.
            _manager.ResignAssembly(dll, null);
            _manager.ResignAssembly(dll, "");
            Assert.Equal(before, File.ReadAllBytes(dll));

            string missing = Path.Combine(_dir, "missing.snk");
            // A named key file that does not exist throws SnkFileNotFoundException, and its Path
            // is exactly the path passed in.
            var ex = Assert.Throws<SigningManager.SnkFileNotFoundException>(() => _manager.ResignAssembly(dll, missing));
            Assert.Equal(missing, ex.Path);
        }

        [Fact]
        public void ToolThatCannotStartReportsLaunchError()
        {
            var manager = new SigningManager(new SigningOptions { SnToolPath = Path.Combine(_dir, "missing", "sn.exe") });
            var ex = Assert.Throws<SigningManager.SnkToolErrorException>(() => manager.CreateStrongNameKeyPair(Path.Combine(_dir, "key.snk")));
            // When the tool cannot even start, the exit code stays 0 and the failure shows up in
            // HResult instead.
            Assert.Equal(0, ex.ExitCode);
            Assert.NotEqual(0, ex.HResult);
        }
    }
}
