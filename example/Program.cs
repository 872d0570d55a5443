// Does the engine's part: launches a room through the web API at WEB_ADDRESS, lists the rooms and
// joins the first one listed, updates about 60 times a second for a few seconds, prints what the
// room reports, holds axis 0 for a second to move its avatar, then leaves.
using System;
using System.Linq;
using System.Threading;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;

/// <summary>
/// Moves the avatar along X at twice the value of axis 0, as the stand-in server does.
/// </summary>
public class AxisController : ksPlayerController
{
	public override uint Type { get { return 1; } }
	public override void RegisterInputs(ksInputRegistrar registrar) { registrar.RegisterAxes(0); }
	public override void Initialize() { }
	public override void Update() { RigidBody.Velocity = new ksVector3(Input.GetAxis(0) * 2f, 0f, 0f); }
}

public static class Program
{
	public static int Main(string[] args)
	{
		ksReactor.Service.SetEntryPoint(args.Length > 0 ? args[0] : "http://127.0.0.1:8080", "");
		ksReactor.Service.LaunchServer("example-service", "example-account", "example-image", "1.0", "example@localhost", "example");
		ksRoomInfo roomInfo = null;
		// The list is asked for again every half second until the launched room shows in it.
		for (int i = 0; i < 300 && roomInfo == null; i++)
		{
			if (i % 30 == 0)
			{
				ksReactor.Service.GetRooms("example-service", "example-account", "example-image", "1.0", rooms => {
					if (rooms == null || rooms.Count == 0 || roomInfo != null)
					{
						return;
					}
					foreach (ksRoomInfo listed in rooms)
					{
						Console.WriteLine("Room " + listed.Id + " (scene " + listed.Scene + ", " + listed.Type + ") at " + listed.Host + ":" + listed.Port);
					}
					roomInfo = rooms[0];
				});
			}
			Update();
		}
		if (roomInfo == null)
		{
			Console.WriteLine("No room was listed.");
			return 1;
		}

		ksReactor.RegisterPlayerController(typeof(AxisController));
		ksRoom room = new ksRoom(roomInfo);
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
			ksEntity avatar = room.Entities.FirstOrDefault(entity => entity.PlayerController != null);
			if (avatar == null)
			{
				continue;
			}
			if (i == 60)
			{
				avatar.ShowServerGhost(true);
				ksReactor.SetAxis(0, 1f);
			}
			if (i == 120)
			{
				ksReactor.SetAxis(0, 0f);
			}
			if (i >= 60 && i % 10 == 0 && avatar.ServerGhost != null)
			{
				Console.WriteLine("Avatar at x = " + avatar.Position.X.ToString("0.00") + " on the client, " + avatar.ServerGhost.Position.X.ToString("0.00") + " on the server");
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
