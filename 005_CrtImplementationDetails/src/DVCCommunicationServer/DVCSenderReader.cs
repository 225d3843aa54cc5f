using System.Runtime.InteropServices;

namespace DVCCommunicationServer
{
	/// <summary>
	/// The unmanaged state of one open channel, allocated and freed by DVCCommunication. The first
	/// int is the channel handle (CloseChannel() reads and zeroes it there); RawMode is set by
	/// GetRawDataPrepare while a download's chunks are read.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct DVCSenderReader
	{
		public int Channel;
		public int RawMode;
	}
}
