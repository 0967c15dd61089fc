/*
 * Checks the custom action that fills DOTNET20PATH, DOTNET40PATH and their 64-bit counterparts.
 * Each test writes a .NETFramework key under HKLM with chosen policy entries, runs the action on a
 * new session, and compares the properties with InstallRoot joined to the runtime name. The
 * registry folder is made once for the whole run and shared by every test, so each write first
 * removes what an earlier test left there.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using torneTec.FindDotNetEventLogCA;
using Xunit;

namespace Program.Tests
{
    // Runs the custom action on a DTF Session on the stand-in for msi.dll, with Mono's
    // registry in a temporary folder, named before the first registry access.
    public class CustomActionTests
    {
        private const string FrameworkKey = @"SOFTWARE\Microsoft\.NETFramework";
        private const string InstallRoot = @"C:\Windows\Microsoft.NET\Framework\";
        /// <summary>
        /// Shared by all tests; it starts at 0, so the first session gets handle 1.
        /// </summary>
        private static int lastHandle;

        static CustomActionTests()
        {
            // A random name gives each test run its own registry folder.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", folder);
            Directory.CreateDirectory(folder);
            // Removes the folder and everything under it when the test domain unloads.
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => Directory.Delete(folder, true);
        }

        // Writes the .NETFramework key; "v2.0.50727" is policy\v2.0 with build number 50727.
        private static void WriteFramework(params string[] runtimes)
        {
            // Passing false means a missing key is not an error, so this works on the first call
            // as well as after an earlier test.
            Registry.LocalMachine.DeleteSubKeyTree(FrameworkKey, false);
            using (RegistryKey framework = Registry.LocalMachine.CreateSubKey(FrameworkKey))
            {
                framework.SetValue("InstallRoot", InstallRoot);
                foreach (string runtime in runtimes)
                {
                    // For "v3.5.21022" the last dot is at index 4, giving the key policy\v3.5 and
                    // the value name "21022".
                    int build = runtime.LastIndexOf('.');
                    using (RegistryKey policyKey = framework.CreateSubKey(@"policy\" + runtime.Substring(0, build)))
                    {
                        // Only the value name carries the build number; its data is left empty.
                        policyKey.SetValue(runtime.Substring(build + 1), String.Empty);
                    }
                }
            }
        }

        // Each handle is a fresh session on the stand-in.
        private static Session NewSession()
        {
            // Interlocked.Increment keeps handles distinct even if sessions are created from
            // several threads.
            return Session.FromHandle(new IntPtr(Interlocked.Increment(ref lastHandle)), false);
        }

        [Fact]
        public void SetsAllFourPathsWithVersionNT64()
        {
            WriteFramework("v2.0.50727", "v4.0.30319");
            using (Session session = NewSession())
            {
                session["VersionNT64"] = "1";
                Assert.Equal(ActionResult.Success, CustomAction.FindDotNetLogEventPath(session));
                Assert.Equal(InstallRoot + "v2.0.50727", session["DOTNET20PATH"]);
                Assert.Equal(InstallRoot + "v4.0.30319", session["DOTNET40PATH"]);
                // Only one Framework tree is written, so the 64-bit paths are expected to equal
                // the x86 ones.
                Assert.Equal(InstallRoot + "v2.0.50727", session["DOTNET20PATH64"]);
                Assert.Equal(InstallRoot + "v4.0.30319", session["DOTNET40PATH64"]);
            }
        }

        [Fact]
        public void SetsOnlyTheX86PathsWithoutVersionNT64()
        {
            WriteFramework("v2.0.50727", "v4.0.30319");
            using (Session session = NewSession())
            {
                Assert.Equal(ActionResult.Success, CustomAction.FindDotNetLogEventPath(session));
                Assert.Equal(InstallRoot + "v2.0.50727", session["DOTNET20PATH"]);
                Assert.Equal(InstallRoot + "v4.0.30319", session["DOTNET40PATH"]);
                // A property the action never set reads back as an empty string.
                Assert.Equal(String.Empty, session["DOTNET20PATH64"]);
                Assert.Equal(String.Empty, session["DOTNET40PATH64"]);
            }
        }

        [Fact]
        public void RegistryBranches()
        {
            // No .NETFramework key: no property is set, and the action still succeeds.
            Registry.LocalMachine.DeleteSubKeyTree(FrameworkKey, false);
            using (Session session = NewSession())
            {
                session["VersionNT64"] = "1";
                Assert.Equal(ActionResult.Success, CustomAction.FindDotNetLogEventPath(session));
                Assert.Equal(String.Empty, session["DOTNET20PATH"]);
                Assert.Equal(String.Empty, session["DOTNET40PATH64"]);
            }

            // A missing policy\v2.0: the highest policy version of the same major version is taken,
            // and none when no other v2 is present.
            WriteFramework("v3.5.21022", "v4.0.30319", "v1.1.4322");
            // The v3.5 build is the only v3 entry written, so its folder is returned; v1.1 and
            // v4.0 never count for v2.0 because their major version differs.
            Assert.Equal(InstallRoot + "v3.5.21022", CustomAction.GetLatestBuildDllDirectory("v3.0"));
            Assert.Equal(String.Empty, CustomAction.GetLatestBuildDllDirectory("v2.0"));
            // The 64-bit lookup is expected to agree with the x86 one and find nothing.
            Assert.Equal(String.Empty, CustomAction.GetLatestx64BuildDllDirectory("v2.0"));

            // Value names that are not numbers are skipped.
            using (RegistryKey policyKey = Registry.LocalMachine.CreateSubKey(FrameworkKey + @"\policy\v4.0"))
            {
                policyKey.SetValue("Version", "99999");
                policyKey.SetValue("40000a", "40000");
                policyKey.SetValue("20000", "20000");
                // policy\v4.0 already holds 30319 from WriteFramework. "Version" and "40000a" are
                // not numbers, and 20000 is smaller, so 30319 stays the largest.
                Assert.Equal(30319, CustomAction.GetLargestBuildNumberFromKey(policyKey));
            }
        }
    }
}
