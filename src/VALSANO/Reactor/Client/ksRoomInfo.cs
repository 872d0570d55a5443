namespace VALSANO.Reactor.Client
{
	/// <summary>
	/// Describes a room: its id, the host and port of its server, its scene and room type.
	/// </summary>
	public class ksRoomInfo
	{
		public uint Id;
		public string Host = "localhost";
		public ushort Port;
		public string Scene = "";
		public string Type = "";

		public ksRoomInfo()
		{
		}

		public ksRoomInfo(string host, ushort port)
		{
			Host = host;
			Port = port;
		}
	}
}
