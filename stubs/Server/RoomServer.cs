// Stand-in for the game's room server. The real server is not rebuilt: this speaks the server side
// of the client's protocol on a loopback port (upgrade, model check, authentication, a frame 60
// times a second, pongs) with no game of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using App.Streaming;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;

namespace ReactorServer
{
	public class RoomServer
	{
		/// <summary>
		/// One connected client.
		/// </summary>
		private class Client
		{
			public Socket Socket;
			public bool Authenticated;
			public uint PlayerId;
			public List<long> RPCPings = new List<long>();
		}

		private const long FRAME_MICROSECONDS = 1000000 / 60;
		private static readonly ProtocolVersion VERSION = PacketEncoder.GetProtocolVersion();

		private TcpListener m_listener;
		private byte[] m_modelChecksum;
		private int m_connectionLimit;
		private List<Client> m_clients = new List<Client>();
		private uint m_nextPlayerId = 1;
		private ulong m_frame;
		private volatile bool m_running;

		/// <summary>
		/// Port 0 takes a free port; Port tells which. A model file makes the server accept only its
		/// checksum; a connection limit above 0 refuses authentication past that many clients.
		/// </summary>
		public RoomServer(int port, string modelFile = null, int connectionLimit = 0)
		{
			m_listener = new TcpListener(IPAddress.Loopback, port);
			m_connectionLimit = connectionLimit;
			if (modelFile != null)
			{
				m_modelChecksum = new SHA1Managed().ComputeHash(File.ReadAllBytes(modelFile));
			}
		}

		public int Port { get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; } }

		public void Start()
		{
			m_running = true;
			m_listener.Start();
			StartThread(AcceptLoop);
			StartThread(FrameLoop);
		}

		/// <summary>
		/// Stops listening and closes every client's connection.
		/// </summary>
		public void Stop()
		{
			m_running = false;
			m_listener.Stop();
			lock (m_clients)
			{
				foreach (Client client in m_clients)
				{
					client.Socket.Close();
				}
				m_clients.Clear();
			}
		}

		private static void StartThread(ThreadStart loop)
		{
			Thread thread = new Thread(loop);
			thread.IsBackground = true;
			thread.Start();
		}

		private void AcceptLoop()
		{
			while (m_running)
			{
				try
				{
					Client client = new Client { Socket = m_listener.AcceptSocket() };
					StartThread(() => Serve(client));
				}
				catch (Exception)
				{
					return;
				}
			}
		}

