// Does the engine's part: joins the room on HOST PORT, updates about 60 times a second for a few
// seconds, prints what the room reports, then leaves.
using System;
using System.Threading;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;

public static class Program
{
	public static int Main(string[] args)
	{
		string host = args.Length > 0 ? args[0] : "localhost";
		ushort port = args.Length > 1 ? ushort.Parse(args[1]) : (ushort)8000;
		ksRoom room = new ksRoom(new ksRoomInfo(host, port));
		bool connected = false;
		room.OnDisconnect += status => Console.WriteLine("Disconnected: " + status);
		room.OnPlayerJoin += player => Console.WriteLine("Player " + player.Id + " joined: " + player.Properties[0]);
		room.OnPlayerLeave += player => Console.WriteLine("Player " + player.Id + " left");
		room.OnSpawnEntity += entity => Console.WriteLine("Entity " + entity.Id + " of type " + entity.Type + " spawned at " + entity.Position);
		room.OnPropertyChange[0] += (oldValue, newValue) => Console.WriteLine("Players in the room: " + oldValue + " -> " + newValue);
		room.RegisterRPC(1, arguments => Console.WriteLine("RPC 1 came back with " + arguments[0]));
		ksReactor.Service.JoinRoom(room, ksBaseRoom.Protocol.TCP, (status, customStatus) => {
			Console.WriteLine("Connect status: " + status + " (" + customStatus + ")");
			connected = status == ksBaseRoom.ConnectStatus.CONNECTED;
			if (connected)
			{
				room.CallRPC(1, "hello");
			}
		}, "example");

		for (int i = 0; i < 180; i++)
		{
			Update();
			if (connected && i % 30 == 0)
			{
				Console.WriteLine("Frame " + room.Time.Frame + ", latency " + room.Latency + " ms, RPC latency " + room.RPCLatency + " ms");
			}
		}

		ksReactor.Service.LeaveRoom(room);
		for (int i = 0; i < 10; i++)
		{
			Update();
		}
		return connected ? 0 : 1;
	}

	static void Update()
	{
		ksReactor.Update(1f / 60f);
		Thread.Sleep(16);
	}
}
