/*
 * Keeps a process-wide stack of EventHandler callbacks and runs them when the application domain
 * unloads or the process exits. A static constructor creates the single ModuleUninitializer, and
 * its constructor hooks SingletonDomainUnload to both events. AddHandler pushes callbacks onto the
 * stack, and the unload method walks the stack, so the newest handler runs first. Both paths take
 * the same static lock, so a registration cannot interleave with the unload loop.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Threading;

namespace RuntimeSupport
{
   #region ModuleUninitializer
      internal class ModuleUninitializer: System.Collections.Stack
      {
         /// <summary>
         /// Shared by AddHandler and SingletonDomainUnload. It is static, so a single lock guards
         /// the stack.
         /// </summary>
         private static Object @lock = new Object();

         internal static ModuleUninitializer _ModuleUninitializer;

         [SecuritySafeCritical]
         internal void AddHandler(EventHandler handler)
         {
            bool lockTaken = false;
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
               System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
               // The ref overload sets lockTaken only once the lock is held, so the finally block
               // exits only a lock that was actually acquired.
               Monitor.Enter(@lock, ref lockTaken);
               // Prepares the handler ahead of time so it can be invoked inside the constrained
               // region at unload.
               RuntimeHelpers.PrepareDelegate(handler);
               this.Push(handler);
            }
            finally
            {
               if (lockTaken)
               {
                  Monitor.Exit(@lock);
               }
            }

         }

         [SecurityCritical]
         static ModuleUninitializer()
         {
            ModuleUninitializer._ModuleUninitializer = new ModuleUninitializer();
         }

         [SecuritySafeCritical]
         private ModuleUninitializer()
         {
            EventHandler invoker = new EventHandler(this.SingletonDomainUnload);
            // The same delegate is attached to both events, so registered handlers run whether the
            // domain unloads or the process ends.
            AppDomain.CurrentDomain.DomainUnload += invoker;
            AppDomain.CurrentDomain.ProcessExit += invoker;
         }

         [SecurityCritical, PrePrepareMethod]
         private void SingletonDomainUnload(object source, EventArgs arguments)
         {
            bool lockTaken = false;
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
               System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
               Monitor.Enter(@lock, ref lockTaken);
               // Stack enumeration yields the most recently pushed item first. Handlers added as A
               // then B therefore run as B then A.
               IEnumerator enumerator = this.GetEnumerator();
               try
               {
                  while (enumerator.MoveNext())
                  {
                     ((EventHandler)enumerator.Current).Invoke(source, arguments);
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
                  Monitor.Exit(@lock);
               }
            }
         }
      }

   #endregion


   #region class OpenMPWithMultipleAppdomainsException
      [Serializable]
      internal class OpenMPWithMultipleAppdomainsException : Exception
      {
         /// <summary>
         /// Serialization constructor, used when a serialized instance of this exception is
         /// rebuilt.
         /// </summary>
         protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
         {
         }

         public OpenMPWithMultipleAppdomainsException()
         {
         }
      }
   #endregion

}
