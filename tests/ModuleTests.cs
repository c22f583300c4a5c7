/*
 * Tests module startup, the exit lists, the lock's reference count and method-token resolution.
 * Tests that unload or release state work in a fresh AppDomain, which has its own copy of
 * Module1's static fields, so the test domain's lists and lock stay intact. Data crosses the
 * domain boundary through SetData and GetData.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

public unsafe class ModuleTests
{
    // Where the exit callbacks in the test's own AppDomain write the order they ran in: a count,
    // then one letter for each call.
    private static byte* log;

    [Fact]
    public void LoadingTheAssemblyInitializesTheModule()
    {
        Assert.True(Module1.IsInitialized());
        Assert.Equal(b.Progress.Finished, Module1.initializedPerProcess);
        Assert.Equal(b.Progress.Finished, Module1.initializedPerAppDomain);
    }

    [Fact]
    public void ExitCallbacksRunNewestFirstOnceWhenTheirDomainUnloads()
    {
        IntPtr buffer = Marshal.AllocHGlobal(64);
        // Byte 0 of the unmanaged buffer is the count, started at zero. The buffer is shared
        // across domains because only its address is passed.
        Marshal.WriteByte(buffer, 0);
        AppDomain domain = AppDomain.CreateDomain("exit lists", null, AppDomain.CurrentDomain.SetupInformation);
        domain.SetData("log", buffer);
        domain.DoCallBack(RegisterExitCallbacks);
        AppDomain.Unload(domain);
        // 42 callbacks are expected, 40 on the domain list and 2 on the process list, so the count
        // and the letters fit in the 64-byte buffer.
        string ran = Marshal.PtrToStringAnsi(buffer + 1, Marshal.ReadByte(buffer));
        Marshal.FreeHGlobal(buffer);
        // The domain's list first, past its first 32 slots, then the process list.
        Assert.Equal("C" + new string('B', 38) + "A" + "ED", ran);
    }

    private static void RegisterExitCallbacks()
    {
        // log is a static field, so it must be set in the child domain, where the callbacks run.
        log = (byte*)((IntPtr)AppDomain.CurrentDomain.GetData("log")).ToPointer();
        fixed (uint* size = &Module1.__exit_list_size_app_domain)
        fixed (void** end = &Module1.__onexitend_app_domain)
        fixed (void** begin = &Module1.__onexitbegin_app_domain)
        {
            // A null callback is refused with -1 and is not stored.
            Assert.Equal(-1, Module1._atexit_helper(null, size, end, begin));
            Assert.Equal(0, Module1._atexit_helper(&First, size, end, begin));
            for (int i = 0; i < 38; i++)
            {
                Assert.Equal(0, Module1._atexit_helper(&Middle, size, end, begin));
            }
            Assert.Equal(0, Module1._atexit_helper(&Last, size, end, begin));
        }
        fixed (uint* size = &Module1.cl)
        fixed (void** end = &Module1.co)
        fixed (void** begin = &Module1.ck)
        {
            Assert.Equal(0, Module1._atexit_helper(&ProcessFirst, size, end, begin));
            Assert.Equal(0, Module1._atexit_helper(&ProcessLast, size, end, begin));
        }
    }

    private static void Record(char letter)
    {
        // The count is incremented first, so the first letter lands at byte 1.
        log[++log[0]] = (byte)letter;
    }

    private static void First() => Record('A');

    private static void Middle() => Record('B');

    private static void Last() => Record('C');

    private static void ProcessFirst() => Record('D');

    private static void ProcessLast() => Record('E');

    [Fact]
    public void TheLockWorksUntilItsLastReferenceIsReleased()
    {
        AppDomain domain = AppDomain.CreateDomain("lock", null, AppDomain.CurrentDomain.SetupInformation);
        domain.DoCallBack(ReleaseLockReferences);
        string seen = (string)domain.GetData("seen");
        AppDomain.Unload(domain);
        // The two exit lists hold a reference each.
        Assert.Equal("TrueTrue TrueTrue FalseFalse", seen);
    }

    private static void ReleaseLockReferences()
    {
        // With two references held, one release leaves the lock usable, and the second makes both
        // TryEnterLock and TryExitLock return false.
        string seen = $"{Module1.TryEnterLock()}{Module1.TryExitLock()}";
        Module1.ReleaseLock();
        seen += $" {Module1.TryEnterLock()}{Module1.TryExitLock()}";
        Module1.ReleaseLock();
        seen += $" {Module1.TryEnterLock()}{Module1.TryExitLock()}";
        AppDomain.CurrentDomain.SetData("seen", seen);
    }

    [Fact]
    public void AMethodTokenResolvesToAPointerThatCallsTheMethod()
    {
        int token = typeof(Module1).GetMethod("GetThisModuleHandle", BindingFlags.Static | BindingFlags.NonPublic).MetadataToken;
        // The metadata token of GetThisModuleHandle is passed in place of a pointer, and
        // ResolveMethodPointer turns it into a callable function pointer.
        var method = (delegate*<ModuleHandle>)Module1.ResolveMethodPointer((delegate*<void*>)token);
        Assert.Equal(typeof(Module1).Module.ModuleHandle, method());
    }
}
