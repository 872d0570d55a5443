using System.Collections.Generic;

namespace App.Streaming
{
/// <summary>
/// Contract for a frame channel bound to a server connection; callers enable, pause, send and reset
/// it.
/// </summary>
interface IFrameChannel {
    bool Enabled
    {
        get; set;
    }

        void BindConnection(VALSANO.Reactor.IConnection p0, ChannelOptions p1);
        VALSANO.Reactor.Client.ksFrameInfo GetFrameInfo();
        /// <summary>
        /// Two send overloads take a list or a raw array for the same stream.
        /// </summary>
        void SendBytes(StreamId p0, IList<byte> p1);
        void SendBuffer(StreamId p0, byte[] p1);
        void Reset();
        void SetPaused(bool p0);

    }
}
