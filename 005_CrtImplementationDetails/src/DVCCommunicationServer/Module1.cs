using System;
using System.Runtime.InteropServices;
using RemoteDesktop;

namespace DVCCommunicationServer
{
	/// <summary>
	/// The module's native helpers: closing a channel handle and freeing a DVCSenderReader.
	/// </summary>
	internal static unsafe class Module1
	{
		public static bool CloseHandle(uint handle)
		{
			return WtsApi32.WTSVirtualChannelClose(handle);
		}

		public static DVCSenderReader* New()
		{
			var reader = (DVCSenderReader*)Marshal.AllocHGlobal(sizeof(DVCSenderReader));
			*reader = default(DVCSenderReader);
			return reader;
		}

		public static void delete(DVCSenderReader* reader)
		{
			Marshal.FreeHGlobal((IntPtr)reader);
		}
	}
}
