using System;
using System.IO;
using RemoteDesktop;

namespace DVCCommunicationServer
{
	/// <summary>
	/// The channel itself: opened by the plugin name the client registered, one message for a
	/// command and the next one for its reply; raw data moves as chunks, an empty chunk ending a
	/// download.
	/// </summary>
	public partial class DVCCommunication
	{
		/// <summary>
		/// Opens the dynamic channel of the client plugin with this name, closing one opened before.
		/// </summary>
		public unsafe void DVCCommunicationSetCLSID(string CLSID)
		{
			CloseChannel();
			_CLSID = CLSID;
			uint channel = WtsApi32.WTSVirtualChannelOpenEx(WtsApi32.WTS_CURRENT_SESSION, CLSID, WtsApi32.WTS_CHANNEL_OPTION_DYNAMIC);
			if (channel == 0)
				throw new IOException("Nie można otworzyć kanału " + CLSID + ".");
			DVC = Module1.New();
			DVC->Channel = (int)channel;
		}

		public virtual byte[] VirtualChannelSendCommand(byte[] command, bool waitThread)
		{
			Write(command);
			return Read();
		}

		/// <summary>
		/// Marks the start of a download: the chunks that follow are read by GetRawData.
		/// </summary>
		public unsafe void GetRawDataPrepare()
		{
			Handle();
			DVC->RawMode = 1;
		}

		/// <summary>
		/// The next chunk of a download; an empty one is its end.
		/// </summary>
		public unsafe byte[] GetRawData()
		{
			Handle();
			if (DVC->RawMode == 0)
				throw new InvalidOperationException("Przed GetRawData należy wywołać GetRawDataPrepare.");
			byte[] chunk = Read();
			if (chunk.Length == 0)
				DVC->RawMode = 0;
			return chunk;
		}

		public void SetRawData(byte[] data)
		{
			Write(data);
		}

		private unsafe uint Handle()
		{
			if (DVC == null || DVC->Channel == 0)
				throw new ObjectDisposedException("DVCCommunication", "Kanał " + _CLSID + " nie jest otwarty.");
			return (uint)DVC->Channel;
		}

		private void Write(byte[] message)
		{
			if (!WtsApi32.WTSVirtualChannelWrite(Handle(), message))
				throw new IOException("Nie można wysłać danych kanałem " + _CLSID + ".");
		}

		private byte[] Read()
		{
			byte[] message;
			if (!WtsApi32.WTSVirtualChannelRead(Handle(), out message))
				throw new IOException("Brak odpowiedzi w kanale " + _CLSID + ".");
			return message;
		}
	}
}
