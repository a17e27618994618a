/*
 * Wraps Windows native APIs: service control manager calls and constants, machine-level DPAPI
 * encryption, the IPv4 route and ARP tables, present Plug and Play devices, handle and short-name
 * path resolution, and physical memory status. The table and device readers use a two-phase
 * pattern: a first call learns the needed size, a second fills a buffer, and raw rows are decoded
 * at fixed byte offsets into small records. The table buffers, the device list and the DPAPI
 * output are released in finally blocks, so callers get back managed lists, strings and byte
 * arrays. Most failures surface as Win32Exception, while LongPath and Memory fall back to the
 * input path or zeros.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

#pragma warning disable SYSLIB1054, CA1401, CA1806, CA1838, CA1844, CA1861, CA1862

namespace Solnevik.Remote;

/// <summary>
/// Windows-Plattformaufrufe: Dienststeuerung, DPAPI, Routen- und
/// Nachbarn-Tabellen, PnP-Geräte, Pfadauflösung und Speicherstatus.
/// </summary>
internal static class Native
{
    #region Service control

    /// <summary>
    /// Blocks the calling thread until the services in the table stop; the array must end with an
    /// entry whose Name is null and Proc is zero.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool StartServiceCtrlDispatcher(
        [In] SERVICE_TABLE_ENTRY[] table);

    /// <summary>
    /// handler is a native function pointer for a HandlerEx delegate; the returned status handle is
    /// what SetServiceStatus expects, and zero means failure.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern nint RegisterServiceCtrlHandlerEx(
        string name, nint handler, nint context);

    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool SetServiceStatus(
        nint handle, ref SERVICE_STATUS status);

    /// <summary>
    /// Handles from OpenSCManager and OpenService are released with CloseServiceHandle; zero
    /// signals failure.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern nint OpenSCManager(
        string machine, string database, int access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern nint OpenService(
        nint manager, string name, int access);

    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool QueryServiceStatus(
        nint service, out SERVICE_STATUS status);

    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool ControlService(
        nint service, int control, out SERVICE_STATUS status);

    /// <summary>
    /// Passing argc 0 and argv zero starts the service with no arguments.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool StartService(
        nint service, int argc, nint argv);

    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool CloseServiceHandle(nint handle);

    /// <summary>
    /// Values match winsvc.h; State takes one of the SERVICE_STOPPED..SERVICE_RUNNING codes, while
    /// Accepted is a bitwise OR of the accept flags, e.g. 1 | 4 = 5 accepts both stop and shutdown.
    /// </summary>
    internal const int SERVICE_WIN32_OWN_PROCESS = 0x10;
    internal const int SERVICE_STOPPED = 1;
    internal const int SERVICE_START_PENDING = 2;
    internal const int SERVICE_STOP_PENDING = 3;
    internal const int SERVICE_RUNNING = 4;
    internal const int SERVICE_CONTROL_STOP = 1;
    internal const int SERVICE_CONTROL_INTERROGATE = 4;
    internal const int SERVICE_CONTROL_SHUTDOWN = 5;
    internal const int SERVICE_ACCEPT_STOP = 1;
    internal const int SERVICE_ACCEPT_SHUTDOWN = 4;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct SERVICE_TABLE_ENTRY
    {
        public string Name;
        /// <summary>
        /// Holds a pointer made from a ServiceMain delegate; that delegate must stay referenced
        /// while the dispatcher runs, because the garbage collector does not track the native
        /// pointer.
        /// </summary>
        public nint Proc;
    }

    /// <summary>
    /// Seven 32-bit fields in native order, so the struct passes by ref without conversion;
    /// CheckPoint and WaitHint matter only while a pending state is reported.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SERVICE_STATUS
    {
        public int Type;
        public int State;
        public int Accepted;
        public int ExitCode;
        public int SpecificExitCode;
        public int CheckPoint;
        public int WaitHint;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void ServiceMain(int argc, nint argv);

    /// <summary>
    /// Gets the control code, such as SERVICE_CONTROL_STOP, and returns a Win32 status code where 0
    /// means the control was handled.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int HandlerEx(
        int control, int eventType, nint eventData, nint context);

    #endregion

    #region Data protection (DPAPI)

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DATA_BLOB input, string description, nint entropy, nint reserved,
        nint prompt, int flags, out DATA_BLOB output);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DATA_BLOB input, nint description, nint entropy, nint reserved,
        nint prompt, int flags, out DATA_BLOB output);

    /// <summary>
    /// Releases the output buffer that DPAPI allocates for the caller.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    /// <summary>
    /// UI_FORBIDDEN makes a call fail instead of prompting; LOCAL_MACHINE ties the data to the
    /// computer, so any account on it can unprotect it.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;
    private const int CRYPTPROTECT_LOCAL_MACHINE = 0x4;

    /// <summary>
    /// Mirrors the native blob: a byte count followed by a pointer to the bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DATA_BLOB
    {
        public int Size;
        public nint Data;
    }

    #endregion

    #region Connection tables

    /// <summary>IP-Forward-Tabelle (POSIX-Aequivalent von <c>netstat -rn</c>).</summary>
    internal static List<Route> Routes()
    {
        var size = 0;
        // With a null buffer the call only writes the required byte count into size; its error
        // code is ignored.
        GetIpForwardTable(IntPtr.Zero, ref size, true);
        // The lambda and the ref parameter refer to the same captured size variable, so a size
        // written by an undersized call enlarges Table's next allocation.
        var table = Table(buffer => GetIpForwardTable(buffer, ref size, true),
            ref size);
        try
        {
            // The buffer starts with a 32-bit row count, followed by the rows.
            var count = Marshal.ReadInt32(table);
            var result = new List<Route>();
            for (var index = 0; index < count; index++)
            {
                // Each MIB_IPFORWARDROW is 14 DWORDs, 56 bytes; row 2 starts at 4 + 2 * 56 = 116.
                var row = table + 4 + (index * 56);
                uint Field(int field) =>
                    unchecked((uint)Marshal.ReadInt32(row, field * 4));
                // DWORD indices follow MIB_IPFORWARDROW: 0 destination, 1 mask, 3 next hop, 4
                // interface index, 5 type, 6 protocol, 9 first metric; policy, age and next-hop AS
                // at 2, 7 and 8 are skipped.
                result.Add(new Route(
                    Ip(Field(0)), Ip(Field(1)), Ip(Field(3)),
                    (int)Field(4), (int)Field(5), (int)Field(6), (int)Field(9)));
            }
            return result;
        }
        finally
        {
            // Table hands ownership of the buffer to the caller, so it is freed here even if
            // decoding throws.
            Marshal.FreeHGlobal(table);
        }
    }

    /// <summary>Nachbarn-Cache (POSIX-Aequivalent von <c>arp -a</c>); Zähler &gt; 0.</summary>
    internal static List<Neighbour> Arp()
    {
        var size = 0;
        GetIpNetTable(IntPtr.Zero, ref size, true);
        // When the size query leaves size at zero, an empty list returns without allocating a
        // buffer.
        if (size == 0)
        {
            return [];
        }
        var table = Table(buffer => GetIpNetTable(buffer, ref size, true),
            ref size);
        try
        {
            var count = Marshal.ReadInt32(table);
            var result = new List<Neighbour>();
            for (var index = 0; index < count; index++)
            {
                // Each MIB_IPNETROW is 24 bytes: interface index at 0, address length at 4, eight
                // physical-address bytes at 8, IPv4 address at 16 and type at 20.
                var row = table + 4 + (index * 24);
                var entryIndex = Marshal.ReadInt32(row);
                // Clamps the reported length to the eight-byte array so the copy never reaches
                // into the address field.
                var length = Math.Min(8, Marshal.ReadInt32(row, 4));
                var mac = new byte[length];
                Marshal.Copy(row + 8, mac, 0, length);
                // Types outside 1..4 are kept as their decimal value, e.g. 5 becomes "5".
                string state = Marshal.ReadInt32(row, 20) switch
                {
                    1 => "other",
                    2 => "invalid",
                    3 => "dynamic",
                    4 => "static",
                    var value => value.ToString(),
                };
                // MAC bytes join as upper-case hex, e.g. {0x00, 0x1A, 0xFF} gives "00-1A-FF"; a
                // zero length gives an empty string.
                result.Add(new Neighbour(
                    entryIndex, Ip((uint)Marshal.ReadInt32(row, 16)),
                    string.Join("-", mac.Select(b => b.ToString("X2"))), state));
            }
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(table);
        }
    }

    internal sealed record Route(
        string Destination, string Mask, string NextHop,
        int InterfaceIndex, int Type, int Protocol, int Metric);

    internal sealed record Neighbour(
        int InterfaceIndex, string Address, string Mac, string Type);

    /// <summary>
    /// Passing true asks the API to return the table sorted.
    /// </summary>
    [DllImport("iphlpapi.dll")]
    private static extern int GetIpForwardTable(
        nint table, ref int size, bool order);

    [DllImport("iphlpapi.dll")]
    private static extern int GetIpNetTable(
        nint table, ref int size, bool order);

    /// <summary>
    /// The DWORD is stored in network byte order, so reading it little-endian and handing it to
    /// IPAddress yields dotted form, e.g. 0x0100007F gives 127.0.0.1.
    /// </summary>
    private static string Ip(uint value) => new IPAddress(value).ToString();

    /// <summary>
    /// Allocates a buffer of size bytes and calls the API, retrying while it reports the buffer too
    /// small; on success the caller owns the returned buffer and must free it with FreeHGlobal.
    /// </summary>
    private static nint Table(Func<nint, int> call, ref int size)
    {
        for (var attempt = 0; attempt < 4; attempt++)
        {
            // At least 4 bytes so a zero size still leaves room for the row count.
            var buffer = Marshal.AllocHGlobal(Math.Max(size, 4));
            var result = call(buffer);
            if (result == 0)
            {
                return buffer;
            }
            Marshal.FreeHGlobal(buffer);
            // Error 122 means the table grew; the call has updated size, so the loop allocates
            // again, while any other code throws at once.
            if (result != 122) // ERROR_INSUFFICIENT_BUFFER
            {
                throw new Win32Exception(result);
            }
        }
        // Reached after four undersized attempts in a row.
        throw new Win32Exception(122);
    }

    #endregion

    #region PnP device enumeration

    /// <summary>
    /// Property codes passed to SetupDiGetDeviceRegistryProperty to select which device value to
    /// read.
    /// </summary>
    private const int SPDRP_DEVICEDESC = 0;
    private const int SPDRP_HARDWAREID = 1;
    private const int SPDRP_SERVICE = 4;
    private const int SPDRP_CLASS = 7;
    private const int SPDRP_MFG = 11;
    private const int SPDRP_FRIENDLYNAME = 12;
    private const int SPDRP_ENUMERATOR_NAME = 22;

    /// <summary>
    /// Vorhandene PnP-Geräte (POSIX-Aequivalent von <c>lspci</c>): Instanz-ID,
    /// Name, Klasse, Aufzählungsweg, Hersteller, Dienst, Hardware-IDs,
    /// Problem-Code und Lauf-Zustand.
    /// </summary>
    internal static List<PnpDevice> PresentDevices()
    {
        // A null enumerator with ALLCLASSES and PRESENT lists devices of every setup class that
        // are currently attached.
        var set = SetupDiGetClassDevs(
            IntPtr.Zero, null!, IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
        // -1 is INVALID_HANDLE_VALUE, the failure result of SetupDiGetClassDevs.
        if (set == new IntPtr(-1))
        {
            throw new Win32Exception();
        }
        var result = new List<PnpDevice>();
        try
        {
            var index = 0;
            for (; ;)
            {
                // Size must be set before every enumeration call or SetupDi rejects the structure.
                var data = new SP_DEVINFO_DATA
                {
                    Size = Marshal.SizeOf<SP_DEVINFO_DATA>(),
                };
                // Returns false once index passes the last device, which ends the loop; any other
                // failure ends it the same way.
                if (!SetupDiEnumDeviceInfo(set, index++, ref data))
                {
                    break;
                }
                // Capacity 512 bounds the instance ID; the call's result is not checked.
                var id = new StringBuilder(512);
                SetupDiGetDeviceInstanceId(set, ref data, id, id.Capacity, out _);
                // Prefers the friendly name, then the device description, then an empty string.
                var name = Property(set, ref data, SPDRP_FRIENDLYNAME).FirstOrDefault()
                    ?? Property(set, ref data, SPDRP_DEVICEDESC).FirstOrDefault()
                    ?? "";
                var problem = 0;
                var started = false;
                // A nonzero return leaves problem at 0 and started false.
                if (CM_Get_DevNode_Status(
                    out var status, out var prob, data.DevInst, 0) == 0)
                {
                    // The problem number counts only when DN_HAS_PROBLEM is set, e.g. status 0x408
                    // keeps prob and also marks the device started.
                    problem = (status & 0x400) != 0 ? prob : 0; // DN_HAS_PROBLEM
                    started = (status & 0x8) != 0;   // DN_STARTED
                }
                // Missing single-valued properties become empty strings, and only the first four
                // hardware IDs are kept.
                result.Add(new PnpDevice(
                    id.ToString(),
                    name,
                    Property(set, ref data, SPDRP_CLASS).FirstOrDefault() ?? "",
                    Property(set, ref data, SPDRP_ENUMERATOR_NAME).FirstOrDefault() ?? "",
                    Property(set, ref data, SPDRP_MFG).FirstOrDefault() ?? "",
                    Property(set, ref data, SPDRP_SERVICE).FirstOrDefault() ?? "",
                    Property(set, ref data, SPDRP_HARDWAREID).Take(4).ToArray(),
                    problem, started));
            }
        }
        finally
        {
            // Frees the device information list even if a property read throws.
            SetupDiDestroyDeviceInfoList(set);
        }
        return result;
    }

    /// <summary>
    /// Reads a string or multi-string registry property as an array; an absent or unreadable
    /// property gives an empty array, which callers turn into "" via FirstOrDefault.
    /// </summary>
    private static string[] Property(
        nint set, ref SP_DEVINFO_DATA data, int property)
    {
        // A null buffer of size 0 only reports the required byte count in needed.
        SetupDiGetDeviceRegistryProperty(
            set, ref data, property, out _, null!, 0, out var needed);
        if (needed <= 0)
        {
            return [];
        }
        var buffer = new byte[needed];
        // Decodes UTF-16 and splits on NUL with empty entries removed, so "A\0B\0\0" gives ["A",
        // "B"] and a single string's trailing NUL is dropped.
        return SetupDiGetDeviceRegistryProperty(
            set, ref data, property, out _, buffer, buffer.Length,
            out _)
            ? Encoding.Unicode.GetString(buffer).Split('\0',
                StringSplitOptions.RemoveEmptyEntries)
            : [];
    }

    /// <summary>
    /// Problem is 0 unless the node status flagged a problem; HardwareIds holds at most four
    /// entries.
    /// </summary>
    internal sealed record PnpDevice(
        string InstanceId, string Name, string Class, string Enumerator,
        string Manufacturer, string Service, string[] HardwareIds,
        int Problem, bool Started);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint SetupDiGetClassDevs(
        nint classGuid, string enumerator, nint parent, int flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(
        nint set, int index, ref SP_DEVINFO_DATA data);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceRegistryProperty(
        nint set, ref SP_DEVINFO_DATA data, int property, out int type,
        byte[] buffer, int size, out int required);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceInstanceId(
        nint set, ref SP_DEVINFO_DATA data, StringBuilder id, int size,
        out int required);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint set);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_DevNode_Status(
        out int status, out int problem, uint devInst, int flags);

    private const int DIGCF_PRESENT = 0x2;
    private const int DIGCF_ALLCLASSES = 0x4;

    /// <summary>
    /// The trailing nint makes the size 28 bytes on 32-bit and 32 on 64-bit; Marshal.SizeOf
    /// supplies the matching value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SP_DEVINFO_DATA
    {
        public int Size;
        public Guid ClassGuid;
        /// <summary>
        /// Device node handle passed to CM_Get_DevNode_Status.
        /// </summary>
        public uint DevInst;
        public nint Reserved;
    }

    #endregion

    #region Handle to path

    /// <summary>Kanonischer Pfad eines offenen Dateihandles.</summary>
    internal static string FinalPath(SafeFileHandle handle)
    {
        var buffer = new StringBuilder(1024);
        // Flags 0 request the normalized name with a drive-letter volume path.
        var length = GetFinalPathNameByHandle(handle, buffer, buffer.Capacity, 0);
        // A result at or above the capacity is the size the API needs, meaning the path did not
        // fit.
        if (length <= 0 || length >= buffer.Capacity)
        {
            throw new Win32Exception();
        }
        var absolute = buffer.ToString();
        // The UNC prefix is tested first because it also starts with \\?\; "\\?\UNC\srv\share\f"
        // becomes "\\srv\share\f" and "\\?\C:\dir" becomes "C:\dir".
        return absolute.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)
            ? @"\\" + absolute[8..]
            : absolute.StartsWith(@"\\?\", StringComparison.Ordinal)
                ? absolute[4..]
                : absolute;
    }

    /// <summary>Langform eines (möglicherweise kurzen) Windows-Pfads.</summary>
    internal static string LongPath(string path)
    {
        var buffer = new StringBuilder(1024);
        var length = GetLongPathName(path, buffer, buffer.Capacity);
        // On failure or a path longer than the buffer the input returns unchanged; otherwise short
        // components are expanded, e.g. C:\PROGRA~1 to C:\Program Files.
        return length <= 0 || length >= buffer.Capacity
            ? path
            : buffer.ToString();
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int GetFinalPathNameByHandle(
        SafeFileHandle file, StringBuilder path, int size, int flags);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int GetLongPathName(
        string shortPath, StringBuilder longPath, int size);

    #endregion

    #region Memory / DPAPI

    /// <summary>Physischer Speicher und davon verfügbar (POSIX-Aequivalent von <c>free</c>).</summary>
    internal static (ulong Total, ulong Available) Memory()
    {
        // Length must hold the structure size or GlobalMemoryStatusEx fails.
        var status = new MEMORYSTATUSEX
        {
            Length = Marshal.SizeOf<MEMORYSTATUSEX>(),
        };
        // Returns (0, 0) if the query fails; values are in bytes.
        return GlobalMemoryStatusEx(ref status)
            ? (status.Total, status.Available)
            : (0, 0);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status);

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        /// <summary>
        /// Load is the percentage of physical memory in use; the fields after it follow
        /// MEMORYSTATUSEX order.
        /// </summary>
        public int Length;
        public int Load;
        public ulong Total;
        public ulong Available;
        public ulong TotalPage;
        public ulong AvailablePage;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtended;
    }

    /// <summary>
    /// DPAPI auf Maschinenebene: schützt Bytes oder hebt den Schutz auf.
    /// </summary>
    internal static byte[] Dpapi(byte[] data, bool protect)
    {
        // Pins the array so its address stays fixed while native code reads it.
        var pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            var input = new DATA_BLOB
            {
                Size = data.Length,
                Data = pinned.AddrOfPinnedObject(),
            };
            // Protecting stores the description in the blob and ties it to the machine;
            // unprotecting needs only UI_FORBIDDEN, since the machine scope is recorded in the
            // blob itself.
            var ok = protect
                ? CryptProtectData(ref input, "Solnevik Remote", IntPtr.Zero, IntPtr.Zero,
                    IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN | CRYPTPROTECT_LOCAL_MACHINE,
                    out var output)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, out output);
            // Win32Exception picks up the last error set by the DPAPI call.
            if (!ok)
            {
                throw new Win32Exception();
            }
            // output.Data is copied into a managed array before the native buffer is freed, so the
            // returned bytes outlive it.
            try
            {
                var bytes = new byte[output.Size];
                Marshal.Copy(output.Data, bytes, 0, output.Size);
                return bytes;
            }
            finally
            {
                LocalFree(output.Data);
            }
        }
        finally
        {
            // Unpins the input array on every path, including a thrown Win32Exception.
            pinned.Free();
        }
    }

    #endregion
}
