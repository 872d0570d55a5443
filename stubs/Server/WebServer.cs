// Stand-in for the web service that launches and lists game servers. The real service is not
// rebuilt: this answers the client's POSTed JSON on a loopback port, records each room it is asked
// to launch as the stand-in's own room server, and lists the rooms it recorded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using VALSANO.Reactor;

namespace ReactorServer
{
	public class WebServer
	{
		/// <summary>
		/// A launched room and what it was launched for.
		/// </summary>
		private class Room
		{
			public uint Id;
			public string ServiceId;
			public string AccountId;
			public string ImageName;
			public string ImageVersion;
		}

		public const string SCENE = "Main";
		public const string ROOM_TYPE = "Room";

		private HttpListener m_listener = new HttpListener();
		private int m_port;
		private int m_roomPort;
		private List<Room> m_rooms = new List<Room>();
		private uint m_nextRoomId = 1;
		private volatile bool m_running;

		/// <summary>
		/// Port 0 takes a free port; Address tells which. Launched rooms are the room server on
		/// roomPort.
		/// </summary>
		public WebServer(int port, int roomPort)
		{
			m_port = port == 0 ? FreePort() : port;
			m_roomPort = roomPort;
			m_listener.Prefixes.Add(Address + "/");
		}

		public string Address { get { return "http://127.0.0.1:" + m_port; } }

		/// <summary>
		/// A loopback port that nothing listens on at the moment.
		/// </summary>
		public static int FreePort()
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			return port;
		}

		public void Start()
		{
			m_running = true;
			m_listener.Start();
			Thread thread = new Thread(ServeLoop);
			thread.IsBackground = true;
			thread.Start();
		}

		public void Stop()
		{
			m_running = false;
			m_listener.Close();
		}

		private void ServeLoop()
		{
			while (m_running)
			{
				try
				{
					Serve(m_listener.GetContext());
				}
				catch (Exception e)
				{
					if (m_running)
					{
						Console.WriteLine("Web request failed: " + e.Message);
					}
				}
			}
		}

		/// <summary>
		/// Answers a request with the JSON for its path; any other path is not found.
		/// </summary>
		private void Serve(HttpListenerContext context)
		{
			string body;
			using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
			{
				body = reader.ReadToEnd();
			}
			ksJSON request = ksJSON.Parse(body);
			ksJSON answer;
			switch (context.Request.Url.AbsolutePath)
			{
				case "/api/v1/launchServer": answer = Launch(request); break;
				case "/api/v1/getServers": answer = GetServers(request); break;
				case "/v1/getRoomInfo": answer = GetRoomInfo(request); break;
				default:
					context.Response.StatusCode = 404;
					context.Response.Close();
					return;
			}
			byte[] data = Encoding.UTF8.GetBytes(answer.Print());
			context.Response.ContentType = "application/json";
			context.Response.OutputStream.Write(data, 0, data.Length);
			context.Response.Close();
		}

		private ksJSON Launch(ksJSON request)
		{
			if (string.IsNullOrEmpty(Field(request, "email")) || string.IsNullOrEmpty(Field(request, "password")))
			{
				return Answer("err", "An email and a password are needed to launch a server.");
			}
			Room room = new Room {
				ServiceId = Field(request, "serviceId"),
				AccountId = Field(request, "accountId"),
				ImageName = Field(request, "imageName"),
				ImageVersion = Field(request, "imageVersion")
			};
			lock (m_rooms)
			{
				room.Id = m_nextRoomId++;
				m_rooms.Add(room);
			}
			return Answer("msg", "Launched room " + room.Id + ".");
		}

		private ksJSON GetServers(ksJSON request)
		{
			string serviceId = Field(request, "serviceId");
			string accountId = Field(request, "accountId");
			string imageName = Field(request, "imageName");
			string imageVersion = Field(request, "imageVersion");
			if (string.IsNullOrEmpty(serviceId))
			{
				return Answer("err", "A serviceId is needed to list servers.");
			}
			return List(room => room.ServiceId == serviceId && room.AccountId == accountId
				&& room.ImageName == imageName && room.ImageVersion == imageVersion);
		}

		/// <summary>
		/// The project stands for the service and the image id for the image name, in any version.
		/// </summary>
		private ksJSON GetRoomInfo(ksJSON request)
		{
			string accountId = Field(request, "accountId");
			string projectId = Field(request, "projectId");
			string imageId = Field(request, "imageId");
			ksJSON answer = new ksJSON();
			answer["msg"] = List(room => room.AccountId == accountId && room.ServiceId == projectId && room.ImageName == imageId);
			return answer;
		}

		private ksJSON List(Func<Room, bool> match)
		{
			ksJSON list = new ksJSON(ksJSON.Types.ARRAY);
			lock (m_rooms)
			{
				foreach (Room room in m_rooms.Where(match))
				{
					ksJSON info = new ksJSON();
					info["id"] = room.Id;
					info["scene"] = SCENE;
					info["room"] = ROOM_TYPE;
					info["ip"] = "127.0.0.1";
					info["port"] = m_roomPort;
					list.Add(info);
				}
			}
			return list;
		}

		private static ksJSON Answer(string field, string text)
		{
			ksJSON answer = new ksJSON();
			answer[field] = text;
			return answer;
		}

		/// <summary>
		/// A missing field, or a request that is not an object, reads as null.
		/// </summary>
		private static string Field(ksJSON request, string name)
		{
			return (string)request.GetField(name, new ksJSON());
		}
	}
}
