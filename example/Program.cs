/*
 * Shows the device functions end to end. For each command-line path it builds a device record,
 * opens the device, prints its identity, strings, HID GUID and report round trips, and closes it.
 * It then sets the report lengths and IDs and prints the module fields, signals the stop events it
 * created, and adds an exit callback to the app domain's exit list.
 */
using System;

internal static unsafe class Program
{
    private static void Main(
        string[] args
    )
    {
        foreach (string path in args)
        {
            ShowDevice(path);
        }

        Module1.CYNORENHidSetInpCYNORENReportLength(64);
        Module1.CYNORENHidSetOFJCpCYNORENReportLength(65);
        Module1.CYNORENHidSetInpCYNORENReportID((char)1);
        Module1.CYNORENHidSetOFJCpCYNORENReportID((char)2);
        Console.WriteLine($"report lengths: input {Module1.bl}, output {Module1.bg}; report IDs: input {(int)Module1.bf}, output {(int)Module1.bj}");

        // Manual-reset events (second argument 1), created unsignaled, stay signaled for the
        // zero-timeout waits below, so a second stop call cannot be told apart from the first
        // here, unlike in DeviceTests.
        void* readEvent = Module1.CreateEventW(null, 1, 0, null);
        void* writeEvent = Module1.CreateEventW(null, 1, 0, null);
        Module1.bk = readEvent;
        Module1.be = writeEvent;
        Module1.CYNORENHidStopRead();
        Module1.CYNORENHidStopRead();
        Module1.CYNORENHidStopWrite();
        Module1.CYNORENHidStopWrite();
        Console.WriteLine($"read stopped: {Module1.WaitForSingleObject(readEvent, 0) == 0}; write stopped: {Module1.WaitForSingleObject(writeEvent, 0) == 0}");
        Module1.CloseHandle(readEvent);
        Module1.CloseHandle(writeEvent);

        // C# needs fixed to take the addresses of Module1's static fields, and _atexit_helper
        // updates the app domain list through them; SayGoodbye runs when that list is run.
        fixed (uint* size = &Module1.__exit_list_size_app_domain)
        fixed (void** end = &Module1.__onexitend_app_domain)
        fixed (void** begin = &Module1.__onexitbegin_app_domain)
        {
            Module1._atexit_helper(&SayGoodbye, size, end, begin);
        }
    }

    private static void SayGoodbye()
    {
        Console.WriteLine("exit callback: the process is exiting");
    }

    private static void ShowDevice(
        string path
    )
    {
        Console.WriteLine(path);
        // The device record holds the path, UTF-16 and NUL-terminated, from byte 14.
        byte* record = stackalloc byte[sizeof(_FJCHID_DEVICE)];
        char* devicePath = (char*)(record + 14);
        for (int i = 0; i < path.Length; i++)
        {
            devicePath[i] = path[i];
        }
        // The record is 534 bytes, so with the path at byte 14 there is room for 260 UTF-16 units:
        // at most 259 characters plus this NUL.
        devicePath[path.Length] = '\0';
        void* device = Module1.CYNORENHidOpen((_FJCHID_DEVICE*)record);
        // -1 is the failure value, which DeviceTests also gets for a null record and for a missing
        // file.
        if ((nint)device == -1)
        {
            Console.WriteLine("  open failed");
            return;
        }

        _HIDD_ATTRIBUTES attributes;
        Module1.CYNORENHidD_GetAttributes(device, &attributes);
        byte* fields = (byte*)&attributes;
        // Offsets 4, 6 and 8 are the vendor, product and version words of HIDD_ATTRIBUTES, after
        // its 4-byte size field.
        Console.WriteLine($"  vendor {*(ushort*)(fields + 4):X4}, product {*(ushort*)(fields + 6):X4}, version {*(ushort*)(fields + 8):X4}");

        char* text = stackalloc char[128];
        // 256 is the buffer length in bytes, which is 128 UTF-16 characters.
        Module1.CYNORENHidD_GetManufacturerString(device, text, 256);
        Console.WriteLine($"  manufacturer: {new string(text)}");
        Module1.CYNORENHidD_GetProductString(device, text, 256);
        Console.WriteLine($"  product: {new string(text)}");
        Module1.CYNORENHidD_GetSerialNumberString(device, text, 256);
        Console.WriteLine($"  serial number: {new string(text)}");
        Module1.CYNORENHidD_GetIndexedString(device, 2, text, 256);
        Console.WriteLine($"  string 2: {new string(text)}");

        _GUID guid;
        Module1.CYNORENHidD_GetHidGuid(&guid);
        Console.WriteLine($"  HID GUID: {Module1.FromGuidStruct(&guid)}");

        byte* report = stackalloc byte[] { 5, 0x11, 0x22, 0x33 };
        Module1.CYNORENHidD_SetFeature(device, report, 4);
        // Byte 0 keeps report ID 5, so the printout shows only what GetFeature returned for that
        // report.
        report[1] = report[2] = report[3] = 0;
        Module1.CYNORENHidD_GetFeature(device, report, 4);
        Console.WriteLine($"  feature report read back: {report[0]:X2} {report[1]:X2} {report[2]:X2} {report[3]:X2}");

        report[0] = 7;
        report[1] = 0xAA;
        Module1.CYNORENHidD_SetOutputReport(device, report, 2);
        report[1] = 0;
        Module1.CYNORENHidD_GetInputReport(device, report, 2);
        Console.WriteLine($"  output report read back as input: {report[0]:X2} {report[1]:X2}");

        uint buffers;
        Module1.CYNORENHidD_SetNumInputBuffers(device, 64);
        Module1.CYNORENHidD_GetNumInputBuffers(device, &buffers);
        Console.WriteLine($"  input buffers after setting 64: {buffers}");

        Module1.CYNORENHidClose(device);
    }
}
