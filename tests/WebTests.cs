/*
 * Tests drive ksReactor.Service's web calls against a RoomHarness, whose PumpUntil loop advances
 * work until a condition holds and whose Infos, Errors and Connects record what happened. The
 * success tests launch rooms through the web API, then list them with GetRooms or GetServers and
 * join one. The failure tests check which error is logged for a bad image binding, missing
 * arguments, a port with no listener, and a body that is not JSON.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using ReactorServer;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;
using Xunit;

public class WebTests {
	const string SERVICE = "project";
	const string ACCOUNT = "account";
	const string IMAGE = "image";

	/// <summary>
	/// Launches a room through ksReactor.Service and waits for the web API's answer.
	/// </summary>
	static void Launch(RoomHarness harness, string image) {
		// Takes the count before launching, so a second launch in one test waits for a new
		// "Launched room" message instead of passing on an earlier one.
		int launched = harness.Infos.Count(info => info.StartsWith("Launched room"));
		ksReactor.Service.LaunchServer(SERVICE, ACCOUNT, image, "1.0", "me@localhost", "secret");
		Assert.True(harness.PumpUntil(() => harness.Infos.Count(info => info.StartsWith("Launched room")) > launched));
	}

	/// <summary>
	/// Makes a request through ksReactor.Service and pumps until its callback has the rooms.
	/// </summary>
	static List<ksRoomInfo> Rooms(RoomHarness harness, System.Action<ksService.RoomListCallback> request) {
		// The callback is tracked apart from the list, because on errors it gets a null list and
		// waiting on rooms alone would never succeed.
		bool called = false;
		List<ksRoomInfo> rooms = null;
		request(list => { called = true; rooms = list; });
		Assert.True(harness.PumpUntil(() => called));
		return rooms;
	}

	[Fact]
	public void ALaunchedRoomIsListedAndJoins() {
		using (RoomHarness harness = new RoomHarness()) {
			RoomServer server = harness.StartServer();
			harness.StartWeb(server);
			Launch(harness, IMAGE);
			ksRoomInfo roomInfo = Assert.Single(Rooms(harness, callback => ksReactor.Service.GetRooms(SERVICE, ACCOUNT, IMAGE, "1.0", callback)));
			// In this test the only launched room is expected to get id 1.
			Assert.Equal(1u, roomInfo.Id);
			Assert.Equal("127.0.0.1", roomInfo.Host);
			Assert.Equal(server.Port, roomInfo.Port);
			harness.Join(roomInfo);
			Assert.True(harness.PumpUntil(() => harness.Connects.Contains(ksBaseRoom.ConnectStatus.CONNECTED)));
		}
	}

	[Fact]
	public void ABindingListsItsImagesRooms() {
		using (RoomHarness harness = new RoomHarness()) {
			WebServer web = harness.StartWeb(harness.StartServer());
			Launch(harness, IMAGE);
			Launch(harness, "other");
			// The binding is account.service.image; with two images launched, Single shows that
			// the "other" room is left out.
			ksRoomInfo roomInfo = Assert.Single(Rooms(harness, callback => ksReactor.Service.GetServers(web.Address, ACCOUNT + "." + SERVICE + "." + IMAGE, callback)));
			Assert.Equal(1u, roomInfo.Id);
		}
	}

	[Fact]
	public void ABindingWithoutThreePartsRequestsNothing() {
		using (RoomHarness harness = new RoomHarness()) {
			bool called = false;
			// The binding has only two dot-separated parts, and the address comes from
			// WebServer.FreePort().
			ksReactor.Service.GetServers("http://127.0.0.1:" + WebServer.FreePort(), ACCOUNT + "." + SERVICE, list => called = true);
			Assert.True(harness.PumpUntil(() => harness.Errors.Any(error => error.StartsWith("Invalid image binding."))));
			// Pumps a little longer before checking, so a late callback would still be noticed.
			harness.Pump(100);
			Assert.False(called);
		}
	}

	[Fact]
	public void AnErrAnswerIsLoggedAndGivesNoList() {
		using (RoomHarness harness = new RoomHarness()) {
			harness.StartWeb(harness.StartServer());
			Assert.Null(Rooms(harness, callback => ksReactor.Service.GetRooms(null, ACCOUNT, IMAGE, "1.0", callback)));
			Assert.Contains("A serviceId is needed to list servers.", harness.Errors);
			ksReactor.Service.LaunchServer(SERVICE, ACCOUNT, IMAGE, "1.0", "me@localhost", null);
			Assert.True(harness.PumpUntil(() => harness.Errors.Contains("An email and a password are needed to launch a server.")));
		}
	}

	[Fact]
	public void NoServerGivesTheTransportError() {
		using (RoomHarness harness = new RoomHarness()) {
			// Points the entry point at a free port, so the request fails in transport and must
			// not be reported as a parse error.
			ksReactor.Service.SetEntryPoint("http://127.0.0.1:" + WebServer.FreePort(), "");
			Assert.Null(Rooms(harness, callback => ksReactor.Service.GetRooms(SERVICE, ACCOUNT, IMAGE, "1.0", callback)));
			Assert.NotEmpty(harness.Errors);
			Assert.DoesNotContain("Error parsing response.", harness.Errors);
		}
	}

	[Fact]
	public void ABodyThatIsNotJSONIsAParseError() {
		string address = "http://127.0.0.1:" + WebServer.FreePort();
		HttpListener listener = new HttpListener();
		listener.Prefixes.Add(address + "/");
		listener.Start();
		// BeginGetContext is called once, so the listener answers only the first request, with a
		// plain-text body.
		listener.BeginGetContext(result => {
			HttpListenerContext context = listener.EndGetContext(result);
			byte[] body = Encoding.UTF8.GetBytes("not JSON");
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}, null);
		using (RoomHarness harness = new RoomHarness()) {
			ksReactor.Service.SetEntryPoint(address, "");
			Assert.Null(Rooms(harness, callback => ksReactor.Service.GetRooms(SERVICE, ACCOUNT, IMAGE, "1.0", callback)));
			Assert.Contains("Error parsing response.", harness.Errors);
		}
		listener.Close();
	}
}
