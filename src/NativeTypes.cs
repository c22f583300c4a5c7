using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// Opaque native types, sized as the Windows types on 64-bit.

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct _GUID
{
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
[NativeCppClass]
internal struct _HIDD_ATTRIBUTES
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct _HIDD_CONFIGURATION
{
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
[NativeCppClass]
internal struct _HIDP_PREPARSED_DATA
{
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct _SECURITY_ATTRIBUTES
{
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
internal struct _OVERLAPPED
{
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
internal struct _SP_DEVINFO_DATA
{
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
internal struct _SP_DEVICE_INTERFACE_DATA
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct _SP_DEVICE_INTERFACE_DETAIL_DATA_W
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass]
internal struct HWND__
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct _EXCEPTION_POINTERS
{
}

// The device record: the device path, UTF-16 and NUL-terminated, starts at byte 14, with room for
// a Windows path (260 characters).
[StructLayout(LayoutKind.Sequential, Size = 534)]
[NativeCppClass]
internal struct _FJCHID_DEVICE
{
}

// The slot that holds a string's GCHandle value.
[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass]
internal struct ab
{
}

internal enum __scrt_native_startup_state
{
    __scrt_native_startup_state_uninitialized
}
