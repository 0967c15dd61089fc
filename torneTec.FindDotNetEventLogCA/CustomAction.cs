using System;
using System.Text;
using System.Diagnostics;
using System.Security;
using System.Security.Permissions;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;

namespace torneTec.FindDotNetEventLogCA
{
    /// <summary>
    /// Both lookups read SOFTWARE\Microsoft\.NETFramework: they take InstallRoot and append a
    /// version from the policy subkeys, for example "C:\Windows\Microsoft.NET\Framework\" +
    /// "v2.0.50727".
    /// </summary>
    public class CustomAction
    {

        /// <summary>
        /// This always returns Success. A path that is not found is only logged, and its property
        /// is left as it was.
        /// </summary>
        [CustomAction]
        public static ActionResult FindDotNetLogEventPath(Session session)
        {
            string dotNetPath20;
            string dotNetPath40;
            string dotNetPath20x64;
            string dotNetPath40x64;

            // Debug output
            session.Log("Begin CustomAction FindDotNetLogEventPath");

            // Find the .NET v2.0 32-bit libraries.
            dotNetPath20 = GetLatestBuildDllDirectory("v2.0");
            // An empty result means nothing was found, or the registry could not be read.
            if (!String.IsNullOrEmpty(dotNetPath20))
            {
                session.Log("The .NET runtime path for the v2.0 x86 runtime is {0}.", dotNetPath20);
                session["DOTNET20PATH"] = dotNetPath20;
            }
            else
            {
                session.Log("Unable to retrieve the runtime path for .NET v2.0 x86 runtime.");
            }

            // Find the .NET v4.0 32-bit libraries.
            dotNetPath40 = GetLatestBuildDllDirectory("v4.0");
            if (!String.IsNullOrEmpty(dotNetPath40))
            {
                session.Log("The .NET runtime path for the v4.0 x86 runtime is {0}.", dotNetPath40);
                session["DOTNET40PATH"] = dotNetPath40;
            }
            else
            {
                session.Log("Unable to retrieve the runtime path for .NET v4.0 x86 runtime.");
            }

            // Don't need to do anything more for x86 environments...
            if (!(session.EvaluateCondition("VersionNT64")))
            {
                // The x86 properties are already set at this point, so returning early only skips
                // the lookups in the 64-bit registry view.
                return ActionResult.Success;
            }

            // Find the .NET v2.0 64-bit libraries.
            dotNetPath20x64 = GetLatestx64BuildDllDirectory("v2.0");
            if (!String.IsNullOrEmpty(dotNetPath20x64))
            {
                session.Log(@"The .NET runtime path for the v2.0 x64 runtime is {0}.", dotNetPath20x64);
                session["DOTNET20PATH64"] = dotNetPath20x64;
            }
            else
            {
                session.Log("Unable to retrieve the runtime path for .NET v2.0 x64 runtime.");
            }

            // Find the .NET v4.0 64-bit libraries.
            dotNetPath40x64 = GetLatestx64BuildDllDirectory("v4.0");
            if (!String.IsNullOrEmpty(dotNetPath40x64))
            {
                session.Log(@"The .NET runtime path for the v4.0 x64 runtime is {0}.", dotNetPath40x64);
                session["DOTNET40PATH64"] = dotNetPath40x64;
            }
            else
            {
                session.Log("Unable to retrieve the runtime path for .NET v4.0 x64 runtime.");
            }

            return ActionResult.Success;
        }

