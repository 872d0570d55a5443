/*
 * Holds everything one test creates and runs ksReactor from the test thread. The constructor
 * registers a log handler that sorts messages into Infos, Warnings and Errors. StartServer,
 * StartWeb and Join create servers and rooms and remember them, and PumpUntil and Pump drive
 * ksReactor.Update at about 60 frames a second. Dispose leaves the rooms, pumps briefly so the
 * leave can be processed, stops the servers and removes the handler. Because ksReactor and its log
 * are static, the assembly attribute turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ReactorServer;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Pumps ksReactor as an engine would, and records what the log and a room report.
/// </summary>
public class RoomHarness : IDisposable {
	/// <summary>
	/// Tests read these lists directly in their assertions.
	/// </summary>
	public List<string> Infos = new List<string>();
	public List<string> Warnings = new List<string>();
	public List<string> Errors = new List<string>();
	public List<ksBaseRoom.ConnectStatus> Connects = new List<ksBaseRoom.ConnectStatus>();
	public List<uint> CustomStatuses = new List<uint>();
	List<RoomServer> m_servers = new List<RoomServer>();
	List<WebServer> m_webServers = new List<WebServer>();
	List<ksRoom> m_rooms = new List<ksRoom>();
	ksLog.LogHandler m_handler;

	public RoomHarness() {
		m_handler = (level, channel, message, exception, context) => {
			// Any level other than INFO or WARNING is recorded in Errors.
			List<string> messages = level == ksLog.Level.INFO ? Infos : level == ksLog.Level.WARNING ? Warnings : Errors;
			// The lock serializes additions if messages are logged from more than one thread.
			lock (messages) { messages.Add(message); }
		};
		ksLog.RegisterHandler(m_handler, ksLog.Level.INFO | ksLog.Level.WARNING | ksLog.Level.ERROR);
	}

	public RoomServer StartServer(string model = null, int limit = 0, uint controller = 1) {
		RoomServer server = new RoomServer(0, model, limit, controller);
		server.Start();
		m_servers.Add(server);
		return server;
	}

	public ksRoom Join(RoomServer server, params ksMultiType[] authArgs) {
		return Join(server.Port, authArgs);
	}

	/// <summary>
	/// Starts the web API stand-in, listing rooms on the server given, and makes it the entry point.
	/// </summary>
	public WebServer StartWeb(RoomServer server) {
		WebServer web = new WebServer(0, server.Port);
		web.Start();
		m_webServers.Add(web);
		// Later service calls go to the web server as their entry point.
		ksReactor.Service.SetEntryPoint(web.Address, "");
		return web;
	}

	public ksRoom Join(int port, params ksMultiType[] authArgs) {
		// Rooms are reached on the loopback address, with the port cast to ushort.
		return Join(new ksRoomInfo("127.0.0.1", (ushort)port), authArgs);
	}

	public ksRoom Join(ksRoomInfo roomInfo, params ksMultiType[] authArgs) {
		ksRoom room = new ksRoom(roomInfo);
		m_rooms.Add(room);
		// Each connect callback records its status and custom code; if JoinRoom returns false, the
		// test fails here.
		Assert.True(ksReactor.Service.JoinRoom(room, ksBaseRoom.Protocol.TCP, (status, custom) => {
			Connects.Add(status);
			CustomStatuses.Add(custom);
		}, authArgs));
		return room;
	}

	/// <summary>
	/// Updates at about 60 frames a second until the condition holds; false after the timeout.
	/// </summary>
	public bool PumpUntil(Func<bool> condition, int milliseconds = 5000) {
		// The deadline is wall-clock time, and the condition is checked after each update, so even
		// a condition that is already true costs one update.
		DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
		while (DateTime.UtcNow < end) {
			ksReactor.Update(1f / 60f);
			if (condition()) {
				return true;
			}
			// The 16 ms sleep roughly matches the 1/60 s step passed to Update.
			Thread.Sleep(16);
		}
		return false;
	}

	public void Pump(int milliseconds) {
		// The condition is never true, so this always runs for the full time, for example about 30
		// updates for 500 ms.
		PumpUntil(() => false, milliseconds);
	}

	public void Dispose() {
		foreach (ksRoom room in m_rooms) {
			ksReactor.Service.LeaveRoom(room, true);
		}
		// Gives the leave requests time to be processed before the servers stop.
		Pump(50);
		foreach (RoomServer server in m_servers) {
			server.Stop();
		}
		foreach (WebServer web in m_webServers) {
			web.Stop();
		}
		// Without this, the handler would keep collecting messages from later tests.
		ksLog.UnregisterHandler(m_handler);
	}
}
