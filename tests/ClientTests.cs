/*
 * Integration tests, run with xUnit, that join a client ksRoom to a RoomServer started through
 * RoomHarness and check connecting, the server clock, leaving, a server that stops and connections
 * that are refused. Each test makes its own harness in a using block, so it is disposed when the
 * test ends. The tests step the client with harness.Pump or harness.PumpUntil and assert that
 * PumpUntil returns true, meaning the awaited condition came about. Connect results are read back
 * from the harness's Connects and CustomStatuses lists, where index 0 is the first join made in
 * that test.
 */
using System.IO;
using ReactorServer;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;
using Xunit;

public class ConnectTests {
	[Fact]
	public void JoinRoomConnectsAndFollowsTheServerClock() {
		using (RoomHarness harness = new RoomHarness()) {
			ksRoom room = harness.Join(harness.StartServer());
			Assert.True(harness.PumpUntil(() => harness.Connects.Count > 0));
			Assert.Equal(ksBaseRoom.ConnectStatus.CONNECTED, harness.Connects[0]);
			Assert.True(room.IsConnected);
			Assert.True(harness.PumpUntil(() => room.Time.Frame > 0));
			ulong frame = room.Time.Frame;
			Assert.True(harness.PumpUntil(() => room.Time.Frame > frame + 5));
			Assert.True(room.Time.GameTime > 0);
			Assert.True(harness.PumpUntil(() => room.RPCLatency > 0));
			Assert.True(room.Latency >= 0);
		}
	}

	[Fact]
	public void LeaveRoomDisconnectsOnceAndTheServiceDropsTheRoom() {
		using (RoomHarness harness = new RoomHarness()) {
			RoomServer server = harness.StartServer();
			ksRoom room = harness.Join(server);
			room.SetSmoothingData(RoomServer.STEP_PROPERTY, SmoothingData.Types.LINEAR_FLOAT);
			Assert.True(harness.PumpUntil(() => room.IsConnected && room.Properties.Contains(RoomServer.STEP_PROPERTY)));
			int disconnects = 0;
			room.OnDisconnect += status => {
				disconnects++;
				Assert.Equal(ksBaseRoom.DisconnectStatus.ABORTED, status);
			};
			ksReactor.Service.LeaveRoom(room);
			harness.Pump(200);
			Assert.Equal(1, disconnects);
			Assert.False(room.IsConnected);
			// A dropped room can be joined again, and its smoothed property is smoothed again.
			Assert.True(ksReactor.Service.JoinRoom(room));
			Assert.True(harness.PumpUntil(() => room.IsConnected && room.Properties.Contains(RoomServer.STEP_PROPERTY)));
			Assert.True(room.PropertySync.Push(RoomServer.STEP_PROPERTY, 1f));
		}
	}

	[Fact]
	public void AServerThatStopsDisconnectsWithAFailure() {
		using (RoomHarness harness = new RoomHarness()) {
			RoomServer server = harness.StartServer();
			ksRoom room = harness.Join(server);
			Assert.True(harness.PumpUntil(() => room.IsConnected));
			ksBaseRoom.DisconnectStatus? result = null;
			room.OnDisconnect += status => result = status;
			server.Stop();
			Assert.True(harness.PumpUntil(() => result != null));
			Assert.NotEqual(ksBaseRoom.DisconnectStatus.ABORTED, result.Value);
			Assert.False(room.IsConnected);
		}
	}

	[Fact]
	public void JoinRoomRefusesNullAndRoomsAlreadyConnected() {
		using (RoomHarness harness = new RoomHarness()) {
			Assert.False(ksReactor.Service.JoinRoom(null));
			Assert.Contains("Could not connect.  Room is null.", harness.Warnings);
			ksRoom room = harness.Join(harness.StartServer());
			Assert.True(harness.PumpUntil(() => room.IsConnected));
			Assert.False(ksReactor.Service.JoinRoom(room));
		}
	}

	[Fact]
	public void APortWithNoServerIsRefused() {
		// The free port is taken before the harness exists, and no server is started on it, so the
		// join must end with REFUSED rather than time out unanswered.
		int port = WebServer.FreePort();
		using (RoomHarness harness = new RoomHarness()) {
			harness.Join(port);
			Assert.True(harness.PumpUntil(() => harness.Connects.Count > 0));
			Assert.Equal(ksBaseRoom.ConnectStatus.REFUSED, harness.Connects[0]);
		}
	}

	[Fact]
	public void AServerAtItsLimitRefusesAuthentication() {
		using (RoomHarness harness = new RoomHarness()) {
			RoomServer server = harness.StartServer(limit: 1);
			ksRoom first = harness.Join(server);
			Assert.True(harness.PumpUntil(() => first.IsConnected));
			harness.Join(server);
			Assert.True(harness.PumpUntil(() => harness.Connects.Count > 1));
			Assert.Equal(ksBaseRoom.ConnectStatus.AUTH_ERR_CONNECTION_LIMIT, harness.Connects[1]);
			Assert.Equal(1u, harness.CustomStatuses[1]);
		}
	}

	[Fact]
	public void AModelTheServerDoesNotHoldIsRefused() {
		string model = Path.GetTempFileName();
		File.WriteAllBytes(model, new byte[] { 1, 2, 3 });
		using (RoomHarness harness = new RoomHarness()) {
			ksRoom room = harness.Join(harness.StartServer(model));
			Assert.True(harness.PumpUntil(() => harness.Connects.Count > 0));
			Assert.Equal(ksBaseRoom.ConnectStatus.REFUSED, harness.Connects[0]);
			Assert.False(room.IsConnected);
		}
		File.Delete(model);
	}
}
