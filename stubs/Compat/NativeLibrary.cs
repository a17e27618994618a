// Stand-in for System.Runtime.InteropServices.NativeLibrary (Load, GetExport, Free), which net48 lacks:
// LoadLibraryExW with the search flags asked for, GetProcAddress and FreeLibrary from kernel32 (Windows only).
using System.ComponentModel;
using System.Reflection;

namespace System.Runtime.InteropServices;

internal static class NativeLibrary
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryExW(string path, IntPtr file, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true, BestFitMapping = false)]
    private static extern IntPtr GetProcAddress(IntPtr library, string name);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeLibrary(IntPtr library);

    public static IntPtr Load(string path, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // LOAD_LIBRARY_SEARCH_* flags share their values with DllImportSearchPath.
        IntPtr library = LoadLibraryExW(path, IntPtr.Zero, (uint)(searchPath ?? 0) & 0x1F00);
        return library != IntPtr.Zero ? library : throw new DllNotFoundException(path + ": " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
    }

    public static IntPtr GetExport(IntPtr library, string name)
    {
        IntPtr export = GetProcAddress(library, name);
        return export != IntPtr.Zero ? export : throw new EntryPointNotFoundException(name);
    }

    public static void Free(IntPtr library)
    {
        if (library != IntPtr.Zero) FreeLibrary(library);
    }
}
