/*
 * Defines player controllers that set an avatar's X velocity from axis 0, with Type ids 7, 8 and
 * 9, and tests them end to end. The tests cover controller registration, assignment of a
 * controller through the server's controller type, input acknowledgement, and the client-side
 * predictors. Each test starts a RoomServer through RoomHarness, joins it, and calls
 * ksReactor.Update until a condition holds. Controller registration and axis values live in the
 * static ksReactor and carry over between tests, so tests register controllers before starting a
 * server and put axes back to zero afterwards. The static fields Prediction and Resets pass
 * settings and results between a test and the controller instances the library creates.
 */
using System.Collections.Generic;
using System.Linq;
using ReactorServer;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;
using Xunit;

/// <summary>
/// Reads axis 0 and sets the velocity along X from it.
/// </summary>
public class AxisController : ksPlayerController {
	/// <summary>
	/// Units per second along X at full axis; HoldAxis relies on 2 units/s for half a second giving
	/// about one unit.
	/// </summary>
	public const float SPEED = 2f;
	/// <summary>
	/// A server started with controller: 7 gives avatars this controller, but only once it is
	/// registered.
	/// </summary>
	public override uint Type { get { return 7; } }
	/// <summary>
	/// Only axis 0 is registered, so buttons such as button 3 are not part of this controller's
	/// input.
	/// </summary>
	public override void RegisterInputs(ksInputRegistrar registrar) { registrar.RegisterAxes(0); }
	public override void Initialize() { }
	/// <summary>
	/// The velocity follows the axis linearly: an axis value of 0.5 gives 1 unit/s, and 0 stops the
	/// avatar.
	/// </summary>
	public override void Update() { RigidBody.Velocity = new ksVector3(Input.GetAxis(0) * SPEED, 0f, 0f); }
}

/// <summary>
/// A shared base that controllers could derive from; it cannot be created itself.
/// </summary>
public abstract class AbstractAxisController : AxisController {
}

public class InputTests {
	[Fact]
	public void AnAbstractControllerIsRefusedAndTheOthersRegister() {
		using (RoomHarness harness = new RoomHarness()) {
			// Registering the whole assembly tries every controller type, including the abstract
			// one, which cannot be instantiated, so a warning is logged while the concrete ones
			// still register.
			ksReactor.RegisterPlayerControllers(typeof(InputTests).Assembly);
			Assert.Contains(harness.Warnings, warning => warning == "Unable to create instance of AbstractAxisController to register");
			// A direct registration of the abstract type reports failure instead of logging and
			// carrying on.
			Assert.False(ksReactor.RegisterPlayerController(typeof(AbstractAxisController)));
		}
	}

	[Fact]
	public void TheAvatarGetsItsControllerAndTheServerAcknowledgesIt() {
		// Registers before the server starts, so the avatar's controller type 7 can be resolved
		// when the avatar arrives.
		Assert.True(ksReactor.RegisterPlayerController(typeof(AxisController)));
		using (RoomHarness harness = new RoomHarness()) {
			ksRoom room = harness.Join(harness.StartServer(controller: 7));
			// The avatar's entity id is AVATAR_ID_BASE plus the local player's id, so the local
			// player must be known before the entity can be looked up.
			Assert.True(harness.PumpUntil(() => room.LocalPlayer != null && room.GetEntity(RoomServer.AVATAR_ID_BASE + room.LocalPlayer.Id) != null));
			ksEntity avatar = room.GetEntity(RoomServer.AVATAR_ID_BASE + room.LocalPlayer.Id);
			// The controller can be attached after the entity appears, so this waits again.
			Assert.True(harness.PumpUntil(() => avatar.PlayerController != null));
			AxisController controller = Assert.IsType<AxisController>(avatar.PlayerController);
			Assert.Same(avatar, controller.Entity);
			// Assert.Same checks that the controller and the room share one time object, not two
			// equal ones.
			Assert.Same(room.Time, controller.Time);
			Assert.NotNull(controller.Input);
			Assert.True(harness.PumpUntil(() => room.InputAcknowledged));
			// After the first acknowledgement, ServerInputTime has to keep rising, which shows the
			// server goes on processing this client's inputs.
			long serverTime = room.ServerInputTime;
			Assert.True(harness.PumpUntil(() => room.ServerInputTime > serverTime));
		}
	}

