// Starts the stand-in room server: ReactorServer.exe PORT [--model FILE] [--limit N] [--controller TYPE]
// [--web WEBPORT], the last also starting the stand-in web API on WEBPORT.
using System;
using System.Threading;

namespace ReactorServer
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 8000;
			string model = null;
			int limit = 0;
			uint controller = 1;
			int webPort = -1;
			for (int i = 1; i + 1 < args.Length; i += 2)
			{
				if (args[i] == "--model") { model = args[i + 1]; }
				else if (args[i] == "--limit") { limit = int.Parse(args[i + 1]); }
				else if (args[i] == "--controller") { controller = uint.Parse(args[i + 1]); }
				else if (args[i] == "--web") { webPort = int.Parse(args[i + 1]); }
			}
			RoomServer server = new RoomServer(port, model, limit, controller);
			server.Start();
			Console.WriteLine("Room server listening on port " + server.Port);
			if (webPort >= 0)
			{
				WebServer web = new WebServer(webPort, server.Port);
				web.Start();
				Console.WriteLine("Web API listening on " + web.Address);
			}
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
