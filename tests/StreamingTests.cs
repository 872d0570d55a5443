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
		const int rowLength = 3;
		byte[][] rows = {
			new byte[] { 0x12, 0x00, 0x80 },
			new byte[] { 0x13, 0x00, 0x80 },
			new byte[] { 0x02, 0x00, 0x00 },
			new byte[] { 0xF0, 0x00, 0x81 },
			new byte[] { 0x12, 0x00, 0x80 },
		};
		byte[] data = rows.SelectMany(r => r).ToArray();

		HistogramCoder histogram = new HistogramCoder();
		histogram.Initialize(data, rowLength, rows.Length);
		foreach (var work in histogram.CreateWorkers(2)) {
			work();
		}
		histogram.ComputeStats();
		histogram.Encode();
		HistogramCoder table = new HistogramCoder();
		table.EncodedData = histogram.EncodedData;
		table.Decode();
		List<uint> bitMap = table.GetRankedSymbols();
		Assert.Equal(histogram.GetRankedSymbols(), bitMap);

		ColumnEncoder encoder = new ColumnEncoder();
		encoder.Initialize(bitMap, rowLength, rows.Length, data);
		foreach (var work in encoder.CreateWorkers(2)) {
			work();
		}
		encoder.SortRows();
		encoder.BuildOutput();

		DeltaRowDecoder decoder = new DeltaRowDecoder();
		byte[] output;
		decoder.Initialize(encoder.Output.ToArray(), bitMap, rowLength, rows.Length, out output);
		decoder.Process();
		foreach (var work in decoder.CreateWorkers(2)) {
			work();
		}

		var expected = rows.Select(r => BitConverter.ToString(r)).OrderBy(s => s);
		var actual = Enumerable.Range(0, rows.Length).Select(i => BitConverter.ToString(output, i * rowLength, rowLength)).OrderBy(s => s);
		Assert.Equal(expected, actual);
	}
}

public class TcpConnectionTests {
	[Fact]
	public void UpgradesThenWritesAndReads() {
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		string request = null;
		byte[] received = new byte[3];
		Thread server = new Thread(() => {
			using (Socket socket = listener.AcceptSocket()) {
				byte[] buffer = new byte[1024];
				int count = socket.Receive(buffer);
				request = Encoding.UTF8.GetString(buffer, 0, count);
				socket.Send(Encoding.UTF8.GetBytes("HTTP/1.1 101 Switching Protocols\r\n\r\n"));
				int total = 0;
				while (total < received.Length) {
					total += socket.Receive(received, total, received.Length - total, SocketFlags.None);
				}
				socket.Send(new byte[] { 9, 8, 7, 6 });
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
		connection.Write(new byte[] { 1, 2, 3 }, null);
		connection.Read(answer, 4, size => read.Set());
		Assert.True(read.WaitOne(5000));
		Assert.Equal(new byte[] { 1, 2, 3 }, received);
		Assert.Equal(new byte[] { 9, 8, 7, 6 }, answer);
		connection.Disconnect(true);
		server.Join();
		listener.Stop();
		lock (statuses) {
			Assert.Equal(ConnectionStatus.CONNECTED, statuses[0]);
			Assert.Contains(ConnectionStatus.RESET, statuses);
		}
	}

	[Fact]
	public void PortWithNoListenerIsRefused() {
		int port = WebServer.FreePort();
		ManualResetEvent done = new ManualResetEvent(false);
		ConnectionStatus result = ConnectionStatus.CONNECTED;
		new TcpConnection().Connect("127.0.0.1", port, status => { result = status; done.Set(); });
		Assert.True(done.WaitOne(5000));
		Assert.Equal(ConnectionStatus.REFUSED, result);
	}
}
