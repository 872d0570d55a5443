using System;
using System.Collections.Generic;
using System.Threading;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;

namespace App.Streaming
{
  /// <summary>
  /// Frames messages over a connection. Each message is a 4-byte little-endian payload length, a
  /// stream id byte and the payload. Sent messages are queued and written together by Reset;
  /// received ones are handed whole to the options' frame handler.
  /// </summary>
  internal class PacketChannel : IFrameChannel
  {
    public const int HEADER_SIZE = 5;

    private IConnection m_connection;
    private ChannelOptions m_options;
    private List<byte> m_queue = new List<byte>();
    private byte[] m_header = new byte[HEADER_SIZE];
    private StreamId m_stream;
    private volatile int m_frameSize;
    private volatile int m_frameReceived;
    private bool m_enabled = true;

    public bool Enabled
    {
      get { return m_enabled; }
      set { m_enabled = value; }
    }

    public void BindConnection(IConnection connection, ChannelOptions options)
    {
      m_connection = connection;
      m_options = options;
      ReadHeader();
    }

    /// <summary>
    /// The size of the message being read and how much of it has arrived.
    /// </summary>
    public ksFrameInfo GetFrameInfo()
    {
      return new ksFrameInfo(m_frameSize, m_frameReceived);
    }

    public void SendBytes(StreamId stream, IList<byte> data)
    {
      if (!m_enabled)
      {
        return;
      }
      lock (m_queue)
      {
        AppendMessage(m_queue, stream, data);
      }
    }

    /// <summary>
    /// Appends one framed message to the buffer: its length, its stream id and the data.
    /// </summary>
    internal static void AppendMessage(List<byte> buffer, StreamId stream, IList<byte> data)
    {
      buffer.AddRange(BitConverter.GetBytes((uint)data.Count));
      buffer.Add((byte)stream);
      buffer.AddRange(data);
    }

    public void SendBuffer(StreamId stream, byte[] data)
    {
      SendBytes(stream, data);
    }

    /// <summary>
    /// Writes every queued message as one write.
    /// </summary>
    public void Reset()
    {
      byte[] data;
      lock (m_queue)
      {
        if (m_queue.Count == 0 || m_connection == null)
        {
          return;
        }
        data = m_queue.ToArray();
        m_queue.Clear();
      }
      m_connection.Write(data, null);
    }

    /// <summary>
    /// Ends the connection; unless immediate, what was written is sent first.
    /// </summary>
    public void SetPaused(bool immediate)
    {
      m_enabled = false;
      if (m_connection != null)
      {
        m_connection.Disconnect(immediate);
      }
    }

    private void ReadHeader()
    {
      m_connection.Read(m_header, HEADER_SIZE, OnHeader);
    }

    private void OnHeader(uint size)
    {
      m_stream = (StreamId)m_header[4];
      m_frameReceived = 0;
      m_frameSize = (int)BitConverter.ToUInt32(m_header, 0);
      byte[] payload = new byte[m_frameSize];
      if (m_frameSize == 0)
      {
        Deliver(payload);
      }
      else
      {
        m_connection.Read(payload, m_frameSize, received => Deliver(payload));
      }
    }

    private void Deliver(byte[] payload)
    {
      m_frameReceived = m_frameSize;
      try
      {
        m_options.FrameHandler(m_stream, payload);
      }
      catch (Exception e) when (!(e is ThreadAbortException))
      {
        ksLog.Error(this, "Error handling message " + m_stream, e);
      }
      ReadHeader();
    }
  }
}
