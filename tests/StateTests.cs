/*
 * Tests a running RoomServer with one or two clients joined through RoomHarness. It covers player
 * join and leave events, entity spawning and movement, property change events with smoothing, RPC
 * round trips, and the server ghost. The last two classes test PropertySync and LinearPredictor
 * directly, without a network, by pushing values and server frames by hand and stepping them with
 * fixed times.
 */
using System.Collections.Generic;
using System.Linq;
using ReactorServer;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;
using Xunit;

public class StateTests {
	[Fact]
	public void TwoClientsSeeEachOtherJoinAndLeave() {
		using (RoomHarness harness = new RoomHarness()) {
			RoomServer server = harness.StartServer();
			// The "first" auth argument becomes the player's name property, which the assertions
			// below read.
			ksRoom first = harness.Join(server, "first");
			List<string> joined = new List<string>();
			List<string> left = new List<string>();
			List<uint> destroyed = new List<uint>();
			// Handlers are attached before any pumping, so the joining client still sees its own
			// join.
			first.OnPlayerJoin += player => joined.Add(player.Properties[RoomServer.NAME_PROPERTY].String);
			first.OnPlayerLeave += player => left.Add(player.Properties[RoomServer.NAME_PROPERTY].String);
			first.OnDestroyEntity += entity => { Assert.True(entity.IsDestroyed); destroyed.Add(entity.Id); };
			Assert.True(harness.PumpUntil(() => joined.Count == 1));
			ksRoom second = harness.Join(server, "second");
			// Waits until both clients know about both players.
			Assert.True(harness.PumpUntil(() => joined.Count == 2 && second.Players.Count == 2));
			Assert.Equal(new[] { "first", "second" }, joined);
			Assert.Equal("first", first.LocalPlayer.Properties[RoomServer.NAME_PROPERTY].String);
			Assert.Equal("second", second.LocalPlayer.Properties[RoomServer.NAME_PROPERTY].String);
			Assert.True(second.LocalPlayer.IsLocal);
			uint secondAvatar = RoomServer.AVATAR_ID_BASE + second.LocalPlayer.Id;
			// The first client must also receive the second player's avatar entity.
			Assert.True(harness.PumpUntil(() => first.GetEntity(secondAvatar) != null));

			// Leaving must fire the leave event on the first client and destroy the second
			// player's avatar there.
			ksReactor.Service.LeaveRoom(second);
			Assert.True(harness.PumpUntil(() => left.Count == 1));
			Assert.Equal("second", left[0]);
			Assert.True(harness.PumpUntil(() => destroyed.Contains(secondAvatar)));
			Assert.Single(first.Players);
		}
	}

	[Fact]
	public void EntitiesSpawnAndFollowTheServer() {
		using (RoomHarness harness = new RoomHarness()) {
			ksRoom room = harness.Join(harness.StartServer());
			List<ksEntity> spawned = new List<ksEntity>();
			room.OnSpawnEntity += entity => spawned.Add(entity);
			// Waits for three spawns, which include the two entities looked up below.
			Assert.True(harness.PumpUntil(() => spawned.Count == 3));
			ksEntity axis = room.GetEntity(RoomServer.AXIS_ENTITY);
			ksEntity extrapolated = room.GetEntity(RoomServer.EXTRAPOLATED_ENTITY);
			Assert.Equal("2", axis.Type);
			Assert.Equal("3", extrapolated.Type);
			Assert.Equal(1f, axis.Position.Y);
			Assert.Equal(2f, axis.Position.Z);

			// Both move forward between frames, then jump back at the end of the path.
			float x = axis.Position.X;
			float z = extrapolated.Position.Z;
			// Both entities must advance by more than half a unit between checks.
			Assert.True(harness.PumpUntil(() => axis.Position.X > x + 0.5f && extrapolated.Position.Z > z + 0.5f));
			Assert.Equal(1f, axis.Position.Y);
			float highest = 0f;
			// Tracks the highest X seen and succeeds only when X has passed 8 and then dropped
			// below 2, which is the jump back at the end of the path; this can take up to 6
			// seconds.
			Assert.True(harness.PumpUntil(() => {
				highest = System.Math.Max(highest, axis.Position.X);
				return highest > 8f && axis.Position.X < 2f;
			}, 6000));
			// The server sends the extrapolated position every fourth frame; the client moves it on
			// every frame in between.
			SyncObject server = room.GetObject(RoomServer.EXTRAPOLATED_ENTITY);
			HashSet<float> positions = new HashSet<float>();
			ulong firstFrame = room.Time.Frame;
			// At one send every four frames, 40 frames carry about 10 sent values, so more than 20
			// distinct ones shows the frames in between are filled in.
			harness.PumpUntil(() => { positions.Add(server.ServerState.Position.Z); return room.Time.Frame > firstFrame + 40; });
			Assert.True(positions.Count > 20, positions.Count + " positions");
		}
	}

