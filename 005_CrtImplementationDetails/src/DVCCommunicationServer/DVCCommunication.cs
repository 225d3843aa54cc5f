using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DVCCommunicationServer
{
	[ComVisible(true)]
	[Guid("08FA5F14-4EF6-44AD-9E43-88278EF080A5")]
	public interface IDVCCommunication
	{
		void DVCCommunicationSetCLSID(string CLSID);

		byte[] VirtualChannelSendCommand(byte[] command, [MarshalAs(UnmanagedType.U1)] bool waitThread);
		string VirtualChannelSendCommandS(string commandS, [MarshalAs(UnmanagedType.U1)] bool waitThread);

		void GetRawDataPrepare();
		byte[] GetRawData();
		void SetRawData(byte[] data);
	}
	[ComVisible(true)]
	[ProgId("CALREBEX.DVCCommunication")]
	[Guid("18779BB5-CD69-40B8-ABF8-555DF75690CD")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComDefaultInterface(typeof(IDVCCommunication))]
	
	public partial class DVCCommunication : IDVCCommunication, IDisposable
	{
		#region DVCCommunication Ctor

		/// <summary>
		/// Sets the CLSID through the same path COM callers use after the parameterless
		/// constructor.
		/// </summary>
		public DVCCommunication(string CLSID)
		{
			  DVCCommunicationSetCLSID(CLSID);
		}
		
		/// <summary>
		/// COM activation needs a public parameterless constructor; the CLSID is then set by a
		/// separate call.
		/// </summary>
		public DVCCommunication()
		{
			// Empty
		}
		#endregion
	
		#region DVCCommunication Dtor

		private unsafe DVCSenderReader* DVC;	//Why not directly DVCSenderReader? Explaination below
												//Because if we directly use DVCSenderReader which inherits from the Shared Object,
												//there will be an error, since we need to call Delete operator along the way to release all the Lock in DVC.
												//In another word, Once DVCSenderReader auto destruct itself, the programme will crush.
												//As a result, we have to manually allocate/delete the memeory, so that
												//we can also guarantee when the DVC object will stop existing

		private string _CLSID;

		private unsafe void CloseChannel()
		{
			// Does nothing when DVC is already null, so repeated disposal never frees the same
			// memory twice.
			if (DVC != null)
			{
				// The channel handle is closed only when nonzero and then zeroed before the object
				// is freed.
				if (DVC->Channel != 0)
					Module1.CloseHandle((uint)DVC->Channel);
				DVC->Channel = 0;
				Module1.delete(DVC);
			}
			// Clearing the pointer after deletion keeps later calls from touching freed memory.
			DVC = null;
		}
		#endregion

		#region Virtual Channel
		public virtual string VirtualChannelSendCommandS(string commandS, [MarshalAs(UnmanagedType.U1)] bool waitThread)
		{
			// Text goes out as UTF-16 little-endian bytes, two per character, so "AB" becomes 4
			// bytes.
			byte[] command = Encoding.Unicode.GetBytes(commandS);
			byte[] result = VirtualChannelSendCommand(command, waitThread);
			// The reply is decoded as UTF-16 too, so the client must answer in that encoding; an
			// odd byte count leaves a trailing replacement character.
			return Encoding.Unicode.GetString(result);
		}
		#endregion

		#region IDisposable implementation
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// Native memory is released only on explicit disposal; with false nothing is freed.
			if(disposing)
				CloseChannel();
		}
		
		///<summary>
		///Public IDisposable implementation used to explicitly call the destructor mimicking the
		///  deterministic behaviour of a C++ dtor
		///</summary>
		public void Dispose()
		{
			Dispose(true);
			
			//  !!!WARNING DO NOT UNLESS YOU HAVE DEFINED A FINALIZER (DESTRUTOR) THAT DOES SOMETHING BUT
			//  JUST CALLS Dispose(false)
			GC.SuppressFinalize(this);
			
		}
		#endregion
	}
}