		private void Serve(Client client)
		{
			lock (m_clients)
			{
				m_clients.Add(client);
			}
			try
			{
				ReadUpgrade(client.Socket);
				client.Socket.Send(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nConnection: Upgrade\r\nUpgrade: KSReactor\r\n\r\n"));
				byte[] header = new byte[PacketChannel.HEADER_SIZE];
				while (m_running && ReadFully(client.Socket, header))
				{
					byte[] payload = new byte[BitConverter.ToUInt32(header, 0)];
					if (!ReadFully(client.Socket, payload) || !Handle(client, (StreamId)header[4], new ksBitIStream(payload)))
					{
						break;
					}
				}
			}
			catch (Exception)
			{
			}
			lock (m_clients)
			{
				m_clients.Remove(client);
			}
			client.Socket.Close();
		}

		/// <summary>
		/// Returns false to end the client's connection.
		/// </summary>
		private bool Handle(Client client, StreamId streamId, ksBitIStream stream)
		{
			switch (streamId)
			{
				case StreamId.MODEL_CHECKSUM:
					byte[] checksum = null;
					if (stream.ReadBits(1) == 1)
					{
						checksum = new byte[stream.ReadEncodedUInt()];
						for (int i = 0; i < checksum.Length; i++)
						{
							checksum[i] = (byte)stream.ReadBits(8);
						}
					}
					bool accepted = m_modelChecksum == null || (checksum != null && checksum.SequenceEqual(m_modelChecksum));
					Send(client, StreamId.MODEL_REPLY, s => s.WriteBits(accepted ? 1u : 0u, 1));
					return accepted || Refused();
				case StreamId.AUTHENTICATE:
					return Authenticate(client, stream);
				case StreamId.PING:
					long ticks = stream.ReadEncodedLong();
					Send(client, StreamId.PONG, s => s.WriteEncodedValue(ticks));
					return true;
				case StreamId.RPC_PING:
					lock (client.RPCPings)
					{
						client.RPCPings.Add(stream.ReadEncodedLong());
					}
					return true;
				default:
					return true;
			}
		}

		private bool Authenticate(Client client, ksBitIStream stream)
		{
			bool sameLine = false;
			for (uint count = stream.ReadEncodedUInt(); count > 0; count--)
			{
				ProtocolVersion version = new ProtocolVersion(stream.ReadEncodedUInt(), (ushort)stream.ReadEncodedUInt(), (ushort)stream.ReadEncodedUInt());
				sameLine |= version.IsSameLine(VERSION);
			}
			PacketDecoder.ReadArguments(stream);

			ksBaseRoom.ConnectStatus status = ksBaseRoom.ConnectStatus.CONNECTED;
			uint customStatus = 0;
			lock (m_clients)
			{
				if (!sameLine)
				{
					status = ksBaseRoom.ConnectStatus.AUTH_ERR_INVALID_PROTOCOL;
				}
				else if (m_connectionLimit > 0 && m_clients.Count(c => c.Authenticated) >= m_connectionLimit)
				{
					status = ksBaseRoom.ConnectStatus.AUTH_ERR_CONNECTION_LIMIT;
					customStatus = (uint)m_connectionLimit;
				}
				else
				{
					client.Authenticated = true;
					client.PlayerId = m_nextPlayerId++;
				}
			}
			Send(client, StreamId.AUTH_REPLY, s => {
				s.WriteEncodedValue((uint)status);
				s.WriteEncodedValue(customStatus);
				s.WriteEncodedValue(client.PlayerId);
				foreach (float value in new float[] { 0f, -9.81f, 0f })
				{
					PacketEncoder.WriteFloat(s, value);
				}
			});
			return client.Authenticated || Refused();
		}

		/// <summary>
		/// A refused client is given a moment to read the answer before its connection closes.
		/// </summary>
		private static bool Refused()
		{
			Thread.Sleep(250);
			return false;
		}

		private void FrameLoop()
		{
			DateTime start = DateTime.UtcNow;
			while (m_running)
			{
				Thread.Sleep(16);
				ulong frame = ++m_frame;
				ulong uptime = (ulong)((DateTime.UtcNow - start).Ticks / 10);
				Client[] clients;
				lock (m_clients)
				{
					clients = m_clients.Where(c => c.Authenticated).ToArray();
				}
				foreach (Client client in clients)
				{
					long[] pongs;
					lock (client.RPCPings)
					{
						pongs = client.RPCPings.ToArray();
						client.RPCPings.Clear();
					}
					Send(client, StreamId.FRAME, s => {
						s.WriteEncodedValue(uptime);
						s.WriteEncodedValue(frame * (ulong)FRAME_MICROSECONDS);
						s.WriteEncodedValue(frame);
						foreach (long ticks in pongs)
						{
							s.WriteBits((uint)FrameSection.RPC_PONG, 8);
							s.WriteEncodedValue(ticks);
						}
						s.WriteBits((uint)FrameSection.END, 8);
					});
				}
			}
		}

		private void Send(Client client, StreamId streamId, Action<ksBitOStream> write)
		{
			List<byte> payload = new List<byte>();
			write(new ksBitOStream(payload));
			List<byte> message = new List<byte>(BitConverter.GetBytes((uint)payload.Count));
			message.Add((byte)streamId);
			message.AddRange(payload);
			try
			{
				lock (client)
				{
					client.Socket.Send(message.ToArray());
				}
			}
			catch (Exception)
			{
			}
		}

		private static void ReadUpgrade(Socket socket)
		{
			StringBuilder request = new StringBuilder();
			byte[] one = new byte[1];
			while (!request.ToString().EndsWith("\r\n\r\n") && socket.Receive(one) == 1)
			{
				request.Append((char)one[0]);
			}
		}

		private static bool ReadFully(Socket socket, byte[] buffer)
		{
			int total = 0;
			while (total < buffer.Length)
			{
				int count = socket.Receive(buffer, total, buffer.Length - total, SocketFlags.None);
				if (count == 0)
				{
					return false;
				}
				total += count;
			}
			return true;
		}
	}
}