	[Fact]
	public void AnUnregisteredControllerTypeLeavesNoController() {
		using (RoomHarness harness = new RoomHarness()) {
			// 55 is not the Type of any controller defined here, so the avatar's controller type
			// cannot be resolved.
			ksRoom room = harness.Join(harness.StartServer(controller: 55));
			// Waits on the warning rather than on the entity; the entity lookup below relies on
			// the avatar existing by the time the warning is logged.
			Assert.True(harness.PumpUntil(() => harness.Warnings.Any(w => w.Contains("No player controller found with type 55"))));
			ksEntity avatar = room.GetEntity(RoomServer.AVATAR_ID_BASE + room.LocalPlayer.Id);
			Assert.Null(avatar.PlayerController);
			// With no controller, nothing is sent that the server could acknowledge.
			Assert.False(room.InputAcknowledged);
		}
	}

	[Fact]
	public void AButtonNobodyRegisteredMarksNoRegistrarDirty() {
		Assert.True(ksReactor.RegisterPlayerController(typeof(AxisController)));
		using (RoomHarness harness = new RoomHarness()) {
			ksRoom room = harness.Join(harness.StartServer(controller: 7));
			Assert.True(harness.PumpUntil(() => room.InputAcknowledged));
			// Button 3 is registered by no controller, so setting it must not mark the room's
			// registrar dirty.
			ksReactor.SetButton(3, true);
			Assert.False(room.InputRegistrar.StateDirty);
			// Axis 0 is registered by AxisController, so a change to it does mark the state dirty.
			ksReactor.SetAxis(0, 0.5f);
			Assert.True(room.InputRegistrar.StateDirty);
			// ksReactor keeps axis values globally, so this puts the axis back to zero for later
			// tests.
			ksReactor.SetAxis(0, 0f);
		}
	}
}

/// <summary>
/// Moves as AxisController does, with the prediction type it is given.
/// </summary>
public class PredictedAxisController : AxisController {
	/// <summary>
	/// Static, so a test can choose the type before the library creates the controller; Initialize
	/// copies it into each new instance.
	/// </summary>
	public static ksPlayerController.PredictionTypes Prediction = ksPlayerController.PredictionTypes.CONVERGE;
	public override uint Type { get { return 8; } }
	public override void Initialize() { PredictionType = Prediction; }
}

/// <summary>
/// Predicts three times the server's speed, with a velocity tolerance that this exceeds.
/// </summary>
public class FastAxisController : AxisController {
	/// <summary>
	/// Collects the positions passed to the reset callback; it is static and never cleared here, so
	/// each test that reads it must clear it first.
	/// </summary>
	public static List<ksVector3> Resets = new List<ksVector3>();
	public override uint Type { get { return 9; } }
	/// <summary>
	/// At full axis this predicts 6 units/s instead of AxisController's 2.
	/// </summary>
	public override void Update() { RigidBody.Velocity = new ksVector3(Input.GetAxis(0) * SPEED * 3f, 0f, 0f); }
	public override object GetPredictorParams() {
		// A 6 units/s prediction against a 2 units/s server differs by 4, far above the 0.5
		// tolerance, so position resets are expected.
		return new ksConvergePredictorParams { VelocityTolerance = 0.5f, PositionResetCallback = (position, velocity) => Resets.Add(position) };
	}
}

public class InputMovementTests {
	/// <summary>
	/// Joins a room whose avatars get the controller type given, and waits for the acknowledgement.
	/// </summary>
	static ksEntity Avatar(RoomHarness harness, uint controllerType, out SyncObject syncObject) {
		// Registers every controller in the assembly on each call; the abstract one logs its
		// warning each time.
		ksReactor.RegisterPlayerControllers(typeof(InputTests).Assembly);
		ksRoom room = harness.Join(harness.StartServer(controller: controllerType));
		// Waiting for the acknowledgement means the controller is attached and its predictor is in
		// place before the test reads them.
		Assert.True(harness.PumpUntil(() => room.InputAcknowledged));
		ksEntity avatar = room.GetEntity(RoomServer.AVATAR_ID_BASE + room.LocalPlayer.Id);
		// The sync object with the avatar's id holds the server state and the predictor the tests
		// inspect.
		syncObject = room.GetObject(avatar.Id);
		return avatar;
	}

	/// <summary>
	/// Holds the axis for half a second, which moves the avatar about one unit at speed 2.
	/// </summary>
	static void HoldAxis(RoomHarness harness) {
		ksReactor.SetAxis(0, 1f);
		// About 30 updates at roughly 16 ms apart.
		harness.Pump(500);
		ksReactor.SetAxis(0, 0f);
	}