	[Fact]
	public void PropertiesArriveWithChangeEvents() {
		using (RoomHarness harness = new RoomHarness()) {
			RoomServer server = harness.StartServer();
			ksRoom room = harness.Join(server);
			List<KeyValuePair<int, int>> counts = new List<KeyValuePair<int, int>>();
			// Subscribed before pumping, so the first change from 0 to 1 for this player is
			// caught.
			room.OnPropertyChange[RoomServer.PLAYER_COUNT_PROPERTY] += (oldValue, newValue) => counts.Add(new KeyValuePair<int, int>(oldValue.Int, newValue.Int));
			// Linear smoothing makes values between whole steps appear on the client.
			room.SetSmoothingData(RoomServer.STEP_PROPERTY, SmoothingData.Types.LINEAR_FLOAT);
			Assert.True(harness.PumpUntil(() => counts.Count > 0));
			Assert.Equal(new KeyValuePair<int, int>(0, 1), counts[0]);
			Assert.Equal(1, room.Properties[RoomServer.PLAYER_COUNT_PROPERTY].Int);

			HashSet<float> seen = new HashSet<float>();
			Assert.True(harness.PumpUntil(() => {
				seen.Add(room.Properties[RoomServer.STEP_PROPERTY].Float);
				// Only a positive value with a fractional part proves that smoothing took place.
				return seen.Any(value => value > 0f && value != (float)System.Math.Floor(value));
			}));

			// The first entity's travelled property counts whole units along its path.
			Assert.True(harness.PumpUntil(() => room.GetEntity(RoomServer.AXIS_ENTITY) != null));
			ksEntity entity = room.GetEntity(RoomServer.AXIS_ENTITY);
			List<KeyValuePair<int, int>> travelled = new List<KeyValuePair<int, int>>();
			entity.OnPropertyChange[RoomServer.TRAVELLED_PROPERTY] += (oldValue, newValue) => travelled.Add(new KeyValuePair<int, int>(oldValue.Int, newValue.Int));
			Assert.True(harness.PumpUntil(() => travelled.Count >= 2));
			// Consecutive changes must chain: each old value equals the previous new value.
			Assert.Equal(travelled[0].Value, travelled[1].Key);
			// Each change is either one step up or a reset to 0.
			Assert.All(travelled, change => Assert.True(change.Value == change.Key + 1 || change.Value == 0, change.ToString()));
			Assert.Equal(travelled.Last().Value, entity.Properties[RoomServer.TRAVELLED_PROPERTY].Int);

			// A player's RPC count reaches its own client and every other one.
			ksRoom second = harness.Join(server, "second");
			Assert.True(harness.PumpUntil(() => second.GetPlayer(room.LocalPlayer.Id) != null));
			Assert.Equal(0, second.GetPlayer(room.LocalPlayer.Id).Properties[RoomServer.RPC_COUNT_PROPERTY].Int);
			List<string> rpcCounts = new List<string>();
			// Subscribes on the first client's own player and on the second client's copy of that
			// same player.
			foreach (ksPlayer player in new[] { room.LocalPlayer, second.GetPlayer(room.LocalPlayer.Id) }) {
				player.OnPropertyChange[RoomServer.RPC_COUNT_PROPERTY] += (oldValue, newValue) => rpcCounts.Add(oldValue.Int + " to " + newValue.Int);
			}
			// RPC 5 from the first client raises its RPC count, which both clients must then see
			// go from 0 to 1.
			room.CallRPC(5);
			Assert.True(harness.PumpUntil(() => rpcCounts.Count == 2));
			Assert.Equal(new[] { "0 to 1", "0 to 1" }, rpcCounts);
		}
	}

