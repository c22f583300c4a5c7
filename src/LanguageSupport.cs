/*
 * Support types for loading and unloading the module: a progress state for each initialization
 * stage, the exceptions thrown when loading fails, and a per-domain singleton that collects unload
 * handlers and runs them when its AppDomain unloads or the process exits.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace b
{
    internal enum Progress
    {
        NotStarted,
        Started,
        Finished
    }

    // Holds the module's load message in the same 4-byte handle slot as ab.
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    [NativeCppClass]
    internal struct LanguageSupport
    {
    }

    internal class ModuleLoadException : Exception
    {
        internal ModuleLoadException(
            string message
        )
            : base(message)
        {
        }

        internal ModuleLoadException(
            string message,
            Exception innerException
        )
            : base(message, innerException)
        {
        }
    }

    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        internal ModuleLoadExceptionHandlerException(
            string message,
            Exception innerException,
            Exception nestedException
        )
            : base(message, innerException)
        {
            NestedException = nestedException;
        }

        internal Exception NestedException { get; }
    }

    internal class ModuleUninitializer
    {
        /// <summary>
        /// Creating the instance in the static initializer subscribes to both events the first time
        /// the class is used in a domain.
        /// </summary>
        internal static ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        // A stack, so that the handlers run newest first.
        private readonly Stack<EventHandler> handlers = new Stack<EventHandler>();

        private ModuleUninitializer()
        {
            AppDomain.CurrentDomain.DomainUnload += SingletonDomainUnload;
            AppDomain.CurrentDomain.ProcessExit += SingletonDomainUnload;
        }

        internal void AddHandler(
            EventHandler handler
        )
        {
            // The same lock guards adding and running, so a handler added from another thread
            // waits until a run ends.
            lock (handlers)
            {
                handlers.Push(handler);
            }
        }

        private void SingletonDomainUnload(
            object source,
            EventArgs arguments
        )
        {
            lock (handlers)
            {
                // Handlers are enumerated, not popped, so they stay registered and run again if
                // both events are raised.
                foreach (EventHandler handler in handlers)
                {
                    handler(source, arguments);
                }
            }
        }
    }

    internal class ThisModule
    {
    }
}
