using System.Linq;
using ReactorServer;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;
using Xunit;

/// <summary>
/// Reads axis 0 and sets the velocity along X from it.
/// </summary>
public class AxisController : ksPlayerController {
	public const float SPEED = 2f;
	public override uint Type { get { return 7; } }
	public override void RegisterInputs(ksInputRegistrar registrar) { registrar.RegisterAxes(0); }
	public override void Initialize() { }
	public override void Update() { RigidBody.Velocity = new ksVector3(Input.GetAxis(0) * SPEED, 0f, 0f); }
}

public class InputTests {
	[Fact]
	public void TheAvatarGetsItsControllerAndTheServerAcknowledgesIt() {
		Assert.True(ksReactor.RegisterPlayerController(typeof(AxisController)));
		using (RoomHarness harness = new RoomHarness()) {
			ksRoom room = harness.Join(harness.StartServer(controller: 7));
			Assert.True(harness.PumpUntil(() => room.LocalPlayer != null && room.GetEntity(RoomServer.AVATAR_ID_BASE + room.LocalPlayer.Id) != null));
			ksEntity avatar = room.GetEntity(RoomServer.AVATAR_ID_BASE + room.LocalPlayer.Id);
			Assert.True(harness.PumpUntil(() => avatar.PlayerController != null));
			AxisController controller = Assert.IsType<AxisController>(avatar.PlayerController);
			Assert.Same(avatar, controller.Entity);
			Assert.Same(room.Time, controller.Time);
			Assert.NotNull(controller.Input);
			Assert.True(harness.PumpUntil(() => room.InputAcknowledged));
			long serverTime = room.ServerInputTime;
			Assert.True(harness.PumpUntil(() => room.ServerInputTime > serverTime));
		}
	}

	[Fact]
	public void AnUnregisteredControllerTypeLeavesNoController() {
		using (RoomHarness harness = new RoomHarness()) {
			ksRoom room = harness.Join(harness.StartServer(controller: 55));
			Assert.True(harness.PumpUntil(() => harness.Warnings.Any(w => w.Contains("No player controller found with type 55"))));
			ksEntity avatar = room.GetEntity(RoomServer.AVATAR_ID_BASE + room.LocalPlayer.Id);
			Assert.Null(avatar.PlayerController);
			Assert.False(room.InputAcknowledged);
		}
	}

	[Fact]
	public void AButtonNobodyRegisteredMarksNoRegistrarDirty() {
		Assert.True(ksReactor.RegisterPlayerController(typeof(AxisController)));
		using (RoomHarness harness = new RoomHarness()) {
			ksRoom room = harness.Join(harness.StartServer(controller: 7));
			Assert.True(harness.PumpUntil(() => room.InputAcknowledged));
			ksReactor.SetButton(3, true);
			Assert.False(room.InputRegistrar.StateDirty);
			ksReactor.SetAxis(0, 0.5f);
			Assert.True(room.InputRegistrar.StateDirty);
			ksReactor.SetAxis(0, 0f);
		}
	}
}

public class InputMovementTests {
	[Fact]
	public void AnAxisReachesTheServerWhichMovesTheAvatar() {
		Assert.True(ksReactor.RegisterPlayerController(typeof(AxisController)));
		using (RoomHarness harness = new RoomHarness()) {
			ksRoom room = harness.Join(harness.StartServer(controller: 7));
			Assert.True(harness.PumpUntil(() => room.InputAcknowledged));
			ksEntity avatar = room.GetEntity(RoomServer.AVATAR_ID_BASE + room.LocalPlayer.Id);
			SyncObject syncObject = room.GetObject(avatar.Id);
			float start = syncObject.ServerState.Position.X;
			ksReactor.SetAxis(0, 1f);
			harness.Pump(500);
			ksReactor.SetAxis(0, 0f);
			float moved = syncObject.ServerState.Position.X - start;
			Assert.InRange(moved, 0.5f, 2f);
			Assert.True(harness.PumpUntil(() => System.Math.Abs(avatar.Position.X - syncObject.ServerState.Position.X) < 0.05f));
		}
	}
}