	[Fact]
	public void RPCsComeBackToTheirHandlers() {
		using (RoomHarness harness = new RoomHarness()) {
			ksRoom room = harness.Join(harness.StartServer());
			Assert.True(harness.PumpUntil(() => room.GetEntity(RoomServer.AXIS_ENTITY) != null));
			ksEntity entity = room.GetEntity(RoomServer.AXIS_ENTITY);
			ksMultiType[] roomArguments = null;
			ksMultiType[] entityArguments = null;
			room.RegisterRPC(5, arguments => roomArguments = arguments);
			entity.RegisterRPC(6, arguments => entityArguments = arguments);
			room.CallRPC(5, 7, "seven");
			entity.CallRPC(6, 1.5f);
			// No handler is registered for 99, so only a warning is expected.
			room.CallRPC(99);
			Assert.True(harness.PumpUntil(() => roomArguments != null && entityArguments != null));
			Assert.Equal(7, roomArguments[0].Int);
			Assert.Equal("seven", roomArguments[1].String);
			Assert.Equal(1.5f, entityArguments[0].Float);
			Assert.True(harness.PumpUntil(() => harness.Warnings.Any(w => w.Contains("RPC with id 99"))));
		}
	}

	[Fact]
	public void ServerGhostFollowsTheServerState() {
		using (RoomHarness harness = new RoomHarness()) {
			ksRoom room = harness.Join(harness.StartServer());
			Assert.True(harness.PumpUntil(() => room.GetEntity(RoomServer.AXIS_ENTITY) != null));
			ksEntity entity = room.GetEntity(RoomServer.AXIS_ENTITY);
			SyncObject syncObject = room.GetObject(RoomServer.AXIS_ENTITY);
			// Showing the ghost creates the ghost entity on the sync object.
			entity.ShowServerGhost(true);
			ksEntity ghost = (ksEntity)syncObject.ServerGhostEntity;
			Assert.True(ghost.IsServerGhost);
			float x = ghost.Position.X;
			Assert.True(harness.PumpUntil(() => ghost.Position.X > x + 0.5f));
			Assert.True(ghost.Visible);
			// Precision 0 compares the two values rounded to whole numbers.
			Assert.Equal(syncObject.ServerState.Position.X, ghost.Position.X, 0);
			entity.ShowServerGhost(false);
			// Hiding the ghost removes it instead of only making it invisible.
			Assert.Null(syncObject.ServerGhostEntity);
		}
	}
}

public class PropertySyncTests {
	[Fact]
	public void SmoothingSetToNoneAppliesValuesDirectly() {
		PropertySync sync = new PropertySync();
		sync.Predictor = LinearPredictor.Create(false);
		sync.SetSmoothingData(1, SmoothingData.Types.LINEAR_FLOAT);
		// While the property is smoothed, Push reports true.
		Assert.True(sync.Push(1, 1f));
		sync.SmoothUpdate(0.1f);
		sync.SetSmoothingData(1, SmoothingData.Types.NONE);
		// After switching to NONE, Push reports false and the next Update applies 2 directly.
		Assert.False(sync.Push(1, 2f));
		sync.Update();
		Assert.Equal(2f, sync.Properties[1].Float);
		sync.Predictor = LinearPredictor.Create(false);

		// A property that was never smoothed stays direct.
		sync.Push(2, 3f);
		sync.SetSmoothingData(2, SmoothingData.Types.NONE);
		// A property that was never smoothed takes the value straight away, with no Update call.
		Assert.False(sync.Push(2, 4f));
		Assert.Equal(4f, sync.Properties[2].Float);
	}
}

public class LinearPredictorTests {
	[Fact]
	public void AnIdleServerPullsAnExtrapolatedValueBack() {
		LinearPredictor predictor = new LinearPredictor(false);
		predictor.AddProperty(1, 0f, new SmoothingData { Type = SmoothingData.Types.LINEAR_FLOAT });
		Dictionary<uint, ksMultiType> values = new Dictionary<uint, ksMultiType>();
		foreach (float value in new[] { 0f, 1f }) {
			// Two frames, 0 and 1, each 0.1 s apart, set a rate of 10 per second for
			// extrapolation.
			predictor.OnServerFrame(new ServerFrame(new Dictionary<uint, ksMultiType> { { 1, value } }, 0.1f));
			predictor.Update(values, 0.1f);
		}
		// With no frame after the last one, the value runs on past it...
		predictor.Update(values, 0.05f);
		Assert.True(values[1].Float > 1f, values[1].Float.ToString());
		// ...until the server goes idle, which brings it back to the server's value.
		predictor.OnServerFrame(null);
		for (int i = 0; i < 10; i++) {
			predictor.Update(values, 0.1f);
		}
		Assert.Equal(1f, values[1].Float);
	}
}
