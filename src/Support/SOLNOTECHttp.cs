/*
 * Sends one HTTP request at a time and waits for its answer, any method included (GET, POST,
 * SUBSCRIBE). After each send Answered, Succeeded (a 2xx status), Status, Response and
 * NoAnswerReason describe the outcome, until the next send replaces them.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
  public class SOLNOTECHttp : IDisposable
  {
    readonly HttpClient client;
    readonly bool keepAlive;

    public SOLNOTECHttp(bool keepAlive, bool acceptAnyCertificate)
    {
      this.keepAlive = keepAlive;
      var handler = new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false };
      if (acceptAnyCertificate)
        handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => true;
      client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// Seconds a send may take before it counts as unanswered.
    /// </summary>
    public int TimeOut { get; set; } = 30;
    public Action<string> onConsole;

    public bool Answered { get; private set; }
    public bool Succeeded { get; private set; }
    public int Status { get; private set; }
    public HttpResponseMessage Response { get; private set; }
    public string NoAnswerReason { get; private set; } = string.Empty;

    /// <summary>
    /// Returns the body of any answer, an error status included, and null when none came.
    /// </summary>
    public string sendString(string method, string url, string body, Dictionary<string, string> headers, string contentType)
    {
      onConsole?.Invoke($"SOLNOTECHttp.sendString({method} {url})");

      Response?.Dispose();
      Response = null;
      Answered = Succeeded = false;
      Status = 0;
      NoAnswerReason = string.Empty;

      try
      {
        var request = new HttpRequestMessage(new HttpMethod(method), url);
        request.Headers.ConnectionClose = !keepAlive;
        if (headers != null)
          foreach (KeyValuePair<string, string> h in headers)
            request.Headers.TryAddWithoutValidation(h.Key, h.Value);
        if (body != null)
        {
          request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(body));
          request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
        }

        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(TimeOut)))
        {
          Response = client.Send(request, cts.Token);
          string text = Response.Content.ReadAsStringAsync(cts.Token).GetAwaiter().GetResult();
          Answered = true;
          Status = (int)Response.StatusCode;
          Succeeded = Response.IsSuccessStatusCode;
          return text;
        }
      }
      catch (Exception e)
      {
        NoAnswerReason = e.Message;
        onConsole?.Invoke($"SOLNOTECHttp.sendString({method} {url}) no answer: {e.Message}");
        return null;
      }
    }

    public void Dispose()
    {
      Response?.Dispose();
      client.Dispose();
    }
  }
}
