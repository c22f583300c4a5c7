/*
 * Wraps the Windows HID, SetupAPI and kernel32 calls used to open, query and signal a HID device,
 * and holds the startup and shutdown support for a mixed native and managed module. The HID
 * wrappers forward to hid.dll and widen its one-byte BOOLEAN result to int. Initialize stores a
 * failure message in a GCHandle kept in the LanguageSupport block, counts itself into bt, then
 * calls dr; on any exception it undoes that count through Cleanup and rethrows a
 * ModuleLoadException carrying the last stored message. DomainUnload, hooked up by
 * InitializeUninitializer, runs the exit callbacks once per domain. _atexit_helper appends
 * function pointers to an encoded begin/end array under a reference-counted lock, which
 * _initatexit_m or _initatexit_app_domain must set up first.
 */
using System;
using System.Diagnostics;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal partial class Module1
{
    /// <summary>
    /// FixedAddressValueType keeps each of these static fields at one address for its lifetime, so
    /// native code can hold a pointer to it; the progress fields here are only ever set back to
    /// NotStarted by the Reset methods below.
    /// </summary>
    [FixedAddressValueType]
    internal static b.Progress initializedVtables;

    /// <summary>
    /// DomainUnload swaps this to 1 with Interlocked.Exchange and continues only if the old value
    /// was 0, so the unload work runs at most once until ResetUninitialized clears it.
    /// </summary>
    [FixedAddressValueType]
    internal static int uninitialized;

    [FixedAddressValueType]
    internal static b.Progress initializedNative;

    /// <summary>
    /// DomainUnload does nothing while this is 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int initialized;

    [FixedAddressValueType]
    internal static b.Progress initializedPerProcess;

    [FixedAddressValueType]
    internal static bool isDefaultDomain;

    [FixedAddressValueType]
    internal static b.Progress initializedPerAppDomain;

    /// <summary>
    /// End of the app-domain exit list, stored encoded by EncodePointer; it equals the begin
    /// pointer while the list is empty.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe /* unmanaged */ void* __onexitend_app_domain;

    /// <summary>
    /// Raw value of a GCHandle; GetLockHandle turns it back into a handle, or returns null when
    /// this is null.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe /* unmanaged */ void* lockHandle;

    /// <summary>
    /// Counts AddLockReference calls not yet matched by RemoveLockReference; it restarts at 0
    /// whenever a new lock object is created.
    /// </summary>
    [FixedAddressValueType]
    internal static int lockRefCount;

    /// <summary>
    /// Capacity of the app-domain exit list in 4-byte slots, not bytes; _initatexit_app_domain
    /// starts it at 32.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    /// <summary>
    /// Start of the app-domain exit list, encoded; it must be decoded before it is used as an
    /// address.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe /* unmanaged */ void* __onexitbegin_app_domain;

    /// <summary>
    /// Reverses EncodePointer; the exit-list pointers are stored only in encoded form and pass
    /// through this before each use.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern /* unmanaged */ void* DecodePointer(
        /* void* */ void* _Ptr
    );

    /// <summary>
    /// Encodes a pointer for storage; the exit-list begin and end pointers are written back through
    /// this after every change.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    public unsafe static extern /* unmanaged */ void* EncodePointer(
        /* void* */ void* _Ptr
    );

    /// <summary>
    /// Native C runtime allocation with the cdecl convention, unlike the stdcall Win32 imports
    /// around it.
    /// </summary>
    [DllImport(
        "msvcrt.dll",
        EntryPoint = "malloc",
        CallingConvention = CallingConvention.Cdecl,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* malloc(
        /* uint */ uint p0
    );

    /// <summary>
    /// With SetLastError set, the runtime keeps the Win32 error code of each of these imports for
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport(
        "setupapi.dll",
        EntryPoint = "SetupDiGetDeviceInterfaceDetailW",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int SetupDiGetDeviceInterfaceDetailW(
        /* void* */ void* p0,
        /* _SP_DEVICE_INTERFACE_DATA* */ _SP_DEVICE_INTERFACE_DATA* p1,
        /* _SP_DEVICE_INTERFACE_DETAIL_DATA_W* */ _SP_DEVICE_INTERFACE_DETAIL_DATA_W*
            p2,
        /* uint */ uint p3,
        /* uint* */ uint* p4,
        /* _SP_DEVINFO_DATA* */ _SP_DEVINFO_DATA* p5
    );

    /// <summary>
    /// Returns a device information set handle for a class GUID such as the one from
    /// HidD_GetHidGuid; SetupDiDestroyDeviceInfoList releases it.
    /// </summary>
    [DllImport(
        "setupapi.dll",
        EntryPoint = "SetupDiGetClassDevsW",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* SetupDiGetClassDevsW(
        /* _GUID* */ _GUID* p0,
        /* char* */ char* p1,
        /* HWND__* */ HWND__* p2,
        /* uint */ uint p3
    );

    [DllImport(
        "KERNEL32.dll",
        EntryPoint = "lstrcmpW",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int lstrcmpW(
        /* char* */ char* p0,
        /* char* */ char* p1
    );

    /// <summary>
    /// Every hid.dll import returns the one-byte BOOLEAN type, hence byte rather than int here.
    /// </summary>
    [DllImport(
        "hid.dll",
        EntryPoint = "HidD_GetIndexedString",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe byte HidD_GetIndexedString(
        /* void* */ void* p0,
        /* uint */ uint p1,
        /* void* */ void* p2,
        /* uint */ uint p3
    );

    [DllImport(
        "msvcrt.dll",
        EntryPoint = "free",
        CallingConvention = CallingConvention.Cdecl,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void free(
        /* void* */ void* p0
    );

    /// <summary>
    /// Completes an overlapped ReadFile or WriteFile on a handle opened with FILE_FLAG_OVERLAPPED;
    /// the last argument chooses whether to wait.
    /// </summary>
    [DllImport(
        "KERNEL32.dll",
        EntryPoint = "GetOverlappedResult",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int GetOverlappedResult(
        /* void* */ void* p0,
        /* _OVERLAPPED* */ _OVERLAPPED* p1,
        /* uint* */ uint* p2,
        /* int */ int p3
    );

    [DllImport(
        "hid.dll",
        EntryPoint = "HidD_GetProductString",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe byte HidD_GetProductString(
        /* void* */ void* p0,
        /* void* */ void* p1,
        /* uint */ uint p2
    );

    /// <summary>
    /// Returns nonzero on success, zero on failure.
    /// </summary>
    [DllImport(
        "KERNEL32.dll",
        EntryPoint = "CloseHandle",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int CloseHandle(
        /* void* */ void* p0
    );

    /// <summary>
    /// Signals an event; CYNORENHidStopRead and CYNORENHidStopWrite use it to release whatever
    /// waits on that event.
    /// </summary>
    [DllImport(
        "KERNEL32.dll",
        EntryPoint = "SetEvent",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int SetEvent(
        /* void* */ void* p0
    );

    [DllImport(
        "hid.dll",
        EntryPoint = "HidD_GetAttributes",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe byte HidD_GetAttributes(
        /* void* */ void* p0,
        /* _HIDD_ATTRIBUTES* */ _HIDD_ATTRIBUTES* p1
    );

    [DllImport(
        "hid.dll",
        EntryPoint = "HidD_GetNumInputBuffers",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe byte HidD_GetNumInputBuffers(
        /* void* */ void* p0,
        /* uint* */ uint* p1
    );

    [DllImport(
        "KERNEL32.dll",
        EntryPoint = "GetLastError",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern /* uint */ uint GetLastError();

    [DllImport(
        "hid.dll",
        EntryPoint = "HidD_GetManufacturerString",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe byte HidD_GetManufacturerString(
        /* void* */ void* p0,
        /* void* */ void* p1,
        /* uint */ uint p2
    );

    /// <summary>
    /// Creates an event object, such as the one an OVERLAPPED structure needs for asynchronous
    /// reads and writes.
    /// </summary>
    [DllImport(
        "KERNEL32.dll",
        EntryPoint = "CreateEventW",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* CreateEventW(
        /* _SECURITY_ATTRIBUTES* */ _SECURITY_ATTRIBUTES* p0,
        /* int */ int p1,
        /* int */ int p2,
        /* char* */ char* p3
    );

    [DllImport(
        "hid.dll",
        EntryPoint = "HidD_GetConfiguration",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe byte HidD_GetConfiguration(
        /* void* */ void* p0,
        /* _HIDD_CONFIGURATION* */ _HIDD_CONFIGURATION* p1,
        /* uint */ uint p2
    );

    [DllImport(
        "hid.dll",
        EntryPoint = "HidD_GetMsGenreDescriptor",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe byte HidD_GetMsGenreDescriptor(
        /* void* */ void* p0,
        /* void* */ void* p1,
        /* uint */ uint p2
    );

    /// <summary>
    /// Opens a device path; CYNORENHidOpen passes the path, access, share and flag values.
    /// </summary>
    [DllImport(
        "KERNEL32.dll",
        EntryPoint = "CreateFileW",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* CreateFileW(
        /* char* */ char* p0,
        /* uint */ uint p1,
        /* uint */ uint p2,
        /* _SECURITY_ATTRIBUTES* */ _SECURITY_ATTRIBUTES* p3,
        /* uint */ uint p4,
        /* uint */ uint p5,
        /* void* */ void* p6
    );

    /// <summary>
    /// Waits on a handle for at most the given number of milliseconds.
    /// </summary>
    [DllImport(
        "KERNEL32.dll",
        EntryPoint = "WaitForSingleObject",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe /* uint */ uint WaitForSingleObject(
        /* void* */ void* p0,
        /* uint */ uint p1
    );

    [DllImport(
        "hid.dll",
        EntryPoint = "HidD_FlushQueue",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe byte HidD_FlushQueue(
        /* void* */ void* p0
    );

    [DllImport(
        "hid.dll",
        EntryPoint = "HidD_SetConfiguration",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe byte HidD_SetConfiguration(
        /* void* */ void* p0,
        /* _HIDD_CONFIGURATION* */ _HIDD_CONFIGURATION* p1,
        /* uint */ uint p2
    );

    [DllImport(
        "hid.dll",
        EntryPoint = "HidD_SetOutputReport",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe byte HidD_SetOutputReport(
        /* void* */ void* p0,
        /* void* */ void* p1,
        /* uint */ uint p2
    );

    /// <summary>
    /// Allocates parsed report-descriptor data that must later be released with
    /// HidD_FreePreparsedData.
    /// </summary>
    [DllImport(
        "hid.dll",
        EntryPoint = "HidD_GetPreparsedData",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe byte HidD_GetPreparsedData(
        /* void* */ void* p0,
        /* _HIDP_PREPARSED_DATA** */ _HIDP_PREPARSED_DATA** p1
    );

    [DllImport(
        "hid.dll",
        EntryPoint = "HidD_FreePreparsedData",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe byte HidD_FreePreparsedData(
        /* _HIDP_PREPARSED_DATA* */ _HIDP_PREPARSED_DATA* p0
    );

    [DllImport(
        "hid.dll",
        EntryPoint = "HidD_SetFeature",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe byte HidD_SetFeature(
        /* void* */ void* p0,
        /* void* */ void* p1,
        /* uint */ uint p2
    );

    [DllImport(
        "hid.dll",
        EntryPoint = "HidD_GetPhysicalDescriptor",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe byte HidD_GetPhysicalDescriptor(
        /* void* */ void* p0,
        /* void* */ void* p1,
        /* uint */ uint p2
    );

    /// <summary>
    /// Writes an output report; with an OVERLAPPED structure the call can return before the write
    /// completes.
    /// </summary>
    [DllImport(
        "KERNEL32.dll",
        EntryPoint = "WriteFile",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int WriteFile(
        /* void* */ void* p0,
        /* void* */ void* p1,
        /* uint */ uint p2,
        /* uint* */ uint* p3,
        /* _OVERLAPPED* */ _OVERLAPPED* p4
    );

    [DllImport(
        "KERNEL32.dll",
        EntryPoint = "lstrlenW",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int lstrlenW(
        /* char* */ char* p0
    );

    [DllImport(
        "hid.dll",
        EntryPoint = "HidD_GetFeature",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe byte HidD_GetFeature(
        /* void* */ void* p0,
        /* void* */ void* p1,
        /* uint */ uint p2
    );

    [DllImport(
        "hid.dll",
        EntryPoint = "HidD_SetNumInputBuffers",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe byte HidD_SetNumInputBuffers(
        /* void* */ void* p0,
        /* uint */ uint p1
    );

    /// <summary>
    /// Fills in the interface class GUID used to enumerate HID devices through SetupAPI.
    /// </summary>
    [DllImport(
        "hid.dll",
        EntryPoint = "HidD_GetHidGuid",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void HidD_GetHidGuid(
        /* _GUID* */ _GUID* p0
    );

    /// <summary>
    /// Enumerates interfaces one index at a time; a zero return ends the enumeration.
    /// </summary>
    [DllImport(
        "setupapi.dll",
        EntryPoint = "SetupDiEnumDeviceInterfaces",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int SetupDiEnumDeviceInterfaces(
        /* void* */ void* p0,
        /* _SP_DEVINFO_DATA* */ _SP_DEVINFO_DATA* p1,
        /* _GUID* */ _GUID* p2,
        /* uint */ uint p3,
        /* _SP_DEVICE_INTERFACE_DATA* */ _SP_DEVICE_INTERFACE_DATA* p4
    );

    [DllImport(
        "hid.dll",
        EntryPoint = "HidD_GetSerialNumberString",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe byte HidD_GetSerialNumberString(
        /* void* */ void* p0,
        /* void* */ void* p1,
        /* uint */ uint p2
    );

    [DllImport(
        "hid.dll",
        EntryPoint = "HidD_GetInputReport",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe byte HidD_GetInputReport(
        /* void* */ void* p0,
        /* void* */ void* p1,
        /* uint */ uint p2
    );

    [DllImport(
        "setupapi.dll",
        EntryPoint = "SetupDiDestroyDeviceInfoList",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int SetupDiDestroyDeviceInfoList(
        /* void* */ void* p0
    );

    /// <summary>
    /// Reads an input report, asynchronously when an OVERLAPPED structure is supplied.
    /// </summary>
    [DllImport(
        "KERNEL32.dll",
        EntryPoint = "ReadFile",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int ReadFile(
        /* void* */ void* p0,
        /* void* */ void* p1,
        /* uint */ uint p2,
        /* uint* */ uint* p3,
        /* _OVERLAPPED* */ _OVERLAPPED* p4
    );

    /// <summary>
    /// There is no DllImport here; MethodImplOptions.Unmanaged marks the body as native code inside
    /// this image.
    /// </summary>
    [MethodImpl(
        MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig
    )]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* _getFiberPtrId();

    /// <summary>
    /// Runs C runtime exit processing without ending the process; UninitializeDefaultDomain calls
    /// it only while bw is set.
    /// </summary>
    [DllImport(
        "msvcrt.dll",
        EntryPoint = "_cexit",
        CallingConvention = CallingConvention.Cdecl,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();

    [DllImport(
        "KERNEL32.dll",
        EntryPoint = "Sleep",
        CallingConvention = CallingConvention.StdCall,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(
        /* uint */ uint p0
    );

    [DllImport(
        "msvcrt.dll",
        EntryPoint = "abort",
        CallingConvention = CallingConvention.Cdecl,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void abort();

    /// <summary>
    /// Also native code within this image, as there is no DllImport.
    /// </summary>
    [MethodImpl(
        MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig
    )]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();

    /// <summary>
    /// Imported from the Visual C++ runtime library, which must be present next to the module when
    /// this is called.
    /// </summary>
    [DllImport(
        "vcruntime140.dll",
        EntryPoint = "__FrameUnwindFilter",
        CallingConvention = CallingConvention.Cdecl,
        SetLastError = true
    )]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int __FrameUnwindFilter(
        /* _EXCEPTION_POINTERS* */ _EXCEPTION_POINTERS* p0
    );

    /// <summary>
    /// Opens the device whose path is stored as a UTF-16 string at byte offset 14 of the
    /// _FJCHID_DEVICE block, returning the raw handle.
    /// </summary>
    internal static unsafe void* CYNORENHidOpen(
        _FJCHID_DEVICE* pDev
    )
    {
        // Starts as -1, the Win32 invalid-handle value, so a null or -1 device pointer yields that
        // value without any call.
        void* ptr = (void*)-1;
        if ((nint)pDev != -1 && pDev != null)
        {
            // 0xC0000000 asks for read and write access, share mode 3 allows other readers and
            // writers, disposition 3 opens only an existing device, and 0x40000000 requests
            // overlapped I/O, so reads and writes on this handle need an OVERLAPPED structure.
            ptr = CreateFileW((char*)((nint)pDev + 14), 3221225472U, 3U, null, 3U, 1073741824U, null);
            if ((nint)ptr == -1)
            {
                CloseHandle((void*)-1);
            }
        }
        // Callers must test for -1 rather than null, because a failed open returns -1.
        return ptr;
    }

    /// <summary>
    /// Reports success when there is nothing to close.
    /// </summary>
    internal static unsafe int CYNORENHidClose(
        void* hidHandle
    )
    {
        if ((nint)hidHandle != -1)
        {
            return CloseHandle(hidHandle);
        }
        // A handle of -1 counts as already closed, so 1 is returned without calling CloseHandle.
        return 1;
    }

    internal static void CYNORENHidSetInpCYNORENReportLength(
        ushort inLength
    )
    {
        bl = inLength;
    }

    internal static void CYNORENHidSetOFJCpCYNORENReportLength(
        ushort oCYNORENLength
    )
    {
        bg = oCYNORENLength;
    }

    /// <summary>
    /// MarshalAs U2 makes the char parameter cross the native boundary as a 16-bit unsigned value.
    /// </summary>
    internal static void CYNORENHidSetInpCYNORENReportID(
        [MarshalAs(UnmanagedType.U2)] char inReportID
    )
    {
        bf = inReportID;
    }

    internal static void CYNORENHidSetOFJCpCYNORENReportID(
        [MarshalAs(UnmanagedType.U2)] char oCYNORENReportID
    )
    {
        bj = oCYNORENReportID;
    }

    /// <summary>
    /// Passes bk to SetEvent unless it is null or -1, then sets it to -1, so a second call returns
    /// without signalling again.
    /// </summary>
    internal static unsafe void CYNORENHidStopRead()
    {
        if ((nint)bk != -1 && bk != null)
        {
            SetEvent(bk);
            bk = (void*)-1;
        }
    }

    /// <summary>
    /// Same pattern as CYNORENHidStopRead, applied to be.
    /// </summary>
    internal static unsafe void CYNORENHidStopWrite()
    {
        if ((nint)be != -1 && be != null)
        {
            SetEvent(be);
            be = (void*)-1;
        }
    }

    /// <summary>
    /// The hid.dll result byte is widened to int, so callers get nonzero for success and zero for
    /// failure, with the cause in the saved Win32 error.
    /// </summary>
    internal static unsafe int CYNORENHidD_GetAttributes(
        void* HidDeviceObject,
        _HIDD_ATTRIBUTES* Attributes
    )
    {
        return HidD_GetAttributes(HidDeviceObject, Attributes);
    }

    internal static unsafe void CYNORENHidD_GetHidGuid(
        _GUID* HidGuid
    )
    {
        HidD_GetHidGuid(HidGuid);
    }

    /// <summary>
    /// On success, *PreparsedData points at memory owned by hid.dll that must be handed back
    /// through CYNORENHidD_FreePreparsedData.
    /// </summary>
    internal static unsafe int CYNORENHidD_GetPreparsedData(
        void* HidDeviceObject,
        _HIDP_PREPARSED_DATA** PreparsedData
    )
    {
        return HidD_GetPreparsedData(HidDeviceObject, PreparsedData);
    }

    internal static unsafe int CYNORENHidD_FreePreparsedData(
        _HIDP_PREPARSED_DATA* PreparsedData
    )
    {
        return HidD_FreePreparsedData(PreparsedData);
    }

    internal static unsafe int CYNORENHidD_FlushQueue(
        void* HidDeviceObject
    )
    {
        return HidD_FlushQueue(HidDeviceObject);
    }

    /// <summary>
    /// ConfigurationLength is the byte size of the structure that Configuration points to.
    /// </summary>
    internal static unsafe int CYNORENHidD_GetConfiguration(
        void* HidDeviceObject,
        _HIDD_CONFIGURATION* Configuration,
        uint ConfigurationLength
    )
    {
        return HidD_GetConfiguration(HidDeviceObject, Configuration, ConfigurationLength);
    }

    internal static unsafe int CYNORENHidD_SetConfiguration(
        void* HidDeviceObject,
        _HIDD_CONFIGURATION* Configuration,
        uint ConfigurationLength
    )
    {
        return HidD_SetConfiguration(HidDeviceObject, Configuration, ConfigurationLength);
    }

    /// <summary>
    /// By HID convention the first buffer byte holds the report ID, and the length covers that byte
    /// as well as the report data.
    /// </summary>
    internal static unsafe int CYNORENHidD_GetFeature(
        void* HidDeviceObject,
        void* ReportBuffer,
        uint ReportBufferLength
    )
    {
        return HidD_GetFeature(HidDeviceObject, ReportBuffer, ReportBufferLength);
    }

    internal static unsafe int CYNORENHidD_SetFeature(
        void* HidDeviceObject,
        void* ReportBuffer,
        uint ReportBufferLength
    )
    {
        return HidD_SetFeature(HidDeviceObject, ReportBuffer, ReportBufferLength);
    }

    /// <summary>
    /// Fetches an input report directly from the device, bypassing the queue that ReadFile drains.
    /// </summary>
    internal static unsafe int CYNORENHidD_GetInputReport(
        void* HidDeviceObject,
        void* ReportBuffer,
        uint ReportBufferLength
    )
    {
        return HidD_GetInputReport(HidDeviceObject, ReportBuffer, ReportBufferLength);
    }

    internal static unsafe int CYNORENHidD_SetOutputReport(
        void* HidDeviceObject,
        void* ReportBuffer,
        uint ReportBufferLength
    )
    {
        return HidD_SetOutputReport(HidDeviceObject, ReportBuffer, ReportBufferLength);
    }

    /// <summary>
    /// Reports how many input reports the driver's ring buffer for this handle can hold.
    /// </summary>
    internal static unsafe int CYNORENHidD_GetNumInputBuffers(
        void* HidDeviceObject,
        uint* NumberBuffers
    )
    {
        return HidD_GetNumInputBuffers(HidDeviceObject, NumberBuffers);
    }

    internal static unsafe int CYNORENHidD_SetNumInputBuffers(
        void* HidDeviceObject,
        uint NumberBuffers
    )
    {
        return HidD_SetNumInputBuffers(HidDeviceObject, NumberBuffers);
    }

    internal static unsafe int CYNORENHidD_GetPhysicalDescriptor(
        void* HidDeviceObject,
        void* Buffer,
        uint BufferLength
    )
    {
        return HidD_GetPhysicalDescriptor(HidDeviceObject, Buffer, BufferLength);
    }

    internal static unsafe int CYNORENHidD_GetManufacturerString(
        void* HidDeviceObject,
        void* Buffer,
        uint BufferLength
    )
    {
        return HidD_GetManufacturerString(HidDeviceObject, Buffer, BufferLength);
    }

    internal static unsafe int CYNORENHidD_GetProductString(
        void* HidDeviceObject,
        void* Buffer,
        uint BufferLength
    )
    {
        return HidD_GetProductString(HidDeviceObject, Buffer, BufferLength);
    }

    /// <summary>
    /// StringIndex picks one of the device's string descriptors; the text comes back as UTF-16 in
    /// Buffer.
    /// </summary>
    internal static unsafe int CYNORENHidD_GetIndexedString(
        void* HidDeviceObject,
        uint StringIndex,
        void* Buffer,
        uint BufferLength
    )
    {
        return HidD_GetIndexedString(HidDeviceObject, StringIndex, Buffer, BufferLength);
    }

    internal static unsafe int CYNORENHidD_GetSerialNumberString(
        void* HidDeviceObject,
        void* Buffer,
        uint BufferLength
    )
    {
        return HidD_GetSerialNumberString(HidDeviceObject, Buffer, BufferLength);
    }

    internal static unsafe int CYNORENHidD_GetMsGenreDescriptor(
        void* HidDeviceObject,
        void* Buffer,
        uint BufferLength
    )
    {
        return HidD_GetMsGenreDescriptor(HidDeviceObject, Buffer, BufferLength);
    }

    /// <summary>
    /// Always throws, wrapping both the exception that stopped loading and the one that occurred
    /// during cleanup.
    /// </summary>
    internal static void ThrowNestedModuleLoadException(
        Exception innerException,
        Exception nestedException
    )
    {
        throw new b.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowModuleLoadException(
        string str
    )
    {
        throw new b.ModuleLoadException(str);
    }

    /// <summary>
    /// Always throws, keeping inner as the cause.
    /// </summary>
    internal static void ThrowModuleLoadException(
        string str,
        Exception inner
    )
    {
        throw new b.ModuleLoadException(str, inner);
    }

    /// <summary>
    /// Adds the handler to ModuleUninitializer, which is how DomainUnload gets registered.
    /// </summary>
    internal static void RegisterModuleUninitializer(
        EventHandler eventHandler
    )
    {
        b.ModuleUninitializer._ModuleUninitializer.AddHandler(eventHandler);
    }

    /// <summary>
    /// Rebuilds a System.Guid from the native GUID layout: a 4-byte Data1 at offset 0, 2-byte Data2
    /// and Data3 at offsets 4 and 6, then the 8 bytes of Data4 at offsets 8 to 15, each read in the
    /// machine's byte order.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe Guid FromGuidStruct(
        /* void* */ _GUID* p0
    )
    {
        return new Guid(*(uint*)p0, *(ushort*)((nint)p0 + 4), *(ushort*)((nint)p0 + 6), *(byte*)((nint)p0 + 8), *(byte*)((nint)p0 + 9), *(byte*)((nint)p0 + 10), *(byte*)((nint)p0 + 11), *(byte*)((nint)p0 + 12), *(byte*)((nint)p0 + 13), *(byte*)((nint)p0 + 14), *(byte*)((nint)p0 + 15));
    }

    /// <summary>
    /// Returns false when the stored reason is 0 or 1 and true for any larger value.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        return __scrt_native_dllmain_reason > 1U;
    }

    /// <summary>
    /// Ignores its argument and always returns 0.
    /// </summary>
    [SecuritySafeCritical]
    internal static /* int */ unsafe int EmptyDomainCallback(
        /* void* */ void* p0
    )
    {
        return 0;
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this is (cy() and not bs) or (cz() and not ca and
    /// the native startup state still uninitialized).
    /// </summary>
    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsInitializationNeeded()
    {
        return cy() && !bs || cz() && !ca && __scrt_current_native_startup_state == __scrt_native_startup_state.__scrt_native_startup_state_uninitialized;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsInitialized()
    {
        return bq;
    }

    internal static void ResetInitialized()
    {
        initialized = 0;
    }

    internal static void ResetUninitialized()
    {
        uninitialized = 0;
    }

    internal static void ResetIsDefaultDomain()
    {
        isDefaultDomain = false;
    }

    internal static void ResetInitializedPerAppDomain()
    {
        initializedPerAppDomain = b.Progress.NotStarted;
    }

    internal static void ResetInitializedPerProcess()
    {
        initializedPerProcess = b.Progress.NotStarted;
    }

    internal static void ResetInitializedVtables()
    {
        initializedVtables = b.Progress.NotStarted;
    }

    internal static void ResetInitializedNative()
    {
        initializedNative = b.Progress.NotStarted;
    }

    /// <summary>
    /// Sets the message first, so an exception from dc is reported with text naming this stage
    /// wherever GetHandleString is read afterwards.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe void InitializeDefaultAppDomain(
        b.LanguageSupport* p0
    )
    {
        SetHandleString((ab*)p0, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        dc();
    }

    /// <summary>
    /// Sets its stage message, then subscribes DomainUnload through RegisterModuleUninitializer.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void InitializeUninitializer(
        b.LanguageSupport* p0
    )
    {
        SetHandleString((ab*)p0, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(new EventHandler(DomainUnload));
    }

    [SecurityCritical]
    internal static void UninitializeAppDomain()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs _exit_callback and clears bs; only while bw is set does it also run _cexit, mark native
    /// startup uninitialized and clear bw, so a second pass skips _cexit. ca is cleared on every
    /// call, and the return value is always 0.
    /// </summary>
    [SecurityCritical]
    internal static /* int */ unsafe int UninitializeDefaultDomain(
        /* void* */ void* p0
    )
    {
        _exit_callback();
        bs = false;
        if (bw)
        {
            _cexit();
            __scrt_current_native_startup_state = __scrt_native_startup_state.__scrt_native_startup_state_uninitialized;
            bw = false;
        }
        ca = false;
        return 0;
    }

    /// <summary>
    /// PrePrepareMethod and the reliability contract let the runtime prepare this handler in
    /// advance, because it runs during domain unload.
    /// </summary>
    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    internal static void DomainUnload(
        object p0,
        EventArgs p1
    )
    {
        // Requires that initialized is set, and uses the exchange so that only the first call sees
        // 0 and continues.
        if (initialized != 0 && Interlocked.Exchange(ref uninitialized, 1) == 0)
        {
            // Example: if bt was 2 it drops to 1 and du is skipped; if bt was 1 it drops to 0 and
            // du runs after the app-domain callbacks.
            bool b = Interlocked.Decrement(ref bt) == 0;
            UninitializeAppDomain();
            if (b)
            {
                du();
            }
        }
    }

    /// <summary>
    /// Undoes the count that Initialize added; any exception here is rethrown together with the
    /// original failure, never on its own.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void Cleanup(
        b.LanguageSupport* p0,
        Exception innerException
    )
    {
        // Same sequence as in DomainUnload, but without the once-only guard, since Initialize
        // calls it only after counting itself.
        try
        {
            bool b = Interlocked.Decrement(ref bt) == 0;
            UninitializeAppDomain();
            if (b)
            {
                du();
            }
        }
        catch (Exception exception)
        {
            ThrowNestedModuleLoadException(innerException, exception);
        }
    }

    [SecurityCritical]
    internal static unsafe b.LanguageSupport* ConstructLanguageSupport(
        b.LanguageSupport* p0
    )
    {
        // Allocates the GCHandle that holds the failure message; this must happen before any
        // SetHandleString or GetHandleString on p0.
        AllocateHandle((ab*)p0);
        return p0;
    }

    [SecurityCritical]
    internal static unsafe void DestroyLanguageSupport(
        b.LanguageSupport* p0
    )
    {
        // Releases the message handle and zeroes the stored value.
        FreeHandle((ab*)p0);
    }

    /// <summary>
    /// Order matters: the message is set, then bt is counted, then dr runs; the catch uses flag to
    /// decide whether the count must be undone.
    /// </summary>
    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    internal static unsafe void Initialize(
        b.LanguageSupport* p0
    )
    {
        bool flag = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            SetHandleString((ab*)p0, "The C++ module failed to load.\n");
            // Code in the finally block of a constrained region cannot be interrupted by a thread
            // abort, so the increment of bt and the setting of flag happen together or not at all.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref bt);
                flag = true;
            }
            dr(p0);
        }
        catch (Exception exception)
        {
            if (flag)
            {
                // Only a counted attempt is uncounted; if the exception came before the increment,
                // Cleanup is skipped so bt is not decremented below its true value.
                Cleanup(p0, exception);
            }
            // The message is whatever SetHandleString stored last, so the exception names the
            // stage that was running, for example the default-domain or unload-registration text.
            ThrowModuleLoadException(GetHandleString((ab*)p0), exception);
        }
    }

    [SecuritySafeCritical]
    internal static unsafe string GetHandleString(
        ab* t
    )
    {
        // The GCHandle value is kept as a 32-bit int in the first bytes of the block.
        GCHandle handle = (GCHandle)new IntPtr(*(int*)t);
        return (string)handle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe ab* SetHandleString(
        ab* t,
        string str
    )
    {
        // Replaces the target of the existing handle, so no new handle is allocated and earlier
        // messages are simply overwritten.
        GCHandle handle = (GCHandle)new IntPtr(*(int*)t);
        handle.Target = str;
        return t;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeHandle(
        ab* t
    )
    {
        // After Free the handle must not be used again; zeroing the stored value leaves 0 behind
        // in place of a freed handle.
        GCHandle handle = (GCHandle)new IntPtr(*(int*)t);
        handle.Free();
        *(int*)t = 0;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe ab* AllocateHandle(
        ab* outPtr
    )
    {
        // Alloc(null) creates a normal handle with no target yet; its value is written into the
        // first 4 bytes of outPtr for the string methods to read.
        IntPtr num = (IntPtr)GCHandle.Alloc(null);
        *(int*)outPtr = (int)num.ToPointer();
        return outPtr;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe ValueType GetLockHandle()
    {
        // Boxes the handle rebuilt from lockHandle, or returns null when no handle is stored.
        return lockHandle != null ? (ValueType)(GCHandle)new IntPtr(lockHandle) : null;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void SetLockObject(
        object obj
    )
    {
        // Clears the raw handle before passing the new object to eg.
        lockHandle = null;
        eg(obj);
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLockInitialized()
    {
        // The lock counts as initialized whenever eh returns a non-null object.
        return eh() != null;
    }

    /// <summary>
    /// Example: the first call finds no lock, creates one and sets the count to 0, then raises it
    /// to 1; a second call only raises it to 2.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void AddLockReference()
    {
        if (!IsLockInitialized())
        {
            SetLockObject(new object());
            lockRefCount = 0;
        }
        lockRefCount++;
    }

    /// <summary>
    /// Calls ei when the last reference is released, for example when the count falls from 1 to 0.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void RemoveLockReference()
    {
        lockRefCount--;
        if (lockRefCount == 0)
        {
            ei();
        }
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void EnterLock()
    {
        // Locks on the object returned by eh, so it blocks until the monitor is free and must be
        // paired with ExitLock.
        Monitor.Enter(eh());
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void ExitLock()
    {
        Monitor.Exit(eh());
    }

    /// <summary>
    /// Returns false at once when no lock exists; otherwise it blocks until it holds the monitor
    /// and returns true.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryEnterLock()
    {
        bool b = false;
        if (IsLockInitialized())
        {
            EnterLock();
            b = true;
        }
        return b;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryExitLock()
    {
        bool b = false;
        if (IsLockInitialized())
        {
            ExitLock();
            b = true;
        }
        return b;
    }

    /// <summary>
    /// Adds a reference, creating the lock on the first call, and reports whether a lock object now
    /// exists.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool InitializeLock()
    {
        AddLockReference();
        return IsLockInitialized();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void ReleaseLock()
    {
        RemoveLockReference();
    }

    /// <summary>
    /// Appends func to an exit list whose begin and end are stored encoded and whose capacity is
    /// counted in 4-byte slots; it returns 0 once func is stored and -1 for a null func, a missing
    /// lock or a failed allocation.
    /// </summary>
    [SecurityCritical]
    internal static unsafe int _atexit_helper(
        /* void */ delegate*<void> func,
        /* uint* */ uint* __pexit_list_size,
        /* void ( __cdecl * const * __ponexitend_e )(void) */ void** __ponexitend_e,
        /* void ( __cdecl * const * __ponexitbegin_e )(void) */ void**
            __ponexitbegin_e
    )
    {
        delegate*<void> registered = null;
        if (func == null)
        {
            return -1;
        }
        if (TryEnterLock())
        {
            try
            {
                try
                {
                    // Both ends are decoded from their stored form before any pointer arithmetic.
                    void** begin = (void**)DecodePointer(*__ponexitbegin_e);
                    void** end = (void**)DecodePointer(*__ponexitend_e);
                    // used is in bytes; shifting it right by 2 gives the number of 4-byte slots
                    // already filled.
                    int used = (int)((nint)end - (nint)begin);
                    // Growth happens when the filled slots reach the capacity, for example 32
                    // filled slots against a capacity of 32.
                    if (*__pexit_list_size - 1 < ((uint)used >> 2))
                    {
                        try
                        {
                            // Growth is the current byte size capped at 2048: a capacity of 32
                            // gives 128 + 128 = 256 bytes and 64 slots, while 1024 slots give 4096
                            // + 2048 bytes and 1536 slots, so the list doubles up to 512 slots and
                            // then grows by 512 at a time.
                            uint bytes = *__pexit_list_size * 4;
                            uint growBytes = bytes < 2048U ? bytes : 2048U;
                            IntPtr block = Marshal.ReAllocHGlobal(new IntPtr(begin), new IntPtr((int)(bytes + growBytes)));
                            // The block may move, so end is rebuilt from the new base plus the
                            // saved byte offset instead of being kept.
                            end = (void**)((nint)block.ToPointer() + used);
                            begin = (void**)block.ToPointer();
                            uint count = *__pexit_list_size;
                            // Matches the byte cap above: 512 slots of 4 bytes are 2048 bytes.
                            uint growCount = 512U < count ? 512U : count;
                            *__pexit_list_size = count + growCount;
                        }
                        catch (OutOfMemoryException)
                        {
                            // If the large growth fails, it retries with only 8 extra bytes, and
                            // the size is raised by the 2 slots those 8 bytes hold.
                            IntPtr block = Marshal.ReAllocHGlobal(new IntPtr(begin), new IntPtr((int)(*__pexit_list_size * 4 + 8)));
                            // Adds the old end-to-begin distance to the new base, giving the same
                            // offset inside the moved block.
                            end = (void**)((nint)block.ToPointer() - (nint)begin + (nint)end);
                            begin = (void**)block.ToPointer();
                            *__pexit_list_size += 2;
                        }
                    }
                    *end = func;
                    // end advances one slot past the new entry, so begin to end always covers
                    // exactly the registered functions.
                    end++;
                    // Set only after the store succeeds; if the retry throws, this stays null and
                    // the method returns -1 with the stored pointers unchanged.
                    registered = func;
                    *__ponexitbegin_e = EncodePointer(begin);
                    *__ponexitend_e = EncodePointer(end);
                }
                catch (OutOfMemoryException)
                {
                }
            }
            finally
            {
                // Released in finally, so an exception cannot leave the monitor held.
                TryExitLock();
            }
        }
        // A non-null registered means func was stored and the encoded pointers were updated.
        return (registered == null) ? (-1) : 0;
    }

    /// <summary>
    /// 128 bytes give 32 slots of 4 bytes; begin and end start equal, which marks the list as
    /// empty.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_m()
    {
        int result = 0;
        // Returns 0 without allocating when no lock exists, so _atexit_helper will then refuse
        // every registration.
        if (InitializeLock())
        {
            IntPtr value = Marshal.AllocHGlobal(128);
            ck = EncodePointer(value.ToPointer());
            co = ck;
            cl = 32U;
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Returns 1 even when no lock exists, in which case the list is left unallocated.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe int _initatexit_app_domain()
    {
        if (InitializeLock())
        {
            IntPtr value = Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = EncodePointer(value.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32U;
        }
        return 1;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        // The module that defines b.ThisModule is the one whose metadata tokens
        // ResolveMethodPointer resolves.
        return typeof(b.ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// The argument is not a callable pointer but a method metadata token carried in a
    /// pointer-sized value; it is resolved in this module and the method's native entry point is
    /// returned.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe delegate*<void*> ResolveMethodPointer(
        delegate*<void*> methodToken
    )
    {
        ModuleHandle moduleHandle = GetThisModuleHandle();
        // The cast to int keeps only the low 32 bits, which is the full size of a metadata token.
        RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)methodToken);
        IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }
}
