using System;
using System.Runtime.InteropServices;

namespace PCSolver;

// DLL 검색 경로를 System32로 제한한다 — 현재 폴더에 놓인 DLL이 끼어들지 못하게.
internal static class DllHardening
{
    /// <summary>
    /// With this flag only System32 is searched by default; the application folder and current
    /// folder are left out.
    /// </summary>
    private const uint LOAD_LIBRARY_SEARCH_SYSTEM32 = 0x00000800;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetDefaultDllDirectories(uint directoryFlags);

    // true면 제한을 건 것 — 못 걸어도 그대로 간다
    public static bool Apply()
    {
        try
        {
            // The attribute catch deals with a missing entry point on an old OS; a false return
            // reports the native failure.
            return SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_SYSTEM32);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
