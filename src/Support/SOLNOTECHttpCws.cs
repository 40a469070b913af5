/*
 * A small HTTP server for requests that devices send to this machine, such as event notices.
 * Link starts it on a prefix like http://+:55010/listener/; each request is answered 200 and its
 * path and body handed to onRequest. onDuplicate tells that the prefix or port is already taken.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
  public class SOLNOTECHttpCws : IDisposable
  {
    public Action<string> onConsole;
    public Action<string, Exception> onException;
    public Action onDuplicate;
    public Action<string, string> onRequest;

    /// <summary>
    /// Start errors that mean the prefix or its port is taken: the address is in use (Linux,
    /// macOS, Windows sockets) or the prefix is registered already (Windows; 400 from the managed
    /// listener).
    /// </summary>
    static readonly int[] taken = { 98, 48, (int)SocketError.AddressAlreadyInUse, 183, 32, 400 };

    HttpListener listener;

    public bool IsSupported
    {
      get { return HttpListener.IsSupported; }
    }

    public bool IsListening
    {
      get { return listener?.IsListening ?? false; }
    }

    public bool Link(string prefix)
    {
      onConsole?.Invoke($"SOLNOTECHttpCws.Link({prefix})");

      var l = new HttpListener();
      try
      {
        l.Prefixes.Add(prefix);
        l.Start();
      }
      catch (HttpListenerException e)
      {
        onConsole?.Invoke($"SOLNOTECHttpCws.Link({prefix}) failed: {e.Message}");
        if (Array.IndexOf(taken, e.ErrorCode) >= 0)
          onDuplicate?.Invoke();
        l.Close();
        return false;
      }

      listener = l;
      new Thread(() => serve(l)) { Name = "SOLNOTECHttpCws", IsBackground = true }.Start();
      return true;
    }

    void serve(HttpListener l)
    {
      while (l.IsListening)
      {
        HttpListenerContext context;
        try
        {
          context = l.GetContext();
        }
        catch (Exception)
        {
          return;
        }

        try
        {
          string body;
          using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8))
            body = reader.ReadToEnd();
          context.Response.StatusCode = 200;
          context.Response.Close();

          onRequest?.Invoke(context.Request.Url.AbsolutePath, body);
        }
        catch (Exception e)
        {
          onException?.Invoke("SOLNOTECHttpCws.serve()", e);
        }
      }
    }

    public void Dispose()
    {
      HttpListener l = listener;
      listener = null;
      l?.Close();
    }
  }
}
