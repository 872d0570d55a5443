namespace App.Streaming
{
  /// <summary>
  /// Called on the connection's read thread with each whole message received.
  /// </summary>
  internal delegate void FrameHandler(StreamId stream, byte[] payload);

  /// <summary>
  /// What a frame channel needs from its owner when it is bound to a connection.
  /// </summary>
  internal class ChannelOptions
  {
    public FrameHandler FrameHandler;
  }
}
