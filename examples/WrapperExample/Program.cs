/*
 * Reads a key file into the wrapper's key list, prints each key and adds it to the version list
 * with an empty dependency, then saves that list, reloads it from disk and reports how many
 * entries came back and whether the first key's entry is found. Exit code 2 means wrong arguments,
 * 1 means the key file could not be loaded or the version file could not be saved, and 0 means the
 * run finished.
 */
using System;
using torneTec.Common._torneTecManagedWrapper;

namespace WrapperExample
{
    // Lists the keys of a key file and keeps them as entries of a version file.
    // Usage: mono WrapperExample.exe <key file> <version file>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: WrapperExample <key file> <version file>");
                return 2;
            }

            KeyFileWrapper keys = new KeyFileWrapper();
            VsFileWrapper versions = new VsFileWrapper();
            if (keys.MWLoadKeyFile(args[0]) == 0)
            {
                Console.WriteLine("Unable to load the key file {0}.", args[0]);
                return 1;
            }

            string product, version, cdVersion;
            // Starts the version list empty, so the saved file holds only entries made from this
            // key file.
            versions.WrClearVsList();
            for (int i = 0; i < keys.MWGetKeyCount(); i++)
            {
                keys.MWGetKeyProduct(i, out product);
                keys.MWGetKeyVersion(i, out version);
                keys.MWGetKeyCDVersion(i, out cdVersion);
                Console.WriteLine("Key {0}: product {1}, version {2}, CD version {3}", i, product, version, cdVersion);
                // The dependency is left empty here, which is why the lookup further down also
                // passes an empty dependency.
                versions.WrCreateNewVsEntry(product, version, cdVersion, String.Empty);
            }

            if (versions.WrSaveVs(args[1]) == 0)
            {
                Console.WriteLine("Unable to save the version file {0}.", args[1]);
                return 1;
            }

            // Clearing before loading makes the printed count come from the file on disk, not from
            // the entries still in memory.
            versions.WrClearVsList();
            versions.WrLoadVs(args[1]);
            Console.WriteLine("Versions loaded from {0}: {1}", args[1], versions.WrGetVsCount());
            keys.MWGetKeyProduct(0, out product);
            keys.MWGetKeyVersion(0, out version);
            keys.MWGetKeyCDVersion(0, out cdVersion);
            Console.WriteLine("First key found: {0}", versions.CheckVersion(product, version, cdVersion, String.Empty));
            return 0;
        }
    }
}
