using System;
using Microsoft.Deployment.WindowsInstaller;
using torneTec.FindDotNetEventLogCA;

namespace CustomActionHost
{
    // Does Windows Installer's part for the custom action, on the stand-in for msi.dll.
    // Usage: MONO_REGISTRY_PATH=<folder holding LocalMachine> mono CustomActionHost.exe [x64]
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Passing false for ownsHandle means disposing the session does not close handle 1.
            using (Session session = Session.FromHandle(new IntPtr(1), false))
            {
                // Windows Installer sets VersionNT64 on 64-bit Windows.
                if (args.Length > 0 && args[0] == "x64")
                {
                    // This must be set before the action runs, because the action reads it through
                    // EvaluateCondition to decide whether to look up the 64-bit paths.
                    session["VersionNT64"] = "1";
                }

                ActionResult result = CustomAction.FindDotNetLogEventPath(session);
                Console.WriteLine("Result: {0}", result);
                // A property the action did not set prints as an empty string.
                foreach (string property in new string[] { "DOTNET20PATH", "DOTNET40PATH", "DOTNET20PATH64", "DOTNET40PATH64" })
                {
                    Console.WriteLine("{0} = {1}", property, session[property]);
                }
            }

            // The exit code is 0 whatever the action returned; the result is only printed.
            return 0;
        }
    }
}
