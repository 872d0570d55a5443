/*
 * Tests the streaming code in two parts. The codec test builds a symbol ranking with
 * HistogramCoder, sends its table through a second coder, encodes rows with ColumnEncoder using
 * the decoded ranking, and checks that DeltaRowDecoder gives back the same rows. The TcpConnection
 * tests run a raw TcpListener on loopback that plays the server side of an HTTP-style upgrade
 * handshake, then check reads, writes, refusals and disconnects through the statuses reported to
 * the connect callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using App.Streaming;
using ReactorServer;
using VALSANO.Reactor;
using Xunit;

public class CodecTests {
	[Fact]
	public void RowsComeBackThroughTheDecoder() {
		AssertRoundTrip(new byte[][] {
			new byte[] { 0x12, 0x00, 0x80 },
			new byte[] { 0x13, 0x00, 0x80 },
			new byte[] { 0x02, 0x00, 0x00 },
			new byte[] { 0xF0, 0x00, 0x81 },
			new byte[] { 0x12, 0x00, 0x80 },
		});
	}

	[Fact]
	public void OneRowComesBackThroughTheDecoder() {
		AssertRoundTrip(new byte[][] { new byte[] { 0x12, 0x00, 0x80 } });
	}

	/// <summary>
	/// Every row must be rowLength bytes, because the rows are concatenated into one buffer.
	/// </summary>
	static void AssertRoundTrip(byte[][] rows) {
		const int rowLength = 3;
		byte[] data = rows.SelectMany(r => r).ToArray();

		HistogramCoder histogram = new HistogramCoder();
		histogram.Initialize(data, rowLength, rows.Length);
		// Workers run one after another on the test thread; ComputeStats and Encode come only
		// after all of them have run.
		foreach (var work in histogram.CreateWorkers(2)) {
			work();
		}
		histogram.ComputeStats();
		histogram.Encode();
		// A second coder rebuilds the table from EncodedData alone, and its ranking must match the
		// original, so the table survives being encoded.
		HistogramCoder table = new HistogramCoder();
		table.EncodedData = histogram.EncodedData;
		table.Decode();
		List<uint> bitMap = table.GetRankedSymbols();
		Assert.Equal(histogram.GetRankedSymbols(), bitMap);

		ColumnEncoder encoder = new ColumnEncoder();
		// The encoder uses the decoded ranking, as a receiver would have it.
		encoder.Initialize(bitMap, rowLength, rows.Length, data);
		foreach (var work in encoder.CreateWorkers(2)) {
			work();
		}
		// SortRows can reorder rows, which is why the comparison below sorts both sides.
		encoder.SortRows();
		encoder.BuildOutput();

		DeltaRowDecoder decoder = new DeltaRowDecoder();
		byte[] output;
		decoder.Initialize(encoder.Output.ToArray(), bitMap, rowLength, rows.Length, out output);
		// Process runs before the decoder's workers are created and run.
		decoder.Process();
		foreach (var work in decoder.CreateWorkers(2)) {
			work();
		}

		// Rows are compared as sorted hex strings, so only their contents count, not their order.
		var expected = rows.Select(r => BitConverter.ToString(r)).OrderBy(s => s);
		var actual = Enumerable.Range(0, rows.Length).Select(i => BitConverter.ToString(output, i * rowLength, rowLength)).OrderBy(s => s);
		Assert.Equal(expected, actual);
	}
}

public class TcpConnectionTests {
	[Fact]
	public void UpgradesThenWritesAndReads() {
		// Port 0 lets the operating system pick a free port, which is read back below.
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		string request = null;
		byte[] received = new byte[3];
		Thread server = new Thread(() => {
			using (Socket socket = listener.AcceptSocket()) {
				byte[] buffer = new byte[1024];
				// A single Receive is expected to return the whole upgrade request.
				int count = socket.Receive(buffer);
				request = Encoding.UTF8.GetString(buffer, 0, count);
				socket.Send(Encoding.UTF8.GetBytes("HTTP/1.1 101 Switching Protocols\r\n\r\n"));
				int total = 0;
				// Receive can return fewer bytes than asked for, so this loops until all three
				// have arrived.
				while (total < received.Length) {
					total += socket.Receive(received, total, received.Length - total, SocketFlags.None);
				}
				socket.Send(new byte[] { 9, 8, 7, 6 });
				// Keeps the socket open long enough for the client to read the answer.
				Thread.Sleep(500);
			}
		});
		server.Start();

		List<ConnectionStatus> statuses = new List<ConnectionStatus>();
		TcpConnection connection = new TcpConnection();
		connection.Connect("127.0.0.1", port, status => { lock (statuses) { statuses.Add(status); } });
		Assert.True(SpinWait.SpinUntil(() => connection.IsConnected(), 5000));
		Assert.StartsWith("GET / HTTP/1.1\r\n", request);
		Assert.Contains("Upgrade: KSReactor", request);

		byte[] answer = new byte[4];
		ManualResetEvent read = new ManualResetEvent(false);
		// Writes three bytes, then asks for four; the callback signals once they have been read.
		connection.Write(new byte[] { 1, 2, 3 }, null);
		connection.Read(answer, 4, size => read.Set());
		Assert.True(read.WaitOne(5000));
		Assert.Equal(new byte[] { 1, 2, 3 }, received);
		Assert.Equal(new byte[] { 9, 8, 7, 6 }, answer);
		connection.Disconnect(true);
		server.Join();
		listener.Stop();
		lock (statuses) {
			// CONNECTED must come first, and RESET must appear among the later statuses.
			Assert.Equal(ConnectionStatus.CONNECTED, statuses[0]);
			Assert.Contains(ConnectionStatus.RESET, statuses);
		}
	}

	/// <summary>
	/// Starts a server that runs the given exchange on the first socket it accepts, and connects a
	/// client to it that records every status it reports.
	/// </summary>
	static TcpConnection ConnectTo(Action<Socket> exchange, List<ConnectionStatus> statuses, out Thread server) {
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		server = new Thread(() => {
			using (Socket socket = listener.AcceptSocket()) {
				exchange(socket);
			}
			// The listener is stopped after its single exchange.
			listener.Stop();
		});
		server.Start();
		TcpConnection connection = new TcpConnection();
		connection.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, status => { lock (statuses) { statuses.Add(status); } });
		return connection;
	}

	static ConnectionStatus FirstStatus(List<ConnectionStatus> statuses) {
		// Waits up to 5 seconds for the first reported status.
		Assert.True(SpinWait.SpinUntil(() => { lock (statuses) { return statuses.Count > 0; } }, 5000));
		lock (statuses) { return statuses[0]; }
	}

	[Fact]
	public void DataSentWithTheUpgradeReplyIsRead() {
		List<ConnectionStatus> statuses = new List<ConnectionStatus>();
		Thread server;
		TcpConnection connection = ConnectTo(socket => {
			socket.Receive(new byte[1024]);
			// The reply and the data go out in one send, so the client must keep bytes after the
			// header for the next Read.
			socket.Send(Encoding.UTF8.GetBytes("HTTP/1.1 101 Switching Protocols\r\n\r\n").Concat(new byte[] { 9, 8, 7, 6 }).ToArray());
			Thread.Sleep(500);
		}, statuses, out server);
		Assert.Equal(ConnectionStatus.CONNECTED, FirstStatus(statuses));

		byte[] answer = new byte[4];
		ManualResetEvent read = new ManualResetEvent(false);
		connection.Read(answer, 4, size => read.Set());
		Assert.True(read.WaitOne(5000));
		Assert.Equal(new byte[] { 9, 8, 7, 6 }, answer);
		connection.Disconnect(true);
		server.Join();
	}

	[Fact]
	public void UpgradeWithoutA101ReplyIsRefused() {
		// A 400 reply, a non-HTTP reply, and null, where the server closes after reading the
		// request without answering.
		string[] replies = { "HTTP/1.1 400 Bad Request\r\n\r\n", "garbage\r\n\r\n", null };
		foreach (string reply in replies) {
			List<ConnectionStatus> statuses = new List<ConnectionStatus>();
			Thread server;
			TcpConnection connection = ConnectTo(socket => {
				socket.Receive(new byte[1024]);
				if (reply != null) {
					socket.Send(Encoding.UTF8.GetBytes(reply));
					Thread.Sleep(500);
				}
			}, statuses, out server);
			Assert.Equal(ConnectionStatus.REFUSED, FirstStatus(statuses));
			Assert.False(connection.IsConnected());
			server.Join();
		}
	}

	[Fact]
	public void SocketSetupFailureIsReported() {
		List<ConnectionStatus> statuses = new List<ConnectionStatus>();
		// 70000 is above the largest TCP port, 65535, so socket setup fails before any connection
		// attempt.
		new TcpConnection().Connect("127.0.0.1", 70000, status => { lock (statuses) { statuses.Add(status); } });
		Assert.Equal(ConnectionStatus.UNKNOWN_ERROR, FirstStatus(statuses));
	}

	[Fact]
	public void GracefulDisconnectEndsWhenTheLinkFails() {
		List<ConnectionStatus> statuses = new List<ConnectionStatus>();
		ManualResetEvent disconnecting = new ManualResetEvent(false);
		Thread server;
		TcpConnection connection = ConnectTo(socket => {
			socket.Receive(new byte[1024]);
			socket.Send(Encoding.UTF8.GetBytes("HTTP/1.1 101 Switching Protocols\r\n\r\n"));
			// Reads nothing of what the client writes, then resets the link while the client
			// waits to finish sending.
			disconnecting.WaitOne(5000);
			Thread.Sleep(200);
			// Lingering with a zero timeout makes the close reset the link instead of ending it
			// gracefully.
			socket.LingerState = new LingerOption(true, 0);
		}, statuses, out server);
		Assert.Equal(ConnectionStatus.CONNECTED, FirstStatus(statuses));

		// 64 << 20 is 67,108,864 bytes, more than the unread server can take, so the send stays
		// pending.
		connection.Write(new byte[64 << 20], null);
		// Runs on its own thread, since a graceful disconnect waits for pending sends and could
		// block the test.
		Thread disconnect = new Thread(() => connection.Disconnect(false));
		disconnect.Start();
		disconnecting.Set();
		// The disconnect must end within 5 seconds once the server resets the link.
		Assert.True(disconnect.Join(5000));
		server.Join();
		Assert.False(connection.IsConnected());
	}

	[Fact]
	public void PortWithNoListenerIsRefused() {
		int port = WebServer.FreePort();
		ManualResetEvent done = new ManualResetEvent(false);
		// Starts as CONNECTED so that a missing or wrong callback fails the check below.
		ConnectionStatus result = ConnectionStatus.CONNECTED;
		new TcpConnection().Connect("127.0.0.1", port, status => { result = status; done.Set(); });
		Assert.True(done.WaitOne(5000));
		Assert.Equal(ConnectionStatus.REFUSED, result);
	}
}
