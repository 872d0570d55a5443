/*
 * Opens a TCP connection to a host, upgrades it with an HTTP request, and then serves queued reads
 * and writes on background threads, reporting status through a ConnectionHandler. Connect resolves
 * the address and starts a connect thread. That thread runs the TCP connect and the handshake,
 * sets mConnected, and starts the read and write threads. Read and Write only enqueue requests and
 * do nothing until connected. The read thread fills each buffer in order and calls back, and the
 * write thread sends oldest data first. A worker thread that ends normally or on an error calls
 * Disconnect(true), which stops the threads, closes the socket, reports RESET and clears both
 * queues.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using VALSANO.Reactor;

namespace App.Streaming
{
  class TcpConnection: IConnection
  {
    /// <summary>
    /// Holds the offset reached in the current read request's buffer, not a running total over the
    /// connection, so it drops back toward zero with each new request.
    /// </summary>
    private int mReadCounter = 0;

    private Socket mSocket;
    private IPEndPoint mEndpoint;
    /// <summary>
    /// Set only after the handshake gets a 101 reply, and cleared by Disconnect; Read and Write
    /// drop their requests while it is false.
    /// </summary>
    private bool mConnected = false;

    private Thread        mConnectThread = null;
    private ConnectionHandler mConnectHandler;

    AtomicQueue<ReadRequest>        mReadRequest = new AtomicQueue<ReadRequest>();
    private   bool                  mReadLoop = false;
    private   Thread                mReadThread = null;

    AtomicQueue<WriteRequest>       mWriteRequests = new AtomicQueue<WriteRequest>();
    private   bool                  mWriteLoop = false;
    private   Thread                mWriteThread = null;

    /// <summary>
    /// Serializes Disconnect, which can run on the caller's thread and on either worker thread.
    /// </summary>
    private object mLockObject = new object();

    internal class WriteRequest
    {
      public byte[] Data;
      public WriteHandler Callback;

      public WriteRequest(byte[] bytes, WriteHandler handler)
      {
        Data = bytes;
        Callback = handler;
      }
    }

    /// <summary>
    /// A struct, so ThreadRead advances offset and remainingCount on its own dequeued copy; the
    /// queued value is never updated.
    /// </summary>
    internal struct ReadRequest
    {
      public ReadHandler Callback;
      public int remainingCount;
      public byte[] buffer;
      public int offset;
    }

    // --------------------------------------------------------------

    public int ReadPosition()
    {
      return mReadCounter;
    }
    
    // --------------------------------------------------------------

    public void Connect(string addressIn, int portIn, ConnectionHandler handlerIn)
    {
      mConnectHandler = handlerIn;

      try
      {
        // Keeps only IPv4 and IPv6 addresses; if none remain, First() throws and the catch below
        // logs it and reports UNKNOWN_ERROR to the handler.
        IEnumerable<IPAddress> ips = Dns.GetHostEntry(addressIn).AddressList.Where(ip => ip.AddressFamily == AddressFamily.InterNetwork
          || ip.AddressFamily == AddressFamily.InterNetworkV6);

        IPAddress address = ips.First();
        mEndpoint = new IPEndPoint(address, portIn);

        // Start async connection process
        InitSocket(address.AddressFamily);
        mConnectThread = new Thread(new ThreadStart(ThreadConnect));
        mConnectThread.IsBackground = true;
        mConnectThread.Start();
      }
      catch(Exception e)
      {
        ksLog.Error(this, "Error connecting to " + addressIn, e);
        if(mConnectHandler != null)
          mConnectHandler(ConnectionStatus.UNKNOWN_ERROR);
      }
    }

    // --------------------------------------------------------------
    
    private void InitSocket(AddressFamily addressFamily)
    {
      mSocket = new Socket(addressFamily, SocketType.Stream, ProtocolType.Tcp);
      mSocket.ExclusiveAddressUse = true;
      // With lingering off, Close returns at once instead of waiting for unsent data.
      mSocket.LingerState = new LingerOption(false, 0);
      mSocket.NoDelay = true;
      mSocket.ReceiveBufferSize = 65535;
      mSocket.ReceiveTimeout = 10000;
      mSocket.SendBufferSize = 8192;
      mSocket.SendTimeout = 10000;

      try
      {
        // Some platforms reject the TTL option; that failure is only logged and the socket is
        // still used.
        mSocket.Ttl = 42;
      }
      catch (SocketException e)
      {
        ksLog.Debug("TCP socket TTL option not supported. (" + e.Message + ")");
      }

      mSocket.Blocking = true;
    }


    public bool IsConnected()
    {
      return mConnected;
    }

    // --------------------------------------------------------------

    public void StopThread(Thread thread)
    {
      if(thread != null && thread.IsAlive && thread != Thread.CurrentThread)
      {
        thread.Abort();
      }
    }

    // --------------------------------------------------------------
    
    public void Read(byte[] buffer, int size, ReadHandler completionHandler)
    {
      if(IsConnected() == false)
        return;

       // A size of zero or less is accepted, but ThreadRead then never enters its receive loop, so
       // that request's callback is never called.
       if(buffer.Length < size)
        throw new Exception("Error TCP buffer is too small");

      ReadRequest request;
      request.remainingCount = size;
      request.buffer = buffer;
      request.offset = 0;
      request.Callback = completionHandler;
      mReadRequest.Enqueue(request);
    }

    // --------------------------------------------------------------

    public void Write(byte[] bytes, WriteHandler whenDoneHandler)
    {
      // While not connected the request is dropped and the callback is never called.
      if(IsConnected() == false)
        return;

      mWriteRequests.Enqueue(new WriteRequest(bytes, whenDoneHandler));
    }

    // --------------------------------------------------------------
    
    public void Disconnect(bool immediate)
    {
      // A graceful disconnect waits until the write thread has drained the queue before the
      // threads are stopped. It waits outside the lock, so a read or write thread that fails
      // meanwhile can run its own Disconnect, which clears the queue.
      if(immediate == false)
      {
        // Spins without sleeping until ThreadWrite has dequeued the last request; ThreadWrite only
        // dequeues after the send and its callback finish.
        while(mWriteRequests.Count > 0)
        {
          // finish sending
          continue;
        }
      }

      lock(mLockObject)
      {
        try
        {
          StopThread(mConnectThread);
          StopThread(mReadThread);
          StopThread(mWriteThread);

          mReadLoop = false;
          mWriteLoop = false;

          // Setting mSocket to null makes the loop conditions in ThreadRead and ThreadWrite false,
          // so a worker that was not aborted exits its loop.
          if(mSocket != null)
          {
            if(mSocket.Connected)
              mSocket.Shutdown(SocketShutdown.Both);

            mSocket.Close();
            mSocket = null;
          }
        }
        catch(SocketException)
        {
        }

        // Called on every Disconnect, so after HandleSocketError has reported a status such as
        // TIMEOUT, the handler gets RESET as well.
        mConnectHandler(ConnectionStatus.RESET);
        mConnected = false;
        mReadRequest.Clear();
        mWriteRequests.Clear();
      }
    }
    
    /// <summary>
    /// Does nothing once Disconnect has set mSocket to null, so repeated calls are harmless.
    /// </summary>
    public void AbortConnection()
    {
      if(mSocket != null)
      {
        Disconnect(true);
      }
    }

    // --------------------------------------------------------------

    public void Update()
    {
    }

    // --------------------------------------------------------------

    private void ThreadConnect()
    {
      // Runs on the connect thread. The handshake finishes before the read thread starts, so
      // nothing else reads the socket while readHTTPResponse consumes the reply.
      try
      {
        // Begin the TCP handshake
        mSocket.Connect(mEndpoint);
        
        if(mSocket.Connected)
        {
          sendHTTPHeader();
          if(!readHTTPResponse())
          {
            // A refused upgrade reports REFUSED and starts no worker threads.
            mConnectHandler(ConnectionStatus.REFUSED);
            return;
          }

          // Success; open for business
          mConnected = true;
          // The handler runs before the worker threads start; any Read or Write it issues is
          // queued and served once they run.
          if(mConnectHandler != null)
            mConnectHandler(ConnectionStatus.CONNECTED);

          // Start read and write threads
          mReadLoop = true;
          mReadThread = new Thread(new ThreadStart(ThreadRead));
          mReadThread.IsBackground = true;
          mReadThread.Start();

          mWriteLoop = true;
          mWriteThread = new Thread(new ThreadStart(ThreadWrite));
          mWriteThread.IsBackground = true;
          mWriteThread.Start();
        }
        else
          if(mConnectHandler != null)
            mConnectHandler(ConnectionStatus.UNKNOWN_ERROR);
      }
      catch(SocketException e)
      {
        HandleSocketError(e);
      }
    }

    private void sendHTTPHeader()
    {
      // The upgrade request names the local machine in Host; readHTTPResponse accepts only a 101
      // status in reply.
      string request = "GET / HTTP/1.1\r\n";
      request += "Host: " + Dns.GetHostName() + "\r\n";
      request += "Connection: Upgrade\r\n";
      request += "Upgrade: KSReactor\r\n\r\n";

      byte[] data = Encoding.UTF8.GetBytes(request);
      mSocket.Send(data, data.Length, SocketFlags.None);
    }

    private bool readHTTPResponse()
    {
      // Reads a byte at a time up to the blank line that ends the reply, so whatever the server
      // sends after it is left for the read thread. Receive blocks until the receive timeout, and
      // returns 0 when the server closes the link.
      string response = "";
      byte[] next = new byte[1];
      while(!response.EndsWith("\r\n\r\n", StringComparison.Ordinal) && mSocket.Receive(next, 0, 1, SocketFlags.None) > 0)
        response += (char)next[0];

      // If the server closes before sending anything, the response is empty and the status line
      // splits into one part, which counts as refused.
      string statusLine = response.Split(new string[] {"\r\n"}, StringSplitOptions.None)[0];
      // The status line splits into at most three parts; for "HTTP/1.1 101 Switching Protocols"
      // the code is "101". A line with no space has no code.
      string[] status = statusLine.Split(new char[] {' '}, 3);

      if(status.Length < 2 || status[1] != "101") {
        ksLog.Error("Connection refused: " + response);
        return false;
      }

      return true;
    }
    
    /// <summary>
    /// Polls the request queue without sleeping and serves one request at a time. Receive may
    /// return fewer bytes than asked, so the inner loop repeats. For a 10-byte request that gets 6
    /// and then 4 bytes, offset goes 0, 6, 10, remaining goes 10, 4, 0, and the callback gets 10.
    /// </summary>
    private void ThreadRead()
    {
      try
      {
        while(mSocket != null && mSocket.Connected && mReadLoop)
        {
          if (mReadRequest.Count > 0)
          {
            ReadRequest request = mReadRequest.Dequeue();
            uint total = 0;

            while (request.buffer != null && request.remainingCount > 0 && mReadLoop)
            {
              int amount = mSocket.Receive(request.buffer, request.offset, request.remainingCount, SocketFlags.None);
              // A zero-byte receive means the peer closed the connection; this ends both loops,
              // and a partly filled request never gets its callback.
              if (amount == 0) mReadLoop = false;
              request.remainingCount -= amount;
              request.offset += amount;
              total += (uint)amount;

              mReadCounter = request.offset;

              // Read request is done
              if (request.remainingCount <= 0)
              {
                if (request.remainingCount < 0) ksLog.Warning(this, "Read too much, readAmount is: " + request.remainingCount);
                // Clearing the buffer ends the inner loop, so the next queued request is dequeued.
                request.buffer = null;
                if (request.Callback != null) request.Callback(total);
              }
            }
          }
        }
      }
      catch(SocketException e)
      {
        HandleSocketError(e);
      }
      catch(Exception e)
      {
        // ThreadAbortException comes from Disconnect aborting this thread, so it is not logged.
        if (!(e is ThreadAbortException))
        {
          ksLog.Error("Read Exception: " + e.Message + " " + e.StackTrace);
        }
      }

      Disconnect(true);
    }

    // --------------------------------------------------------------

    private void ThreadWrite()
    {
      try
      {
        while(mSocket != null && mSocket.Connected && mWriteLoop)
        {
          if(mWriteRequests.Count > 0)
          {
            WriteRequest request = mWriteRequests.Peek();
            mSocket.Send(request.Data, request.Data.Length, SocketFlags.None);
            if(request.Callback != null)
              request.Callback((uint)request.Data.Length);
            mWriteRequests.Dequeue();
          }
          else
            Thread.Sleep(16);
        }
      }
      catch(SocketException e)
      {
        HandleSocketError(e);
      }

      Disconnect(true);
    }

    // --------------------------------------------------------------

    private void HandleSocketError(SocketException ex)
    {
      if(mConnectHandler != null)
      {
        switch(ex.SocketErrorCode)
        {
        case SocketError.TimedOut:
          mConnectHandler(ConnectionStatus.TIMEOUT);
          break;

        case SocketError.ConnectionAborted:
          mConnectHandler(ConnectionStatus.ABORTED);
          break;

        case SocketError.ConnectionRefused:
          mConnectHandler(ConnectionStatus.REFUSED);
          break;

        case SocketError.ConnectionReset:
          mConnectHandler(ConnectionStatus.RESET);
          break;

        default:
          ksLog.Error(this, "Socket Exception " + ex.SocketErrorCode, ex);
          mConnectHandler(ConnectionStatus.UNKNOWN_ERROR);
          break;
        }
      }
      else
        ksLog.Error(this, "Socket Exception", ex);
    }
  }
}
