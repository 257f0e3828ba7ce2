/*
 * Asks WinVerifyTrust whether a file's signature verifies, with no UI and with revocation checks
 * turned off. IsSignatureValid copies the file-info structure into unmanaged memory and points
 * WINTRUST_DATA at it. It then runs a verify call followed by a close call on the same data, and
 * frees the unmanaged memory afterwards.
 */
using System;
using System.Runtime.InteropServices;

namespace PCSolver.Core.Win
{
    /// <summary>서명 유효 검증(wintrust WinVerifyTrust, WTD_REVOCATION_CHECK_NONE).</summary>
    internal static class WinTrust
    {
        static readonly IntPtr InvalidHandle = new IntPtr(-1);

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

        // WINTRUST_DATA의 union 부분(pFile 등)은 포인터 하나로 다룸.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// The field order must match the native structure, because the sequential layout marshals
        /// the fields one after another.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        const uint WTD_UI_NONE = 2;
        const uint WTD_REVOKE_NONE = 0;
        const uint WTD_CHOICE_FILE = 1;
        const uint WTD_STATEACTION_VERIFY = 1;
        const uint WTD_STATEACTION_CLOSE = 2;
        const uint WTD_REVOCATION_CHECK_NONE = 0x10;    // 폐쇄망에선 인증서 폐기 확인이 못 닿아 틀린 거부를 냄
        const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x1000; // 새 인증서를 받으러 가지 않음

        // WINTRUST_ACTION_GENERIC_VERIFY_V2
        static Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Returns true only when WinVerifyTrust returns 0. An empty path, a nonzero result or any
        /// exception gives false.
        /// </summary>
        public static bool IsSignatureValid(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            IntPtr pf = IntPtr.Zero;
            var data = new WINTRUST_DATA();
            bool opened = false;
            try
            {
                var fi = new WINTRUST_FILE_INFO
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                    pcwszFilePath = path, hFile = IntPtr.Zero, pgKnownSubject = IntPtr.Zero,
                };
                // pFile is a plain pointer, so the file info is copied into HGlobal memory.
                // StructureToPtr also allocates the unmanaged path string, which DestroyStructure
                // releases in finally.
                pf = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                Marshal.StructureToPtr(fi, pf, false);

                data.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                data.dwUIChoice = WTD_UI_NONE;
                data.fdwRevocationChecks = WTD_REVOKE_NONE;
                data.dwUnionChoice = WTD_CHOICE_FILE;
                data.pFile = pf;
                data.dwStateAction = WTD_STATEACTION_VERIFY;
                data.dwProvFlags = WTD_REVOCATION_CHECK_NONE | WTD_CACHE_ONLY_URL_RETRIEVAL;
                // This flag is set before the call, so the close call in finally also runs when
                // the verify call itself throws.
                opened = true;

                return WinVerifyTrust(InvalidHandle, ref GenericVerifyV2, ref data) == 0;
            }
            catch (Exception) { return false; }
            finally
            {
                if (opened)
                {
                    // Reuses the same data with the CLOSE action to release the state that
                    // verification left in hWVTStateData.
                    try { data.dwStateAction = WTD_STATEACTION_CLOSE; WinVerifyTrust(InvalidHandle, ref GenericVerifyV2, ref data); }
                    catch (Exception) { }
                }
                if (pf != IntPtr.Zero)
                {
                    // DestroyStructure frees the marshalled path string. It has to run before
                    // FreeHGlobal frees the block that holds the string's pointer.
                    try { Marshal.DestroyStructure(pf, typeof(WINTRUST_FILE_INFO)); } catch (Exception) { }
                    Marshal.FreeHGlobal(pf);
                }
            }
        }
    }
}