        // Declaration to get the directory of the specified .NET v2.0 or v4.0 runtime based on the 32-bit registry views.
        public static string GetLatestBuildDllDirectory(string runtimeVersion)
        {
            // Initialize the location of the 32-bit .NET installation root.
            string latestDirectory = String.Empty;

            // Initialize the relevant registry keys.
            RegistryKey baseKey = null;
            // Returns the empty string when the key, InstallRoot or a matching policy version is
            // missing, or when any registry call throws.
            RegistryKey frameworkNdpKey = null;

            // Assert unrestricted registry permissions.
            RegistryPermission regPermission = new RegistryPermission(System.Security.Permissions.PermissionState.Unrestricted);
            // The Assert is always undone by RevertAssert in the finally block, whichever way the
            // method leaves.
            regPermission.Assert();

            // Get the 32-bit .NET input directory.
            try
            {
                // Use the 32-bit registry view.
                baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                // The 32-bit view is used so the paths come from the 32-bit registry even when the
                // process is 64-bit.
                frameworkNdpKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework");
                if (frameworkNdpKey != null)
                {
                    // If InstallRoot is not a string, the cast throws, the catch below swallows
                    // it, and the result is empty.
                    string installRootDir = (string)frameworkNdpKey.GetValue("InstallRoot");

                    if (!String.IsNullOrEmpty(installRootDir))
                    {
                        // Prepend the base framework version to the policy value
                        // that is specified by the registry
                        RegistryKey policyKey = frameworkNdpKey.OpenSubKey("policy");

                        if (policyKey != null)
                        {
                            int[] maxVersion = new int[] { -1, -1, -1 };
                            // The exact subkey, such as policy\v2.0, is preferred over the search
                            // through the other subkeys.
                            RegistryKey versionPolicyKey = policyKey.OpenSubKey(runtimeVersion);

                            string localRuntimeVersion;
                            if (versionPolicyKey != null)
                            {
                                // "v2.0" with build 50727 gives "v2.0.50727"; a key with no
                                // numeric value name gives a build of -1.
                                localRuntimeVersion = runtimeVersion + "." + GetLargestBuildNumberFromKey(versionPolicyKey);

                                versionPolicyKey.Close();
                            }
                            else
                            {
                                // Find all possible subkey names of the requested major version and then take the highest patch version.
                                string[] policyNames = policyKey.GetSubKeyNames();

                                foreach (string policyName in policyNames)
                                {
                                    // Only names that start with the same major prefix qualify;
                                    // "v2.0" looks for names starting with "v2.", so "v1.1" and
                                    // "v4.0" are skipped.
                                    if (policyName.Length > 1 && policyName[0] == 'v' && policyName.Contains(".") && policyName.StartsWith(runtimeVersion.Split('.')[0] + ".", StringComparison.Ordinal))
                                    {
                                        int[] version = new int[] { -1, -1, -1 };
                                        string[] versionSplit = policyName.Substring(1).Split('.');
                                        // The name must be 'v' followed by exactly two integers,
                                        // such as "v3.5".
                                        if (versionSplit.Length == 2 && Int32.TryParse(versionSplit[0], out version[0]) && Int32.TryParse(versionSplit[1], out version[1]))
                                        {
                                            versionPolicyKey = policyKey.OpenSubKey(policyName);
                                            if (versionPolicyKey != null)
                                            {
                                                version[2] = GetLargestBuildNumberFromKey(versionPolicyKey);

                                                // Check that this version is greater than the current max.
                                                if ((version[0] > maxVersion[0]) || (version[0] == maxVersion[0] && version[1] > maxVersion[1]))
                                                {
                                                    maxVersion = version;
                                                }

                                                versionPolicyKey.Close();
                                            }
                                        }
                                    }
                                }

                                // A major of -1 means no subkey qualified; otherwise v3.5 with
                                // build 21022 gives "v3.5.21022".
                                localRuntimeVersion = maxVersion[0] < 0 ? String.Empty : "v" + maxVersion[0] + "." + maxVersion[1] + "." + maxVersion[2];
                            }

                            policyKey.Close();

                            /* The runtime version
                               The runtime directory is:
                                 <InstallRoot> + <v.x.x.x>
                            */
                            if (!(String.IsNullOrEmpty(localRuntimeVersion)))
                            {
                                StringBuilder directoryPath = new StringBuilder();
                                directoryPath.Append(installRootDir);
                                // The separator is added only when InstallRoot lacks one, so
                                // exactly one backslash precedes the version.
                                if (!installRootDir.EndsWith(@"\", StringComparison.Ordinal))
                                {
                                    directoryPath.Append(@"\");
                                }
                                directoryPath.Append(localRuntimeVersion);

                                latestDirectory = directoryPath.ToString();
                            }
                        }
                    }
                }
            }
            catch
            {
                 // Registry access error
            }
            finally
            {
                // Close the second nested registry key.
                if (frameworkNdpKey != null)
                {
                    frameworkNdpKey.Close();
                }

                // Close the first nested registry key.
                if (baseKey != null)
                {
                    baseKey.Close();
                }

                // Close the registry permissions assert.
                CodeAccessPermission.RevertAssert();
            }

            return latestDirectory;
        }

        // Declaration to get the directory of the specified .NET v2.0 or v4.0 runtime based on the 64-bit registry views.
        public static string GetLatestx64BuildDllDirectory(string runtimeVersion)
        {
            // Initialize the location of the 64-bit .NET installation root.
            string latestDirectory = String.Empty;

            // Initialize the relevant registry keys.
            RegistryKey baseKey = null;
            // This is the same search as GetLatestBuildDllDirectory, but it reads the 64-bit
            // registry view.
            RegistryKey frameworkNdpKey = null;

            // Assert unrestricted registry permissions.
            RegistryPermission regPermission = new RegistryPermission(System.Security.Permissions.PermissionState.Unrestricted);
            regPermission.Assert();

            // Get the 64-bit .NET input directory.
            try
            {
                // Force the 64-bit registry view on 64-bit machines.
                baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                frameworkNdpKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework");
                if (frameworkNdpKey != null)
                {
                    // If InstallRoot is not a string, the cast throws, the catch below swallows
                    // it, and the result is empty.
                    string installRootDir = (string)frameworkNdpKey.GetValue("InstallRoot");

                    if (!String.IsNullOrEmpty(installRootDir))
                    {
                        // Prepend the base framework version to the policy value
                        // that is specified by the registry
                        RegistryKey policyKey = frameworkNdpKey.OpenSubKey("policy");
                        
                        if (policyKey != null)
                        {
                            int[] maxVersion = new int[] { -1, -1, -1 };
                            RegistryKey versionPolicyKey = policyKey.OpenSubKey(runtimeVersion);

                            string localRuntimeVersion;
                            if (versionPolicyKey != null)
                            {
                                localRuntimeVersion = runtimeVersion + "." + GetLargestBuildNumberFromKey(versionPolicyKey);

                                versionPolicyKey.Close();
                            }
                            else
                            {
                                // Find all possible subkey names of the requested major version and then take the highest patch version.
                                string[] policyNames = policyKey.GetSubKeyNames();

                                foreach (string policyName in policyNames)
                                {
                                    // Only names that start with the same major prefix qualify,
                                    // for example "v2." for "v2.0".
                                    if (policyName.Length > 1 && policyName[0] == 'v' && policyName.Contains(".") && policyName.StartsWith(runtimeVersion.Split('.')[0] + ".", StringComparison.Ordinal))
                                    {
                                        int[] version = new int[] { -1, -1, -1 };
                                        string[] versionSplit = policyName.Substring(1).Split('.');
                                        if (versionSplit.Length == 2 && Int32.TryParse(versionSplit[0], out version[0]) && Int32.TryParse(versionSplit[1], out version[1]))
                                        {
                                            versionPolicyKey = policyKey.OpenSubKey(policyName);
                                            if (versionPolicyKey != null)
                                            {
                                                version[2] = GetLargestBuildNumberFromKey(versionPolicyKey);

                                                // Check that this version is greater than the current max.
                                                if ((version[0] > maxVersion[0]) || (version[0] == maxVersion[0] && version[1] > maxVersion[1]))
                                                {
                                                    maxVersion = version;
                                                }

                                                versionPolicyKey.Close();
                                            }
                                        }
                                    }
                                }

                                // A major of -1 means no subkey qualified, so no directory is
                                // built.
                                localRuntimeVersion = maxVersion[0] < 0 ? String.Empty : "v" + maxVersion[0] + "." + maxVersion[1] + "." + maxVersion[2];
                            }

                            policyKey.Close();

                            /* The runtime version
                               The runtime directory is:
                                 <InstallRoot> + <v.x.x.x>
                            */
                            if (!(String.IsNullOrEmpty(localRuntimeVersion)))
                            {
                                StringBuilder directoryPath = new StringBuilder();
                                directoryPath.Append(installRootDir);
                                if (!installRootDir.EndsWith(@"\", StringComparison.Ordinal))
                                {
                                    directoryPath.Append(@"\");
                                }
                                directoryPath.Append(localRuntimeVersion);

                                latestDirectory = directoryPath.ToString();
                            }
                        }
                    }
                }
            }
            catch
            {
                // Registry access error
            }
            finally
            {
                // Close the second nested registry key.
                if (frameworkNdpKey != null)
                {
                    frameworkNdpKey.Close();
                }

                // Close the first nested registry key.
                if (baseKey != null)
                {
                    baseKey.Close();
                }

                // Close the registry permissions assert.
                CodeAccessPermission.RevertAssert(); 
            }

            return latestDirectory;
        }

        /// <summary>
        /// Returns the largest value name that parses as an integer, or -1 when none does. Value
        /// data is ignored, and names such as "Version" or "40000a" are skipped.
        /// </summary>
        public static int GetLargestBuildNumberFromKey(RegistryKey rootKey)
        {
            int buildNumber = -1;
            string[] valueNames = rootKey.GetValueNames();

            foreach (string name in valueNames)
            {
                int newBuildNumber = -1;

                // If the value name is an integer, see if it is the maximum build number.
                if (Int32.TryParse(name, out newBuildNumber))
                {
                    buildNumber = buildNumber > newBuildNumber ? buildNumber : newBuildNumber;
                }
            }

            return buildNumber;
        }
    }
}
