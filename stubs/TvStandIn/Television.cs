/*
 * Stand-in for the networked TV, a device that is not rebuilt here: a plain HTTP server on
 * 127.0.0.1 that answers what the driver sends, from state of its own. GET nrc/sdd_0.xml gives the
 * description, naming X_GetEncryptSessionId only for an encrypted set. SOAP on nrc/control_0 takes
 * keys, app launches, the app list, PIN display and check, session opening and encrypted commands;
 * SOAP on dmr/control_0 reads and sets volume and mute. SUBSCRIBE on the two event paths answers
 * SID and TIMEOUT, then NOTIFY sends the current state to the callback at once and again on every
 * change. The encrypted framing is the project's own VieraKeys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using SOLNOTEC.Devices;

namespace TvStandIn
{
  /// <summary>
  /// One background thread takes requests in turn: serve reads the body, routes by method and path
  /// to description, soap or subscribe, then writes the status and reply. soap checks the envelope
  /// and the SOAPAction header before run performs the operation, and decryptCommand feeds a
  /// decrypted command back into run with wasEncrypted set. decryptCommand succeeds only after
  /// checkPin has issued an application key and openSession has opened a session for it. Changes to
  /// power, volume or mute call notify, which chains NOTIFY sends so they leave in order.
  /// </summary>
  public class Television : IDisposable
  {
    const string nrcUrn = "urn:panasonic-com:service:p00NetworkControl:1";
    const string dmrUrn = "urn:schemas-upnp-org:service:RenderingControl:1";

    readonly int port;
    readonly bool encrypted;
    readonly Dictionary<string, string> apps;
    readonly Action<string> print;
    readonly object sync = new object();
    readonly HttpClient notifier = new HttpClient();
    readonly Dictionary<string, string> appKeys = new Dictionary<string, string>();
    readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
    readonly Dictionary<string, int> sequences = new Dictionary<string, int>();
    /// <summary>
    /// SID to the service (nrc or dmr) and the subscriber's callback URL.
    /// </summary>
    readonly Dictionary<string, KeyValuePair<string, string>> subscribers = new Dictionary<string, KeyValuePair<string, string>>();
    HttpListener listener;
    /// <summary>
    /// Notices are sent one after another, in the order the changes happened.
    /// </summary>
    Task sending = Task.CompletedTask;
    VieraKeys pinKeys;
    int eventKey;

    public Television(int port, bool encrypted, IDictionary<string, string> apps, Action<string> print)
    {
      this.port = port;
      this.encrypted = encrypted;
      this.apps = new Dictionary<string, string>(apps ?? new Dictionary<string, string>());
      this.print = print;
    }

    public string power { get; private set; } = "power_on";
    public int volume { get; private set; } = 20;
    public bool mute { get; private set; }
    /// <summary>
    /// The PIN shown on screen, empty when none is.
    /// </summary>
    public string pin { get; private set; } = string.Empty;

    public void Start()
    {
      listener = new HttpListener();
      listener.Prefixes.Add($"http://127.0.0.1:{port}/");
      listener.Start();
      new Thread(serve) { IsBackground = true, Name = "Television" }.Start();
      print($"TV stand-in on http://127.0.0.1:{port}/ encrypted:{encrypted}");
    }

    public void Dispose()
    {
      listener?.Close();
      notifier.Dispose();
    }

    /// <summary>
    /// A line of standard input: power_on, power_off or standby.
    /// </summary>
    public void command(string line)
    {
      line = (line ?? string.Empty).Trim().ToLowerInvariant();
      if (line != "power_on" && line != "power_off" && line != "standby")
      {
        print($"unknown command '{line}' (power_on, power_off, standby)");
        return;
      }
      lock (sync)
        power = line;
      print($"power {line}");
      notify("nrc");
    }

    public void setVolume(int level)
    {
      lock (sync)
        volume = Math.Max(0, Math.Min(100, level));
      print($"volume {volume}");
      notify("dmr");
    }

    public void setMute(bool on)
    {
      lock (sync)
        mute = on;
      print($"mute {(on ? "on" : "off")}");
      notify("dmr");
    }

    void serve()
    {
      HttpListener l = listener;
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

        string body;
        try
        {
          using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            body = reader.ReadToEnd();
        }
        catch (Exception e) when (e is ObjectDisposedException || e is HttpListenerException || e is IOException)
        {
          continue;
        }

        int status = 200;
        string reply = string.Empty;
        string path = context.Request.Url.AbsolutePath.Trim('/');
        string subscribed = null;
        try
        {
          // Anything other than these three method and path pairs gets 404, UNSUBSCRIBE included,
          // although UPnP eventing defines UNSUBSCRIBE to end a subscription.
          if (context.Request.HttpMethod == "GET" && path == "nrc/sdd_0.xml")
            reply = description();
          else if (context.Request.HttpMethod == "POST" && (path == "nrc/control_0" || path == "dmr/control_0"))
            reply = soap(path.Substring(0, 3), body, context.Request.Headers["SOAPAction"], out status);
          else if (context.Request.HttpMethod == "SUBSCRIBE" && (path == "nrc/event_0" || path == "dmr/event_0"))
            subscribed = subscribe(path.Substring(0, 3), context.Request, context.Response, out status);
          else
            status = 404;
        }
        catch (Exception e)
        {
          print($"error {e.Message}");
          status = 500;
        }

        byte[] bytes = Encoding.UTF8.GetBytes(reply);
        try
        {
          context.Response.StatusCode = status;
          context.Response.ContentType = "text/xml; charset=\"utf-8\"";
          context.Response.OutputStream.Write(bytes, 0, bytes.Length);
          context.Response.Close();
        }
        catch (Exception e) when (e is ObjectDisposedException || e is HttpListenerException || e is IOException)
        {
          continue;
        }

        if (subscribed != null)
          notify(subscribed.Substring(0, 3), subscribed.Substring(4));
      }
    }

    string description()
    {
      string actions = "<action><name>X_SendKey</name></action><action><name>X_LaunchApp</name></action>"
                       + "<action><name>X_GetAppList</name></action><action><name>X_DisplayPinCode</name></action>"
                       + "<action><name>X_RequestCloseDisplayPinCode</name></action>"
                       + (encrypted ? "<action><name>X_GetEncryptSessionId</name></action><action><name>X_DecryptCommand</name></action>" : string.Empty);
      return "<?xml version=\"1.0\"?><scpd xmlns=\"urn:schemas-upnp-org:service-1-0\"><actionList>" + actions + "</actionList></scpd>";
    }

    /// <summary>
    /// The request is a SOAP envelope holding the operation element; the element's namespace and
    /// the quoted SOAPAction header must both name this service, else the action is invalid.
    /// </summary>
    string soap(string service, string body, string soapAction, out int status)
    {
      XmlElement operation = parse(body);
      operation = operation.LocalName == "Envelope" ? operation.SelectSingleNode("*[local-name()='Body']/*") as XmlElement : null;

      string urn = service == "nrc" ? nrcUrn : dmrUrn;
      string name = operation?.LocalName ?? string.Empty;
      string inner = string.Empty;
      string error = operation == null || operation.NamespaceURI != urn || soapAction != $"\"{urn}#{name}\""
        ? "401 Invalid Action"
        : run(service, name, operation, false, out inner);
      if (error != null)
      {
        status = 500;
        print($"refused {name}: {error}");
        return envelope("<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail>"
                        + "<UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>" + error.Substring(0, 3)
                        + "</errorCode><errorDescription>" + SecurityElement.Escape(error.Substring(4))
                        + "</errorDescription></UPnPError></detail></s:Fault>");
      }
      status = 200;
      return envelope(response(name, urn, inner));
    }

    static string envelope(string content)
    {
      return "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>"
             + content + "</s:Body></s:Envelope>";
    }

    static string response(string name, string urn, string inner)
    {
      return $"<u:{name}Response xmlns:u=\"{urn}\">{inner}</u:{name}Response>";
    }

    /// <summary>
    /// Runs one operation; null on success with the reply's content in inner, otherwise
    /// "code description".
    /// </summary>
    string run(string service, string name, XmlElement op, bool wasEncrypted, out string inner)
    {
      inner = string.Empty;
      bool plainOnly = name == "X_DisplayPinCode" || name == "X_RequestCloseDisplayPinCode"
                       || name == "X_GetEncryptSessionId" || name == "X_DecryptCommand";
      if (service == "nrc" && encrypted && !wasEncrypted && !plainOnly)
        return "401 Encrypted command required";

      switch (service + "/" + name)
      {
        case "nrc/X_SendKey":
          // Keys and app launches are only printed, and power, volume and mute stay as they were,
          // whereas a real set acts on them. Power changes only through command.
          print($"key {field(op, "X_KeyEvent")}");
          return null;
        case "nrc/X_LaunchApp":
          print($"launch {field(op, "X_Data")}");
          return null;
        case "nrc/X_GetAppList":
          inner = "<X_AppList>" + SecurityElement.Escape(string.Concat(apps.Select(a => $"vc_app'product_id={a.Value}'{a.Key}'"))) + "</X_AppList>";
          return null;
        case "nrc/X_DisplayPinCode":
          return displayPin(out inner);
        case "nrc/X_RequestCloseDisplayPinCode":
          return checkPin(field(op, "X_PinCode"), out inner);
        case "nrc/X_GetEncryptSessionId":
          return openSession(field(op, "X_ApplicationId"), field(op, "X_EncInfo"), out inner);
        case "nrc/X_DecryptCommand":
          return decryptCommand(field(op, "X_ApplicationId"), field(op, "X_EncInfo"), out inner);
        case "dmr/GetVolume":
          inner = $"<CurrentVolume>{volume}</CurrentVolume>";
          return null;
        case "dmr/GetMute":
          inner = $"<CurrentMute>{(mute ? 1 : 0)}</CurrentMute>";
          return null;
        case "dmr/SetVolume":
          int level;
          if (!int.TryParse(field(op, "DesiredVolume"), out level))
            return "402 Invalid Args";
          setVolume(level);
          return null;
        case "dmr/SetMute":
          setMute(field(op, "DesiredMute") != "0");
          return null;
        default:
          return "401 Invalid Action";
      }
    }

    string displayPin(out string inner)
    {
      byte[] challenge = RandomNumberGenerator.GetBytes(16);
      string code = RandomNumberGenerator.GetInt32(10000).ToString("d4");
      lock (sync)
      {
        pinKeys = VieraKeys.forPin(Convert.ToBase64String(challenge));
        pin = code;
      }
      // The PIN goes to the console, where a real set would show it on screen.
      print($"PIN {code}");
      inner = $"<X_PinCode>{Convert.ToBase64String(challenge)}</X_PinCode>";
      return null;
    }

    /// <summary>
    /// A right PIN registers a new application ID with its key; right or wrong, the PIN is gone.
    /// </summary>
    string checkPin(string encryptedPin, out string inner)
    {
      inner = string.Empty;
      VieraKeys keys;
      string shown;
      lock (sync)
      {
        keys = pinKeys;
        shown = pin;
        pinKeys = null;
        pin = string.Empty;
      }
      if (keys == null)
        return "600 No PIN displayed";
      string typed = field(parse("<c>" + keys.decrypt(encryptedPin) + "</c>"), "X_PinCode");
      if (typed != shown)
        return "600 Invalid PIN";

      string appId = Convert.ToHexString(RandomNumberGenerator.GetBytes(7));
      string encKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
      lock (sync)
        appKeys[appId] = encKey;
      print($"paired application {appId}");
      inner = "<X_EncResult>" + keys.encrypt($"<X_ApplicationId>{appId}</X_ApplicationId><X_EncKey>{encKey}</X_EncKey>") + "</X_EncResult>";
      return null;
    }

    VieraKeys keysFor(string appId)
    {
      lock (sync)
        return appKeys.TryGetValue(appId, out string key) ? VieraKeys.forSession(key) : null;
    }

    string openSession(string appId, string encInfo, out string inner)
    {
      inner = string.Empty;
      VieraKeys keys = keysFor(appId);
      if (keys == null)
        return "600 Unknown application";
      if (field(parse("<c>" + keys.decrypt(encInfo) + "</c>"), "X_ApplicationId") != appId)
        return "600 Application check failed";

      string sessionId = RandomNumberGenerator.GetInt32(1, int.MaxValue).ToString();
      lock (sync)
      {
        sessions[appId] = sessionId;
        sequences[appId] = 0;
      }
      print($"session {sessionId} for {appId}");
      inner = "<X_EncResult>" + keys.encrypt($"<X_SessionId>{sessionId}</X_SessionId>") + "</X_EncResult>";
      return null;
    }

    /// <summary>
    /// The command must carry the application's current session and a sequence number above the
    /// last one; its reply goes back encrypted with the same keys.
    /// </summary>
    string decryptCommand(string appId, string encInfo, out string inner)
    {
      inner = string.Empty;
      VieraKeys keys = keysFor(appId);
      if (keys == null)
        return "600 Unknown application";
      XmlElement command = parse("<c>" + keys.decrypt(encInfo) + "</c>");
      int sequence;
      int.TryParse(field(command, "X_SequenceNumber"), out sequence);
      lock (sync)
      {
        if (!sessions.TryGetValue(appId, out string sessionId) || sessionId != field(command, "X_SessionId"))
          return "600 Session expired";
        if (sequence <= sequences[appId])
          return "600 Sequence number reused";
        sequences[appId] = sequence;
      }

      var original = command.SelectSingleNode("*[local-name()='X_OriginalCommand']/*") as XmlElement;
      if (original == null)
        return "402 Invalid Args";
      string result;
      string error = run("nrc", original.LocalName, original, true, out result);
      if (error != null)
        return error;
      inner = "<X_EncResult>" + keys.encrypt(response(original.LocalName, nrcUrn, result)) + "</X_EncResult>";
      return null;
    }

    /// <summary>
    /// A new subscription needs CALLBACK and NT; a renewal names a SID this set gave out. Returns
    /// "service sid" when the current state is to be sent.
    /// </summary>
    string subscribe(string service, HttpListenerRequest request, HttpListenerResponse reply, out int status)
    {
      string sid = request.Headers["SID"];
      string callback = (request.Headers["CALLBACK"] ?? string.Empty).Trim('<', '>', ' ');
      bool isNew = string.IsNullOrEmpty(sid);
      lock (sync)
      {
        if (isNew && (callback == string.Empty || request.Headers["NT"] != "upnp:event"))
        {
          status = 412;
          return null;
        }
        if (!isNew && !subscribers.ContainsKey(sid))
        {
          status = 412;
          return null;
        }
        if (isNew)
        {
          sid = "uuid:" + Guid.NewGuid();
          subscribers[sid] = new KeyValuePair<string, string>(service, callback);
        }
      }
      print($"subscribed {service} {sid}{(isNew ? " " + callback : " renewed")}");
      reply.Headers["SID"] = sid;
      // No subscription here ever lapses, though TIMEOUT announces 300 seconds. Under UPnP
      // eventing a device may drop a subscription that is not renewed in time.
      reply.Headers["TIMEOUT"] = "Second-300";
      status = 200;
      return isNew ? service + " " + sid : null;
    }

    void notify(string service, string onlySid = null)
    {
      List<KeyValuePair<string, KeyValuePair<string, string>>> targets;
      string body;
      lock (sync)
      {
        targets = subscribers.Where(s => s.Value.Key == service && (onlySid == null || s.Key == onlySid)).ToList();
        string property = service == "nrc"
          ? $"<EventLogList>{power}</EventLogList>"
          : "<LastChange>" + SecurityElement.Escape($"<Event><InstanceID val=\"0\"><CurrentVolume channel=\"Master\" val=\"{volume}\"/>"
                                                   + $"<CurrentMute channel=\"Master\" val=\"{(mute ? 1 : 0)}\"/></InstanceID></Event>") + "</LastChange>";
        body = "<?xml version=\"1.0\"?><e:propertyset xmlns:e=\"urn:schemas-upnp-org:event-1-0\"><e:property>" + property + "</e:property></e:propertyset>";
      }

      foreach (KeyValuePair<string, KeyValuePair<string, string>> target in targets)
      {
        var message = new HttpRequestMessage(new HttpMethod("NOTIFY"), target.Value.Value)
        {
          Content = new StringContent(body, Encoding.UTF8, "text/xml")
        };
        message.Headers.TryAddWithoutValidation("NT", "upnp:event");
        message.Headers.TryAddWithoutValidation("NTS", "upnp:propchange");
        message.Headers.TryAddWithoutValidation("SID", target.Key);
        message.Headers.TryAddWithoutValidation("SEQ", Interlocked.Increment(ref eventKey).ToString());
        lock (sync)
          sending = sending.ContinueWith(previous =>
          {
            try
            {
              using (HttpResponseMessage answer = notifier.Send(message))
                print($"notified {service} {target.Value.Value} {(int)answer.StatusCode}");
            }
            catch (Exception e)
            {
              print($"notify {service} failed: {e.Message}");
            }
          });
      }
    }

    static XmlElement parse(string xml)
    {
      var doc = new XmlDocument { XmlResolver = null };
      doc.LoadXml(xml);
      return doc.DocumentElement;
    }

    /// <summary>
    /// The last non-empty text of the elements with this local name, as the driver sends an empty
    /// X_ApplicationId before the real one.
    /// </summary>
    static string field(XmlNode node, string name)
    {
      if (node == null)
        return string.Empty;
      return node.SelectNodes($".//*[local-name()='{name}']").Cast<XmlNode>()
                 .Select(n => n.InnerText.Trim()).LastOrDefault(t => t != string.Empty) ?? string.Empty;
    }
  }
}
