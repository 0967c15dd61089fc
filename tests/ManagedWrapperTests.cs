/*
 * Drives the key-list and version-list wrappers through load, list, save, clear, lookup and
 * delete, and checks their results. Each call reports success as 1 and failure as 0. Every test
 * starts from empty lists and writes its files in its own temporary folder, which Dispose removes
 * afterwards.
 */
using System;
using System.IO;
using torneTec.Common._torneTecManagedWrapper;
using Xunit;

namespace Program.Tests
{
    // The wrapper keeps one key list and one version list for the process, so these run in one class.
    public class ManagedWrapperTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets a fresh folder of its own.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly KeyFileWrapper keys = new KeyFileWrapper();
        private readonly VsFileWrapper versions = new VsFileWrapper();

        public ManagedWrapperTests()
        {
            Directory.CreateDirectory(folder);
            // Both lists outlive a single test, so they are emptied before each one runs.
            keys.MWClearKeyList();
            versions.WrClearVsList();
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string WriteKeyFile()
        {
            string keyFile = Path.Combine(folder, "keys.txt");
            // Each line is product;version;CD version, the same order AssertKey checks.
            File.WriteAllLines(keyFile, new[] { "Designer;5.2;5.2.1", "Viewer;3.0;3.0.4" });
            return keyFile;
        }

        private void AssertKey(int index, string product, string version, string cdVersion)
        {
            string value;
            // Each getter returns 1 when the index exists and hands back the field through the out
            // value.
            Assert.Equal(1, keys.MWGetKeyProduct(index, out value));
            Assert.Equal(product, value);
            Assert.Equal(1, keys.MWGetKeyVersion(index, out value));
            Assert.Equal(version, value);
            Assert.Equal(1, keys.MWGetKeyCDVersion(index, out value));
            Assert.Equal(cdVersion, value);
        }

        [Fact]
        public void KeyFileIsLoadedListedSavedAndCleared()
        {
            Assert.Equal(1, keys.MWLoadKeyFile(WriteKeyFile()));
            Assert.Equal(2, keys.MWGetKeyCount());
            AssertKey(0, "Designer", "5.2", "5.2.1");
            AssertKey(1, "Viewer", "3.0", "3.0.4");

            string savedFile = Path.Combine(folder, "saved.txt");
            // Saving and then reloading must give the same two keys back in the same order.
            Assert.Equal(1, keys.MWSaveKeyFileEx(savedFile));
            Assert.Equal(1, keys.MWClearKeyList());
            Assert.Equal(0, keys.MWGetKeyCount());

            Assert.Equal(1, keys.MWLoadKeyFile(savedFile));
            Assert.Equal(2, keys.MWGetKeyCount());
            AssertKey(1, "Viewer", "3.0", "3.0.4");
        }

        [Fact]
        public void CheckKeyRefusesEveryKey()
        {
            // Every key is refused, whatever key and private key are passed.
            Assert.False(keys.MWCheckKey("Designer-5.2-0001", "torneTec"));
        }

        [Fact]
        public void VersionListIsSavedLoadedCheckedAndDeleted()
        {
            Assert.Equal(1, versions.WrCreateNewVsEntry("Designer", "5.2", "5.2.1", "Runtime"));
            Assert.Equal(1, versions.WrCreateNewVsEntry("Viewer", "3.0", "3.0.4", ""));
            Assert.Equal(2, versions.WrGetVsCount());

            string vsFile = Path.Combine(folder, "versions.txt");
            Assert.Equal(1, versions.WrSaveVs(vsFile));
            Assert.Equal(1, versions.WrClearVsList());
            Assert.Equal(0, versions.WrGetVsCount());
            Assert.Equal(1, versions.WrLoadVs(vsFile));
            Assert.Equal(2, versions.WrGetVsCount());

            Assert.True(versions.CheckVersion("Designer", "5.2", "5.2.1", "Runtime"));
            // The dependency field is compared too, so an empty dependency does not match the
            // entry saved with "Runtime".
            Assert.False(versions.CheckVersion("Designer", "5.2", "5.2.1", ""));

            // Deletion goes by product name alone, whatever the other three fields hold.
            Assert.Equal(1, versions.WrDeleteVsProduct("Designer"));
            Assert.Equal(1, versions.WrGetVsCount());
            Assert.False(versions.CheckVersion("Designer", "5.2", "5.2.1", "Runtime"));
        }

        [Fact]
        public void FailuresReturnZeroAndKeepTheLists()
        {
            string missingFile = Path.Combine(folder, "missing.txt");
            keys.MWLoadKeyFile(WriteKeyFile());
            versions.WrCreateNewVsEntry("Viewer", "3.0", "3.0.4", "");

            // A failed load returns 0 and leaves the keys loaded earlier in place.
            Assert.Equal(0, keys.MWLoadKeyFile(missingFile));
            Assert.Equal(2, keys.MWGetKeyCount());
            // The missing file is used here as a folder name, so the write has nowhere to go and
            // returns 0.
            Assert.Equal(0, versions.WrSaveVs(Path.Combine(missingFile, "versions.txt")));

            string value;
            // Index 2 is one past the end: the call returns 0 and the out value is empty.
            Assert.Equal(0, keys.MWGetKeyProduct(2, out value));
            Assert.Equal(String.Empty, value);

            // Deleting a product that is not in the list returns 0 and removes nothing.
            Assert.Equal(0, versions.WrDeleteVsProduct("Designer"));
            Assert.Equal(1, versions.WrGetVsCount());
        }
    }
}
