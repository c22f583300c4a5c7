/*
 * Starts the module in each AppDomain and runs its exit lists. The class constructor brackets the
 * start with a language support slot. dr runs the process stage and then the domain stage, marking
 * progress around each and first storing in the slot the message to throw if that stage fails.
 * Each exit list keeps its begin and end encoded, and _exit_callback_helper calls its callbacks
 * newest first.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
    internal static ushort bl;

    internal static ushort bg;

    internal static char bf;

    internal static char bj;

    internal static unsafe void* bk;

    internal static unsafe void* be;

    internal static int bt;

    internal static bool bq;

    internal static bool bs;

    internal static bool ca;

    internal static bool bw;

    internal static unsafe void* ck;

    internal static unsafe void* co;

    internal static uint cl;

    // No native DllMain call is under way.
    internal static uint __scrt_native_dllmain_reason = uint.MaxValue;

    internal static __scrt_native_startup_state __scrt_current_native_startup_state;

    // Mono runs a module initializer in the first AppDomain that loads the assembly only, so the
    // start is in the class constructor, which runs in each domain.
    static unsafe Module1()
    {
        b.LanguageSupport languageSupport;
        ConstructLanguageSupport(&languageSupport);
        // The finally destroys the slot even if Initialize throws; the exception then leaves the
        // class constructor as a TypeInitializationException.
        try
        {
            Initialize(&languageSupport);
        }
        finally
        {
            DestroyLanguageSupport(&languageSupport);
        }
    }

    /// <summary>
    /// RunClassConstructor runs the class constructor at most once per domain, so this call at
    /// assembly load does not repeat it.
    /// </summary>
    [ModuleInitializer]
    internal static void LoadModule()
    {
        RuntimeHelpers.RunClassConstructor(typeof(Module1).TypeHandle);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool cy()
    {
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool cz()
    {
        return false;
    }

    // Managed code has no way into the default domain from another one, so the callback runs here.
    internal static unsafe void dc()
    {
        EmptyDomainCallback(null);
    }

    internal static unsafe void dr(
        b.LanguageSupport* p0
    )
    {
        isDefaultDomain = AppDomain.CurrentDomain.IsDefaultAppDomain();
        // A non-default domain first has the default domain initialized, when
        // IsInitializationNeeded asks for it.
        if (!isDefaultDomain && IsInitializationNeeded())
        {
            InitializeDefaultAppDomain(p0);
        }
        SetHandleString((ab*)p0, "The C++ module failed to load during process initialization.\n");
        initializedPerProcess = b.Progress.Started;
        if (cy() && !bs)
        {
            // Zero from _initatexit_m means failure, reported with the message stored just above.
            if (_initatexit_m() == 0)
            {
                ThrowModuleLoadException(GetHandleString((ab*)p0));
            }
            // bs is set only after success, and cy() always returns true, so the process stage
            // runs until it has once succeeded in this domain.
            bs = true;
        }
        initializedPerProcess = b.Progress.Finished;
        SetHandleString((ab*)p0, "The C++ module failed to load during appdomain initialization.\n");
        initializedPerAppDomain = b.Progress.Started;
        _initatexit_app_domain();
        initializedPerAppDomain = b.Progress.Finished;
        initialized = 1;
        bq = true;
        InitializeUninitializer(p0);
    }

    internal static unsafe void du()
    {
        if (cy() || cz())
        {
            UninitializeDefaultDomain(null);
        }
    }

    internal static unsafe void eg(
        object p0
    )
    {
        // A normal GCHandle keeps the object alive until ei frees it; only its IntPtr value is
        // stored.
        lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(p0)).ToPointer();
    }

    internal static object eh()
    {
        ValueType handle = GetLockHandle();
        return handle != null ? ((GCHandle)handle).Target : null;
    }

    internal static unsafe void ei()
    {
        ((GCHandle)GetLockHandle()).Free();
        lockHandle = null;
    }

    [SecurityCritical]
    internal static unsafe void _app_exit_callback()
    {
        _exit_callback_helper(ref __exit_list_size_app_domain, ref __onexitend_app_domain, ref __onexitbegin_app_domain);
    }

    [SecurityCritical]
    internal static unsafe void _exit_callback()
    {
        // ck, co and cl hold the process list in the same begin, end and size roles as the app
        // domain fields above.
        _exit_callback_helper(ref cl, ref co, ref ck);
    }

    // Calls the entries that _atexit_helper stored, newest first, then frees the list and drops
    // the lock reference taken when it was set up.
    internal static unsafe void _exit_callback_helper(
        ref uint exitListSize,
        ref void* onexitend,
        ref void* onexitbegin
    )
    {
        // A null begin means no callbacks are stored or the list has already run, since the fields
        // are cleared below.
        if (onexitbegin == null)
        {
            return;
        }
        void** begin = (void**)DecodePointer(onexitbegin);
        void** end = (void**)DecodePointer(onexitend);
        // With three entries at begin[0..2], end starts at begin + 3; the loop calls begin[2],
        // begin[1] and begin[0], then stops when end drops below begin.
        while (--end >= begin)
        {
            ((delegate*<void>)*end)();
        }
        Marshal.FreeHGlobal(new IntPtr(begin));
        onexitbegin = null;
        onexitend = null;
        exitListSize = 0;
        ReleaseLock();
    }
}

namespace System.Runtime.CompilerServices
{
    // net48 lacks the attribute that the compiler looks for.
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
