/*
 * Tests the device functions on a device whose path is a temporary file of key=value lines, from
 * which the identity, strings and physical descriptor are read. xUnit builds a new instance for
 * each test, so each test opens a fresh file in the constructor and closes and deletes it in
 * Dispose. Open copies the path into a device record the same way the example program does.
 */
using System;
using System.IO;
using Xunit;

public unsafe class DeviceTests : IDisposable
{
    private readonly string path = Path.GetTempFileName();

    private readonly void* device;

    public DeviceTests()
    {
        // Identity words are hex, strings are plain text, and the physical descriptor is
        // space-separated hex bytes.
        File.WriteAllText(path, "vendor_id=0x1234\nproduct_id=0x5678\nversion=0x0210\nmanufacturer=Maker\nproduct=Gadget\nserial=S-1\nphysical=0a 0b\n");
        device = Open(path);
    }

    public void Dispose()
    {
        Module1.CYNORENHidClose(device);
        File.Delete(path);
    }

    private static void* Open(
        string devicePath
    )
    {
        byte* record = stackalloc byte[sizeof(_FJCHID_DEVICE)];
        char* pathInRecord = (char*)(record + 14);
        for (int i = 0; i < devicePath.Length; i++)
        {
            pathInRecord[i] = devicePath[i];
        }
        pathInRecord[devicePath.Length] = '\0';
        return Module1.CYNORENHidOpen((_FJCHID_DEVICE*)record);
    }

    [Fact]
    public void OpenAndClose()
    {
        // A null record, the -1 value and a path that does not exist all give -1 instead of a
        // device.
        Assert.Equal(-1, (nint)Module1.CYNORENHidOpen(null));
        Assert.Equal(-1, (nint)Module1.CYNORENHidOpen((_FJCHID_DEVICE*)-1));
        Assert.Equal(-1, (nint)Open(path + ".missing"));
        void* other = Open(path);
        Assert.NotEqual(-1, (nint)other);
        Assert.NotEqual(0, Module1.CYNORENHidClose(other));
        Assert.Equal(1, Module1.CYNORENHidClose((void*)-1));
    }

    [Fact]
    public void IdentityComesFromTheDeviceFile()
    {
        _HIDD_ATTRIBUTES attributes;
        Assert.NotEqual(0, Module1.CYNORENHidD_GetAttributes(device, &attributes));
        byte* fields = (byte*)&attributes;
        // Offsets 4, 6 and 8 skip the 4-byte size field; the expected words are the file's
        // vendor_id, product_id and version.
        Assert.Equal(new ushort[] { 0x1234, 0x5678, 0x0210 }, new[] { *(ushort*)(fields + 4), *(ushort*)(fields + 6), *(ushort*)(fields + 8) });

        char* text = stackalloc char[64];
        Assert.NotEqual(0, Module1.CYNORENHidD_GetManufacturerString(device, text, 128));
        Assert.Equal("Maker", new string(text));
        Assert.NotEqual(0, Module1.CYNORENHidD_GetProductString(device, text, 128));
        Assert.Equal("Gadget", new string(text));
        Assert.NotEqual(0, Module1.CYNORENHidD_GetSerialNumberString(device, text, 128));
        Assert.Equal("S-1", new string(text));
        // Index 1 gives the manufacturer string; index 4 has no string and returns 0.
        Assert.NotEqual(0, Module1.CYNORENHidD_GetIndexedString(device, 1, text, 128));
        Assert.Equal("Maker", new string(text));
        Assert.Equal(0, Module1.CYNORENHidD_GetIndexedString(device, 4, text, 128));

        byte* descriptor = stackalloc byte[8];
        Assert.NotEqual(0, Module1.CYNORENHidD_GetPhysicalDescriptor(device, descriptor, 8));
        Assert.Equal(new byte[] { 0x0a, 0x0b }, new[] { descriptor[0], descriptor[1] });
        Assert.Equal(0, Module1.CYNORENHidD_GetMsGenreDescriptor(device, descriptor, 8));

        _GUID guid;
        Module1.CYNORENHidD_GetHidGuid(&guid);
        Assert.Equal(new Guid("4D1E55B2-F16F-11CF-88CB-001111000030"), Module1.FromGuidStruct(&guid));
    }

