/*
 * Exposes a native key-file and version-file library to managed callers through two wrapper
 * classes. Each string argument is copied to unmanaged ANSI memory with
 * Marshal.StringToHGlobalAnsi and passed as a pointer to the matching NativeMethods call. The copy
 * is freed right after that call, and the native result is handed back unchanged. Getters that
 * return text allocate a NativeMethods buffer, let the native call fill it, copy it into a managed
 * string and then release the buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace torneTec.Common._torneTecManagedWrapper
{
    public unsafe class KeyFileWrapper
    {

        // methods
        //--------------------------------------------------------------------------
        public int MWLoadKeyFile(string sKeyFile)
        {
            sbyte* pKeyFile;
            // ToPointer turns the HGlobal handle into a raw pointer, and the same address is cast
            // back to IntPtr for FreeHGlobal. The native side cannot use the pointer after
            // LoadKeyFile returns, because it is freed at that point.
            pKeyFile = (sbyte*)Marshal.StringToHGlobalAnsi(sKeyFile).ToPointer();
            int loadKeyFileResult = NativeMethods.LoadKeyFile(pKeyFile);
            Marshal.FreeHGlobal((IntPtr)pKeyFile);
            return loadKeyFileResult;
        }

        public int MWGetKeyCount()
        {
            return NativeMethods.GetKeyCount();
        }

        public int MWGetKeyProduct(int index, out string product)
        {
            // The buffer size comes from NativeMethods.BufferSize. GetKeyProduct writes the
            // product text for the given index into it.
            sbyte* szValue = (sbyte*)NativeMethods.AllocateBuffer(NativeMethods.BufferSize);

            int getKeyProductResult = NativeMethods.GetKeyProduct(index, szValue);

            // The sbyte* constructor reads up to the first zero byte, so the buffer must hold a
            // null-terminated string. The out value is set whatever result code the native call
            // returned.
            product = new string(szValue);
            // Released only after the text is copied, so the returned string does not depend on
            // the native buffer.
            NativeMethods.delete(szValue, 1u);
            return getKeyProductResult;
        }

        public int MWGetKeyVersion(int index, out string version)
        {
            // Same buffer pattern as MWGetKeyProduct, filled by GetKeyVersion.
            sbyte* szValue = (sbyte*)NativeMethods.AllocateBuffer(NativeMethods.BufferSize);
            int getKeyVersionResult = NativeMethods.GetKeyVersion(index, szValue);
            version = new string(szValue);
            NativeMethods.delete(szValue, 1u);
            return getKeyVersionResult;
        }

        public int MWGetKeyCDVersion(int index, out string cdVersion)
        {
            // Same buffer pattern as MWGetKeyProduct, filled by GetKeyCDVersion.
            sbyte* szValue = (sbyte*)NativeMethods.AllocateBuffer(NativeMethods.BufferSize);
            int getKeyCDVersionResult = NativeMethods.GetKeyCDVersion(index, szValue);
            cdVersion = new string(szValue);
            NativeMethods.delete(szValue, 1u);
            return getKeyCDVersionResult;
        }

        //--------------------------------------------------------------------------
        public int MWSaveKeyFileEx(String keyFile)
        {
            sbyte* pKeyFile;
            pKeyFile = (sbyte*)Marshal.StringToHGlobalAnsi(keyFile).ToPointer();
            int result = NativeMethods.SaveKeyFileEx(pKeyFile);
            Marshal.FreeHGlobal((IntPtr)pKeyFile);
            return result;
        }

        public int MWClearKeyList()
        {
            return NativeMethods.ClearKeyList();
        }

        /// <summary>
        /// The bool is marshalled as a single byte to unmanaged callers.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool MWCheckKey(String key, String privateKey)
        {
            // Starts true, and only a zero return from CheckKey turns it false. A return of 1 or
            // -1 therefore both report a passing check.
            bool result = true;
            int op;
            sbyte* pPrivateKey, pKey;
            pKey = (sbyte*)Marshal.StringToHGlobalAnsi(key).ToPointer();
            pPrivateKey = (sbyte*)Marshal.StringToHGlobalAnsi(privateKey).ToPointer();
            op = NativeMethods.CheckKey(pKey, pPrivateKey);

            // Both ANSI copies are freed once op holds the native result, before that result is
            // examined.
            Marshal.FreeHGlobal((IntPtr)pKey);
            Marshal.FreeHGlobal((IntPtr)pPrivateKey);
            result = (0 == op) ? false : result;

            return result;
        }
    }

    public unsafe class VsFileWrapper
    {
        [return: MarshalAs(UnmanagedType.U1)]
        public bool CheckVersion(String compString1, String compString2, String compString3, String compString4)
        {
            sbyte* pCompString1, pCompString2, pCompString3, pCompString4;
            pCompString1 = (sbyte*)Marshal.StringToHGlobalAnsi(compString1).ToPointer();
            pCompString2 = (sbyte*)Marshal.StringToHGlobalAnsi(compString2).ToPointer();
            pCompString3 = (sbyte*)Marshal.StringToHGlobalAnsi(compString3).ToPointer();
            pCompString4 = (sbyte*)Marshal.StringToHGlobalAnsi(compString4).ToPointer();
            // The four strings are passed in argument order, and the comparison itself happens in
            // native code, which returns the bool directly.
            bool result = NativeMethods.DSCheckVersion(pCompString1, pCompString2, pCompString3, pCompString4);
            Marshal.FreeHGlobal((IntPtr)pCompString1);
            Marshal.FreeHGlobal((IntPtr)pCompString2);
            Marshal.FreeHGlobal((IntPtr)pCompString3);
            Marshal.FreeHGlobal((IntPtr)pCompString4);

            return result;
        }

        public int WrClearVsList()
        {
            return NativeMethods.ClearVsList();
        }

        public int WrGetVsCount()
        {
            return NativeMethods.GetVsCount();
        }

        public int WrDeleteVsProduct(String product)
        {
            sbyte* pProduct;
            pProduct = (sbyte*)Marshal.StringToHGlobalAnsi(product).ToPointer();
            // The product name is matched by the native list code; the returned int is its status
            // code.
            int result = NativeMethods.DeleteVsProduct(pProduct);
            Marshal.FreeHGlobal((IntPtr)pProduct);
            return result;
        }

        public int WrSaveVs(String vsFile)
        {
            sbyte* pVsFile;
            pVsFile = (sbyte*)Marshal.StringToHGlobalAnsi(vsFile).ToPointer();
            // The path copy is freed after SaveVs returns, so the native side must have finished
            // using it by then.
            int result = NativeMethods.SaveVs(pVsFile);
            Marshal.FreeHGlobal((IntPtr)pVsFile);
            return result;
        }

        public int WrLoadVs(String vsFile)
        {
            sbyte* pVsFile;
            pVsFile = (sbyte*)Marshal.StringToHGlobalAnsi(vsFile).ToPointer();
            int result = NativeMethods.LoadVs(pVsFile);
            Marshal.FreeHGlobal((IntPtr)pVsFile);
            return result;
        }

        public int WrCreateNewVsEntry(String product, String version, String cdVersion, String dependency)
        {
            sbyte* pProduct, pVersion, pCDVersion, pDependency;

            pProduct = (sbyte*)Marshal.StringToHGlobalAnsi(product).ToPointer();
            pVersion = (sbyte*)Marshal.StringToHGlobalAnsi(version).ToPointer();
            pCDVersion = (sbyte*)Marshal.StringToHGlobalAnsi(cdVersion).ToPointer();
            pDependency = (sbyte*)Marshal.StringToHGlobalAnsi(dependency).ToPointer();

            // The four strings describe one new entry, passed in the order product, version, CD
            // version, dependency.
            int result = NativeMethods.CreateNewVsEntry(pProduct, pVersion, pCDVersion, pDependency);

            // Each of the four copies is freed separately after the call, so none of them outlives
            // CreateNewVsEntry.
            Marshal.FreeHGlobal((IntPtr)pProduct);
            Marshal.FreeHGlobal((IntPtr)pVersion);
            Marshal.FreeHGlobal((IntPtr)pCDVersion);
            Marshal.FreeHGlobal((IntPtr)pDependency);
            return result;
        }
    }
}