	[Fact]
	public void PredictionMovesTheAvatarBeforeTheServerMovesItAndConverges() {
		using (RoomHarness harness = new RoomHarness()) {
			SyncObject syncObject;
			ksEntity avatar = Avatar(harness, 7, out syncObject);
			// Type 7 never sets PredictionType, so this is the default predictor.
			Assert.IsType<ConvergingInputPredictor>(syncObject.PropertySync.Predictor);
			float start = avatar.Position.X;
			float serverStart = syncObject.ServerState.Position.X;
			ksReactor.SetAxis(0, 1f);
			// A single local update, too soon for any server reply, must already move the
			// predicted position while the server state stays where it was.
			ksReactor.Update(1f / 60f);
			Assert.True(avatar.Position.X > start);
			Assert.Equal(serverStart, syncObject.ServerState.Position.X);
			HoldAxis(harness);
			// The range 0.2 to 2 brackets the expected one unit and allows for timing jitter in
			// the pumped updates.
			Assert.InRange(syncObject.ServerState.Position.X - serverStart, 0.2f, 2f);
			// Once input stops, the predicted and server positions must meet within 0.05 units.
			Assert.True(harness.PumpUntil(() => System.Math.Abs(avatar.Position.X - syncObject.ServerState.Position.X) < 0.05f));
		}
	}

	[Fact]
	public void AnAvatarWithItsGhostShownMovesOnEveryUpdate() {
		using (RoomHarness harness = new RoomHarness()) {
			SyncObject syncObject;
			ksEntity avatar = Avatar(harness, 7, out syncObject);
			// Showing the ghost must not stop the predicted avatar from advancing on updates
			// without a new server frame.
			avatar.ShowServerGhost(true);
			ksReactor.SetAxis(0, 1f);
			// Updates in a row: most of them come with no new server frame.
			for (int i = 0; i < 3; i++) {
				float x = avatar.Position.X;
				ksReactor.Update(1f / 60f);
				Assert.True(avatar.Position.X > x, "update " + i);
			}
			ksReactor.SetAxis(0, 0f);
		}
	}

	[Theory]
	[InlineData(ksPlayerController.PredictionTypes.FORWARD, typeof(ForwardInputPredictor))]
	[InlineData(ksPlayerController.PredictionTypes.CLIENT, typeof(ClientInputPredictor))]
	public void EachPredictionTypeDrivesTheAvatar(ksPlayerController.PredictionTypes prediction, System.Type predictor) {
		// Set before Avatar creates the type 8 controller, whose Initialize reads it.
		PredictedAxisController.Prediction = prediction;
		using (RoomHarness harness = new RoomHarness()) {
			SyncObject syncObject;
			ksEntity avatar = Avatar(harness, 8, out syncObject);
			Assert.IsType(predictor, syncObject.PropertySync.Predictor);
			float start = avatar.Position.X;
			HoldAxis(harness);
			// Both predictor types must cover roughly the same distance as the server would.
			Assert.InRange(avatar.Position.X - start, 0.2f, 2f);
		}
	}

	[Fact]
	public void APredictionTypeChangeSwapsThePredictor() {
		using (RoomHarness harness = new RoomHarness()) {
			SyncObject syncObject;
			ksEntity avatar = Avatar(harness, 7, out syncObject);
			// Changing PredictionType on a live controller replaces the predictor immediately,
			// without an update.
			avatar.PlayerController.PredictionType = ksPlayerController.PredictionTypes.FORWARD;
			Assert.IsType<ForwardInputPredictor>(syncObject.PropertySync.Predictor);
		}
	}

	[Fact]
	public void AVelocityBeyondToleranceResetsThePosition() {
		// Clears results that may remain from an earlier test.
		FastAxisController.Resets.Clear();
		using (RoomHarness harness = new RoomHarness()) {
			SyncObject syncObject;
			Avatar(harness, 9, out syncObject);
			ksReactor.SetAxis(0, 1f);
			Assert.True(harness.PumpUntil(() => FastAxisController.Resets.Count > 0));
			ksReactor.SetAxis(0, 0f);
		}
	}

	[Fact]
	public void AServerFrameBeforeTheNewPredictorsFirstUpdateIsCompared() {
		using (RoomHarness harness = new RoomHarness()) {
			SyncObject syncObject;
			ksEntity avatar = Avatar(harness, 9, out syncObject);
			// Switching away and back builds a new converging predictor that has not predicted
			// anything yet.
			avatar.PlayerController.PredictionType = ksPlayerController.PredictionTypes.FORWARD;
			avatar.PlayerController.PredictionType = ksPlayerController.PredictionTypes.CONVERGE;
			Assert.IsType<ConvergingInputPredictor>(syncObject.PropertySync.Predictor);
			// The next update applies server frames to the new predictor before it has predicted
			// anything.
			System.Threading.Thread.Sleep(100);
			ksReactor.Update(1f / 60f);
			// Any error logged while comparing those frames lands in Errors and fails here.
			Assert.Empty(harness.Errors);
		}
	}
}