    [Fact]
    public void ReportsGoToTheDeviceAndBack()
    {
        byte* report = stackalloc byte[] { 5, 1, 2 };
        Assert.NotEqual(0, Module1.CYNORENHidD_SetFeature(device, report, 3));
        report[1] = report[2] = 0;
        Assert.NotEqual(0, Module1.CYNORENHidD_GetFeature(device, report, 3));
        Assert.Equal(new byte[] { 5, 1, 2 }, new[] { report[0], report[1], report[2] });
        report[0] = 6;
        // Feature reports are kept by the report ID in the first byte: ID 5 was set and ID 6 was
        // not, so reading 6 fails.
        Assert.Equal(0, Module1.CYNORENHidD_GetFeature(device, report, 3));

        report[0] = 7;
        report[1] = 9;
        Assert.NotEqual(0, Module1.CYNORENHidD_SetOutputReport(device, report, 2));
        report[1] = 0;
        Assert.NotEqual(0, Module1.CYNORENHidD_GetInputReport(device, report, 2));
        // The data byte 9 sent with output report 7 comes back as input report 7.
        Assert.Equal(9, report[1]);
        Assert.NotEqual(0, Module1.CYNORENHidD_FlushQueue(device));
        // After FlushQueue the queued input report is gone, so the next read fails.
        Assert.Equal(0, Module1.CYNORENHidD_GetInputReport(device, report, 2));
    }

    [Fact]
    public void SettingsAreKeptPerDevice()
    {
        uint buffers;
        // One input buffer is rejected and ten are accepted; the getter then returns the value
        // last accepted.
        Assert.Equal(0, Module1.CYNORENHidD_SetNumInputBuffers(device, 1));
        Assert.NotEqual(0, Module1.CYNORENHidD_SetNumInputBuffers(device, 10));
        Assert.NotEqual(0, Module1.CYNORENHidD_GetNumInputBuffers(device, &buffers));
        Assert.Equal(10U, buffers);

        _HIDD_CONFIGURATION configuration;
        _HIDD_CONFIGURATION readBack;
        uint size = (uint)sizeof(_HIDD_CONFIGURATION);
        *(uint*)((byte*)&configuration + 12) = 4096;
        Assert.NotEqual(0, Module1.CYNORENHidD_SetConfiguration(device, &configuration, size));
        Assert.NotEqual(0, Module1.CYNORENHidD_GetConfiguration(device, &readBack, size));
        Assert.Equal(4096U, *(uint*)((byte*)&readBack + 12));
        // A size one byte short of the 16-byte structure makes the getter fail.
        Assert.Equal(0, Module1.CYNORENHidD_GetConfiguration(device, &readBack, size - 1));

        _HIDP_PREPARSED_DATA* preparsed;
        Assert.NotEqual(0, Module1.CYNORENHidD_GetPreparsedData(device, &preparsed));
        Assert.NotEqual(0, Module1.CYNORENHidD_FreePreparsedData(preparsed));
        Assert.Equal(0, Module1.CYNORENHidD_FreePreparsedData(null));
    }

    [Fact]
    public void StopReadAndStopWriteSignalTheirEventOnce()
    {
        // Auto-reset events, so that a second signal would show in a second wait.
        void* readEvent = Module1.CreateEventW(null, 0, 0, null);
        void* writeEvent = Module1.CreateEventW(null, 0, 0, null);
        Module1.bk = readEvent;
        Module1.be = writeEvent;
        for (int i = 0; i < 2; i++)
        {
            Module1.CYNORENHidStopRead();
            Module1.CYNORENHidStopWrite();
            // 0 is WAIT_OBJECT_0 and 258 is WAIT_TIMEOUT: the first wait finds each event signaled
            // and resets it, so a timeout in the second round shows the repeated stop call did not
            // signal again.
            uint expected = i == 0 ? 0U : 258U;
            Assert.Equal(expected, Module1.WaitForSingleObject(readEvent, 0));
            Assert.Equal(expected, Module1.WaitForSingleObject(writeEvent, 0));
        }
        Module1.CloseHandle(readEvent);
        Module1.CloseHandle(writeEvent);

        Module1.bk = null;
        Module1.be = null;
        // With the slots null the stop calls must not fail, and they leave the slots null.
        Module1.CYNORENHidStopRead();
        Module1.CYNORENHidStopWrite();
        Assert.True(Module1.bk == null && Module1.be == null);
    }
}
