/*
 * A static, channel-based logger: every Debug, Info, Warning, Error, Fatal and exception overload
 * funnels into Log with a fixed level, an optional exception and an optional context object.
 * Channels are dot-separated names taken from a string or from the type argument of the call.
 * Handlers are registered per channel with a level mask and a bubbling switch. A message goes
 * first to handlers on its exact channel, then to each shorter dotted prefix, and finally to Root,
 * until an invoked handler that disallows bubbling stops it. The static constructor registers
 * LogToUnity on Root, forwarding to the Unity console.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VALSANO.Reactor
{
// Inspired by Apache log4net: https://logging.apache.org/log4net/
public class ksLog
{
  // Bitmask
  [System.Flags]
  public enum Level : byte
  {
    /// <summary>
    /// Each level is one bit, so a mask can combine several; ALL sets all eight bits, and a handler
    /// runs when mask AND level is non-zero.
    /// </summary>
    ALL         = 0xFF,
    DEBUG       = 1,
    INFO        = 2,
    WARNING     = 4,
    ERROR       = 8,
    FATAL       = 16,
  }

  public const string ROOT_CHANNEL = "Root";

  public delegate void LogHandler( Level level, string channel, string message, System.Exception exception, object context );

  /// <summary>
  /// One registration: the callback, the levels it accepts and whether the message may continue to
  /// parent channels after it runs.
  /// </summary>
  private struct Logger
  {
    public LogHandler Handler;
    public Level      LevelMask;
    public bool       AllowBubbling;
  }
  
  /// <summary>
  /// Handler lists keyed by channel name; a list stays in the map after its last handler is
  /// unregistered, and HandleLog treats it like no entry.
  /// </summary>
  private static Dictionary< string, List< Logger > >     m_loggers;

  static ksLog()
  {
    m_loggers           = new Dictionary< string, List< Logger > >();
    
    // All bits except DEBUG, 0xFF & ~0x01 = 0xFE, so debug messages reach the Unity console only
    // through some other handler.
    var unityMask       = Level.ALL & ~Level.DEBUG;
    RegisterHandler( LogToUnity, unityMask, true ); // Must be in root
  }

  /// <summary>
  /// Private constructor: the class is used only through its static members.
  /// </summary>
  private ksLog()
  {
  }
  
  /// <summary>
  /// The channel is named by the type argument T, not the runtime type, so passing this logs under
  /// the class whose code makes the call, even for a derived instance.
  /// </summary>
  public static void Debug< T >( T channel, string message ) where T : class
  {
    Log( channel, message, null, Level.DEBUG, null );
  }
  
  /// <summary>
  /// Debug("a", "b") binds to the generic overload with "a" as the channel, because string matches
  /// the message parameter better than object; only a non-string second argument selects the
  /// context overload, and the same holds for Info, Warning and Error.
  /// </summary>
  public static void Debug( string message )
  {
    Log( ROOT_CHANNEL, message, null, Level.DEBUG, null );
  }
  
  public static void Debug< T >( T channel, string message, object context ) where T : class
  {
    Log( channel, message, null, Level.DEBUG, context );
  }

  public static void Debug( string message, object context )
  {
    Log( ROOT_CHANNEL, message, null, Level.DEBUG, context );
  }

  public static void Info< T >( T channel, string message ) where T : class
  {
    Log( channel, message, null, Level.INFO, null );
  }

  public static void Info( string message )
  {
    Log( ROOT_CHANNEL, message, null, Level.INFO, null );
  }

  public static void Info< T >( T channel, string message, object context ) where T : class
  {
    Log( channel, message, null, Level.INFO, context );
  }

  public static void Info( string message, object context )
  {
    Log( ROOT_CHANNEL, message, null, Level.INFO, context );
  }
  
  public static void Warning< T >( T channel, string message ) where T : class
  {
    Log( channel, message, null, Level.WARNING, null );
  }

  public static void Warning( string message )
  {
    Log( ROOT_CHANNEL, message, null, Level.WARNING, null );
  }

  public static void Warning< T >( T channel, string message, object context ) where T : class
  {
    Log( channel, message, null, Level.WARNING, context );
  }

  public static void Warning( string message, object context )
  {
    Log( ROOT_CHANNEL, message, null, Level.WARNING, context );
  }

  public static void Error< T >( T channel, string message ) where T : class
  {
    Log( channel, message, null, Level.ERROR, null );
  }
  
  /// <summary>
  /// An Exception argument binds here rather than to the object context overload, since Exception
  /// is the more specific parameter type.
  /// </summary>
  public static void Error< T >( T channel, string message, System.Exception exception ) where T : class
  {
    Log( channel, message, exception, Level.ERROR, null );
  }

  public static void Error( string message )
  {
    Log( ROOT_CHANNEL, message, null, Level.ERROR, null );
  }

  public static void Error( string message, System.Exception exception )
  {
    Log( ROOT_CHANNEL, message, exception, Level.ERROR, null );
  }

  public static void Error< T >( T channel, string message, object context ) where T : class
  {
    Log( channel, message, null, Level.ERROR, context );
  }

  public static void Error< T >( T channel, string message, System.Exception exception, object context ) where T : class
  {
    Log( channel, message, exception, Level.ERROR, context );
  }
  
  public static void Error( string message, object context )
  {
    Log( ROOT_CHANNEL, message, null, Level.ERROR, context );
  }

  public static void Error( string message, System.Exception exception, object context )
  {
    Log( ROOT_CHANNEL, message, exception, Level.ERROR, context );
  }

  /// <summary>
  /// With a null message, LogToUnity writes no text line, only the exception.
  /// </summary>
  public static void LogException< T >( T channel, System.Exception exception ) where T : class
  {
    Log( channel, null, exception, Level.ERROR, null );
  }
  
  public static void LogException( System.Exception exception )
  {
    Log( ROOT_CHANNEL, null, exception, Level.ERROR, null );
  }
  
  public static void LogException< T >( T channel, System.Exception exception, object context ) where T : class
  {
    Log( channel, null, exception, Level.ERROR, context );
  }

  public static void LogException( System.Exception exception, object context )
  {
    Log( ROOT_CHANNEL, null, exception, Level.ERROR, context );
  }

  /// <summary>
  /// The exception comes last and is optional, so Fatal(channel, message) logs without one.
  /// </summary>
  public static void Fatal< T >( T channel, string message, System.Exception exception=null ) where T : class
  {
    Log( channel, message, exception, Level.FATAL, null );
  }
  
  public static void Fatal( string message, System.Exception exception=null )
  {
    Log( ROOT_CHANNEL, message, exception, Level.FATAL, null );
  }
  
  public static void Fatal< T >( T channel, string message, object context, System.Exception exception=null ) where T : class
  {
    Log( channel, message, exception, Level.FATAL, context );
  }

  public static void Fatal( string message, object context, System.Exception exception=null )
  {
    Log( ROOT_CHANNEL, message, exception, Level.FATAL, context );
  }
  
  public static void FatalException< T >( T channel, System.Exception exception ) where T : class
  {
    Log( channel, null, exception, Level.FATAL, null );
  }
  
  public static void FatalException( System.Exception exception )
  {
    Log( ROOT_CHANNEL, null, exception, Level.FATAL, null );
  }
  
  public static void FatalException< T >( T channel, System.Exception exception, object context ) where T : class
  {
    Log( channel, null, exception, Level.FATAL, context );
  }

  public static void FatalException( System.Exception exception, object context )
  {
    Log( ROOT_CHANNEL, null, exception, Level.FATAL, context );
  }

  // Registers a log handler for the given channel.
  //
  // If you take control of the log, it's your responsibility to call the original handler if you do not
  // want to discard log messages.
  public static void RegisterHandler< T >( T channel, LogHandler handler, Level levelMask=Level.ALL, bool allowBubbling=true ) where T : class
  {
    string channelName  = GetChannelName( channel );

    if( !m_loggers.ContainsKey( channelName ) )
    {
      m_loggers[channelName] = new List<Logger>();
    }
    else
    {
      // An existing registration of the same delegate on this channel is dropped first, so
      // registering again replaces its mask and bubbling and moves it to the end of the call order
      // instead of adding a duplicate.
      UnregisterHandler( channelName, handler );
    }

    Logger logger       = new Logger();
    logger.Handler      = handler;
    logger.LevelMask    = levelMask;
    logger.AllowBubbling = allowBubbling;
    // Handlers on one channel run in registration order.
    m_loggers[channelName].Add( logger );
  }
  
  // Shortcut for Root channel.
  public static void RegisterHandler( LogHandler handler, Level levelMask=Level.ALL, bool allowBubbling=true )
  {
    RegisterHandler< string >( ROOT_CHANNEL, handler, levelMask, true );
  }
  
  // Returns false if the handler wasn't registered for that channel, true otherwise
  public static bool UnregisterHandler< T >( T channel, LogHandler handler ) where T : class
  {
    string channelName  = GetChannelName( channel );
    
    if( !m_loggers.ContainsKey( channelName ) )
    {
      return false;
    }

    var loggers         = m_loggers[channelName];
    // Removes only the first matching entry; RegisterHandler keeps at most one per delegate and
    // channel.
    for( int i = 0; i < loggers.Count; i++ )
    {
      if( loggers[i].Handler == handler )
      {
        loggers.RemoveAt( i );
        return true;
      }
    }

    return false;
  }

  // Shortcut for Root channel.
  public static bool UnregisterHandler( LogHandler handler )
  {
    return UnregisterHandler< string >( ROOT_CHANNEL, handler );
  }
  
  // Returns the channel name.
  private static string GetChannelName< T >( T channel ) where T : class
  {
    // A null channel of any type logs to Root.
    if( channel == null )
    {
      return ROOT_CHANNEL;
    }
    
		if( channel is string )
		{
			return channel as string;
		}
    
		// Type.ToString gives the namespace-qualified name, with an arity suffix and type
		// arguments after a backtick for generic types, which are cut: a List<int> channel becomes
		// System.Collections.Generic.List. Nested types keep their '+' separator, which Log does
		// not split on.
		string fullName     = typeof( T ).ToString();
    int backtickIndex   = fullName.IndexOf( '`' );
    if( backtickIndex > 0 )
    {
      fullName          = fullName.Substring( 0, backtickIndex );
    }

    return fullName;
  }

  // Actually logs some stuffs.
  internal static void Log< T >( T channel, string message, System.Exception exception, Level level, object context ) where T : class
  {
    string channelName  = GetChannelName( channel );
    if( channelName == null || channelName == ROOT_CHANNEL )
    {
      // Root has no parent channels, so its handlers' bubbling result does not matter.
      HandleLog( channelName, ROOT_CHANNEL, message, exception, level, context );
      return;
    }
    
    var loggerNameStack = new Stack< string >();
    // Pushed first so it is popped last, after every more specific channel.
    loggerNameStack.Push( ROOT_CHANNEL );
    
    // Create all bubbled-up nodes.
    // Note that we push the names onto the stack in reverse order.
    //
    // For example:
    //   Foo.Bar.Baz     becomes    ["Root", "Foo", "Foo.Bar", "Foo.Bar.Baz"]
    var parts           = channelName.Split( new char[]{'.'} );
    string name         = null;
    foreach( var part in parts )
    {
      if( name == null )
      {
        name            = part;
      }
      else
      {
        name            = name + '.' + part;
      }

      loggerNameStack.Push( name );
    }

    while( loggerNameStack.Count > 0 )
    {
      // A handler that disallows bubbling on Foo.Bar keeps the message from Foo and Root,
      // including the Unity handler.
      if( !HandleLog( channelName, loggerNameStack.Pop(), message, exception, level, context ) )
      {
        break;
      }
    }
  }

  private static bool HandleLog( string channel, string handlerChannel, string message, System.Exception exception, Level level, object context )
  {
    if( channel == null )
    {
      channel           = ROOT_CHANNEL;
    }
    
    // A channel with no registered list passes the message on.
    if( !m_loggers.ContainsKey( handlerChannel ) )
    {
      return true;
    }
    
    var loggers         = m_loggers[handlerChannel];
    bool allowBubbling  = true;

    foreach( var logger in loggers )
    {
      // Only loggers whose mask includes the level run, and only they can stop bubbling: a
      // WARNING-only handler with AllowBubbling false does not block an ERROR.
      if( (logger.LevelMask & level) != 0 )
      {
        // Handlers receive the originating channel, not the channel they are registered on.
        logger.Handler.Invoke( level, channel, message, exception, context );
        allowBubbling   = allowBubbling && logger.AllowBubbling;
      }
    }
    
    return allowBubbling;
  }

  public static void LogToUnity( Level level, string channel, string message, System.Exception e, object context )
  {
    if( message != null )
    {
      // An error on Root, for example, gets the prefix "[ERROR; Root] ".
      string prefix     = "[" + level + "; " + channel + "] ";
      switch( level )
      {
        case Level.DEBUG:
        case Level.INFO:
          // A context object that is not a UnityEngine.Object is passed on as null.
          UnityEngine.Debug.Log( prefix + message, context as UnityEngine.Object );
          break;
        
        case Level.WARNING:
          UnityEngine.Debug.LogWarning( prefix + message, context as UnityEngine.Object );
          break;
        
        case Level.ERROR:
        case Level.FATAL:
          UnityEngine.Debug.LogError( prefix + message, context as UnityEngine.Object );
          break;
      }
    }

    // The exception is logged separately, after any message line and without the context object.
    if( e != null )
    {
      UnityEngine.Debug.LogException( e );
    }
  }
}

}
