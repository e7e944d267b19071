/*
 * Keeps a process-wide stack of cleanup handlers and runs them when the application domain unloads
 * or the process exits. The static constructor creates the lock and then the single instance,
 * whose constructor subscribes one method to both AppDomain events. AddHandler prepares each
 * delegate for constrained execution and pushes it under the lock. On either event,
 * SingletonDomainUnload walks the stack under the same lock and calls every handler with the
 * event's source and arguments. Because Stack enumerates from the top, handlers run in reverse
 * order of registration.
 */
using System;
using System.Collections;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Threading;

namespace RuntimeSupport
{
    // ModuleUninitializer
    internal class ModuleUninitializer : Stack
    {
        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            // Monitor.Enter sets this only once the lock is actually held, so the finally block
            // releases the lock only in that case.
            bool lockTaken = false;
            
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {             
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(ModuleUninitializer.@lock, ref lockTaken);
                
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ModuleUninitializer.@lock);
                }                        
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            // The lock is created before the instance, so it already exists by the time any caller
            // can reach AddHandler.
            ModuleUninitializer.@lock = new object();
            ModuleUninitializer._ModuleUninitializer = new ModuleUninitializer();
        }
        
        private static object @lock;
        internal static ModuleUninitializer _ModuleUninitializer;
        
        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler eventHandler = new EventHandler(this.SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += eventHandler;            
            AppDomain.CurrentDomain.ProcessExit += eventHandler;
        }

        [PrePrepareMethod]
        [SecurityCritical]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            IEnumerator enumerator;
            bool lockTaken = false;
            
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                // Holding the lock for the whole walk means an AddHandler call on another thread
                // waits until every handler has run.
                Monitor.Enter(ModuleUninitializer.@lock, ref lockTaken);
                
                enumerator = this.GetEnumerator();
                try
                {
                    // An exception from a handler ends the loop and the later handlers do not run;
                    // the finally blocks still dispose the enumerator and release the lock.
                    while (enumerator.MoveNext())
                    {
                       ((EventHandler)enumerator.Current)(source, arguments);
                    }
                }
                finally
                {
                    IDisposable disposable = enumerator as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ModuleUninitializer.@lock);
                }
            }
        }
    }
}
