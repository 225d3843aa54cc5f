/*
 * Keeps a lock-guarded stack of event handlers and runs them when the application domain unloads
 * or the process exits. The static constructor creates one shared instance, whose constructor
 * subscribes to both events. AddHandler prepares each handler and pushes it under the shared lock,
 * and the unload callback takes the same lock and invokes every stacked handler. The file also
 * declares an exception type with a serialization constructor.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;

namespace CrtImplementationDetails
{
	internal class ModuleUninitializer : Stack
	{		
		[SecuritySafeCritical]
		internal void AddHandler(EventHandler handler)
		{
			bool lockTaken = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				Monitor.Enter(@lock, ref lockTaken);
				// Prepares the handler ahead of time so it can run inside the constrained region
				// at unload.
				RuntimeHelpers.PrepareDelegate(handler);
				base.Push(handler);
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
			// The lock is created before the shared instance, so it exists whenever AddHandler is
			// reached through that instance.
			ModuleUninitializer.@lock = new object();
			ModuleUninitializer._ModuleUninitializer = new ModuleUninitializer();
		}
		
		private static object @lock;
		internal static ModuleUninitializer _ModuleUninitializer;
		
		[SecuritySafeCritical]
		private ModuleUninitializer()
		{
			EventHandler handler = SingletonDomainUnload;
			AppDomain.CurrentDomain.DomainUnload +=  handler;
			AppDomain.CurrentDomain.ProcessExit +=  handler;
		}
		
		[PrePrepareMethod, SecurityCritical]
		private void SingletonDomainUnload(object source, EventArgs arguments)
		{
			bool lockTaken = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				Monitor.Enter(@lock, ref lockTaken);
				IEnumerator enumerator = base.GetEnumerator();
				try
				{
					// A Stack enumerates from the top, so the most recently added handler runs
					// first.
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

	[Serializable]
	internal class OpenMPWithMultipleAppdomainsException : Exception
	{
		/// <summary>
		/// Lets the exception be rebuilt from serialized data.
		/// </summary>
		protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
		
		public OpenMPWithMultipleAppdomainsException()
		{
		}
	}
}
