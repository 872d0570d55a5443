/*
 * Declares a channel contract: bind it to a connection with options, send bytes on a given stream,
 * and enable, reset or pause it.
 */
using System.Collections.Generic;

namespace App.Streaming
{
interface IFrameChannel {
    bool Enabled
    {
        get; set;
    }

        void BindConnection(VALSANO.Reactor.IConnection connection, ChannelOptions options);
        VALSANO.Reactor.Client.ksFrameInfo GetFrameInfo();
        void SendBytes(StreamId stream, IList<byte> data);
        void SendBuffer(StreamId stream, byte[] data);
        void Reset();
        void SetPaused(bool immediate);

    }
}
