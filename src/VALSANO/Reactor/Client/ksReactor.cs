using System;
using System.Reflection;

namespace VALSANO.Reactor.Client
{
	/// <summary>
	/// The calls a game engine makes: the one service, the per-frame update, input, controller
	/// registration and quitting.
	/// </summary>
	public static class ksReactor
	{
		private static ksService m_service = new ksService();

		public static ksService Service { get { return m_service; } }

		/// <summary>
		/// Call once every frame with the seconds since the last one.
		/// </summary>
		public static void Update(float deltaTime)
		{
			m_service.Update(deltaTime);
		}

		public static void SetButton(uint button, bool down)
		{
			m_service.InputMarshaller.SetButton(button, down);
		}

		public static void SetAxis(uint axis, float value)
		{
			m_service.InputMarshaller.SetAxis(axis, value);
		}

		/// <summary>
		/// Registers every ksPlayerController type in the assembly.
		/// </summary>
		public static void RegisterPlayerControllers(Assembly assembly)
		{
			m_service.PlayerControllerFactory.RegisterFromAssembly(assembly);
		}

		public static bool RegisterPlayerController(Type type)
		{
			return m_service.PlayerControllerFactory.Register(type);
		}

		/// <summary>
		/// Call when the application quits: disconnects from every room at once.
		/// </summary>
		public static void Quit()
		{
			m_service.ApplicationQuit();
		}
	}
}
