// Stand-in for the WTS virtual channel API of a remote desktop session (wtsapi32): the RDP client is
// another program on another machine, so a dynamic channel opened by a plugin's name is joined, in
// this process, to a stand-in of that client plugin. A message written is handed to the plugin; what
// the plugin sends back is read in order, a message at a time.
using System.Collections.Generic;

namespace RemoteDesktop
{
    public static class WtsApi32
    {
        public const int WTS_CURRENT_SESSION = -1;
        public const int WTS_CHANNEL_OPTION_DYNAMIC = 1;

        private class Channel
        {
            public TerminalFileSystemClient2 Plugin;
            public readonly Queue<byte[]> ToServer = new Queue<byte[]>();
        }

        private static readonly Dictionary<uint, Channel> channels = new Dictionary<uint, Channel>();
        private static uint lastHandle;

        /// <summary>
        /// A handle to the channel of the client plugin with that name; 0 when no such plugin
        /// listens on the client.
        /// </summary>
        public static uint WTSVirtualChannelOpenEx(int sessionId, string virtualName, int flags)
        {
            if (virtualName != TerminalFileSystemClient2.ChannelName)
                return 0;
            lock (channels)
            {
                channels.Add(++lastHandle, new Channel { Plugin = new TerminalFileSystemClient2() });
                return lastHandle;
            }
        }

        public static bool WTSVirtualChannelWrite(uint handle, byte[] message)
        {
            lock (channels)
            {
                if (!channels.TryGetValue(handle, out var channel))
                    return false;
                foreach (var answer in channel.Plugin.OnDataReceived(message))
                    channel.ToServer.Enqueue(answer);
                return true;
            }
        }

        /// <summary>
        /// The next message from the client; false when there is none.
        /// </summary>
        public static bool WTSVirtualChannelRead(uint handle, out byte[] message)
        {
            lock (channels)
            {
                message = null;
                if (!channels.TryGetValue(handle, out var channel) || channel.ToServer.Count == 0)
                    return false;
                message = channel.ToServer.Dequeue();
                return true;
            }
        }

        public static bool WTSVirtualChannelClose(uint handle)
        {
            lock (channels)
                return channels.Remove(handle);
        }
    }
}
