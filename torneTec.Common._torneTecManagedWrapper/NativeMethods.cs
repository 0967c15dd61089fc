/*
 * Holds a key list and a version list in static fields that every caller in the process shares.
 * Strings arrive as zero-terminated byte pointers, and most operations report 1 for success and 0
 * for failure. A load builds a new list from a file and replaces the old one only when the whole
 * file was read, dropping lines with the wrong number of fields. A save writes every entry with
 * its fields joined by ';'. Key fields are handed back by copying them into a caller buffer of
 * BufferSize bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace torneTec.Common._torneTecManagedWrapper
{
    // The key and version lists that the native library kept for the process.
    // Files hold one entry a line, its fields separated by ';'.
    internal static unsafe class NativeMethods
    {
        private const int KeyFields = 3;
        private const int VsFields = 4;
        /// <summary>
        /// A buffer given to the key getters must hold at least this many bytes, because up to 255
        /// bytes plus the terminator are written.
        /// </summary>
        internal const int BufferSize = 256;

        private static List<string[]> keyList = new List<string[]>();
        private static List<string[]> vsList = new List<string[]>();

        // buffers
        //--------------------------------------------------------------------------
        internal static void* AllocateBuffer(uint size)
        {
            // Memory from here must be released with delete, which frees it through FreeHGlobal.
            return Marshal.AllocHGlobal((int)size).ToPointer();
        }

        internal static void delete(void* buffer, uint count)
        {
            Marshal.FreeHGlobal((IntPtr)buffer);
        }

        // key list
        //--------------------------------------------------------------------------
        internal static int LoadKeyFile(sbyte* keyFile)
        {
            // The list is passed by reference so LoadList can swap in the newly read list only
            // when the read succeeds.
            return LoadList(keyFile, KeyFields, ref keyList);
        }

        internal static int GetKeyCount()
        {
            return keyList.Count;
        }

        internal static int GetKeyProduct(int index, sbyte* value)
        {
            return CopyKeyField(index, 0, value);
        }

        internal static int GetKeyVersion(int index, sbyte* value)
        {
            return CopyKeyField(index, 1, value);
        }

        internal static int GetKeyCDVersion(int index, sbyte* value)
        {
            return CopyKeyField(index, 2, value);
        }

        internal static int SaveKeyFileEx(sbyte* keyFile)
        {
            return SaveList(keyFile, keyList);
        }

        internal static int ClearKeyList()
        {
            keyList.Clear();
            return 1;
        }

        // The algorithm that makes and checks the keys is torneTec's and is not
        // in these sources, so no key passes this check.
        internal static int CheckKey(sbyte* key, sbyte* privateKey)
        {
            return 0;
        }

        // version list
        //--------------------------------------------------------------------------
        internal static int CreateNewVsEntry(sbyte* product, sbyte* version, sbyte* cdVersion, sbyte* dependency)
        {
            // Each field is read from its pointer up to the first zero byte.
            vsList.Add(new string[] { new string(product), new string(version), new string(cdVersion), new string(dependency) });
            return 1;
        }

        internal static int GetVsCount()
        {
            return vsList.Count;
        }

        internal static int DeleteVsProduct(sbyte* product)
        {
            string name = new string(product);
            // Removes every entry with that product; 1 means at least one entry was removed.
            return vsList.RemoveAll(entry => entry[0] == name) > 0 ? 1 : 0;
        }

        internal static int SaveVs(sbyte* vsFile)
        {
            return SaveList(vsFile, vsList);
        }

        internal static int LoadVs(sbyte* vsFile)
        {
            return LoadList(vsFile, VsFields, ref vsList);
        }

        internal static int ClearVsList()
        {
            vsList.Clear();
            return 1;
        }

        internal static bool DSCheckVersion(sbyte* compString1, sbyte* compString2, sbyte* compString3, sbyte* compString4)
        {
            string[] wanted = { new string(compString1), new string(compString2), new string(compString3), new string(compString4) };
            // All four fields must match exactly, and the comparison is case-sensitive.
            return vsList.Exists(entry => entry[0] == wanted[0] && entry[1] == wanted[1] && entry[2] == wanted[2] && entry[3] == wanted[3]);
        }

        // helpers
        //--------------------------------------------------------------------------
        private static int CopyKeyField(int index, int field, sbyte* value)
        {
            // Clearing the first byte first means a caller sees an empty string when the index is
            // out of range.
            value[0] = 0;
            if (index < 0 || index >= keyList.Count)
            {
                return 0;
            }

            byte[] bytes = Encoding.Default.GetBytes(keyList[index][field]);
            // A field longer than 255 bytes is cut off; for 300 bytes, 255 are copied and
            // value[255] becomes the terminator.
            int length = Math.Min(bytes.Length, BufferSize - 1);
            Marshal.Copy(bytes, 0, (IntPtr)value, length);
            value[length] = 0;
            return 1;
        }

        private static int LoadList(sbyte* file, int fieldCount, ref List<string[]> list)
        {
            // Reading into a separate list keeps the current list unchanged if the read fails
            // partway.
            List<string[]> loaded = new List<string[]>();
            try
            {
                foreach (string line in File.ReadAllLines(new string(file)))
                {
                    string[] fields = line.Split(';');
                    // With three key fields, "Designer;5.2" or an empty line is skipped, and so is
                    // a line with an extra ';'.
                    if (fields.Length == fieldCount)
                    {
                        loaded.Add(fields);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure to read, such as a missing file or a bad path, leaves the list as it
                // was.
                return 0;
            }

            list = loaded;
            return 1;
        }

        private static int SaveList(sbyte* file, List<string[]> list)
        {
            try
            {
                // Any existing file is overwritten; an empty list produces an empty file.
                File.WriteAllLines(new string(file), list.ConvertAll(entry => String.Join(";", entry)));
            }
            catch (Exception)
            {
                return 0;
            }

            return 1;
        }
    }
}
