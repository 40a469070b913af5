/*
 * Drives a networked television over HTTP. A description fetch decides whether the set needs
 * encrypted commands, a session is then opened with a stored application ID and key, and SOAP
 * calls send keys, launch apps and read or set volume and mute. Caller commands are put on a queue
 * and run by _dequeued. A retry timer re-queues _poll to reconnect, re-pair and renew UPnP event
 * subscriptions. Events arrive on an HTTP listener and update the shared display object, with
 * onUpdate raised only on change. Link must run first, because an empty host makes the connect,
 * poll and SOAP paths return early; requestPin followed by authorizePin obtains a new ID and key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    public class SOLNOTECViera : IDisposable
    {
        public SOLNOTECViera()
        {
            // Every queued action goes to _dequeued; 100 is the depth that _enqueue reports as
            // full when TryEnqueue refuses work.
            _queue = new PCQueue<Action>(@"0LtRMyBaxYnMSj00", ThreadPriority.Normal, 100)
            {
                onDequeued = _dequeued
            };

            // The display object is created once and reused; Link reports it through onAdd the
            // first time and through onUpdate on every later call.
            _setDisplay(new VieraDisplay(this));
        }

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public Action onNotPaired;
        public Action<string, string> onPaired;

        public VieraDisplay display { get { return _display; } }
        private void _setDisplay(VieraDisplay value) { _display = value; }
        private VieraDisplay _display;
        /// <summary>
        /// Set from the description in _connect and reset to false by Link.
        /// </summary>
        private bool _isEncrypted;
        private bool _isReachable;
        private readonly PCQueue<Action> _queue;
        private SOLNOTECHttpCws _listener;
        private SOLNOTECPolling _polling;
        /// <summary>
        /// One-shot timer that queues _poll; _retryIn replaces it each time, so at most one retry
        /// is pending.
        /// </summary>
        private SOLNOTECTimer _retryTimer;
        /// <summary>
        /// Compared by identity in _repeatKey so that ticks from a replaced timer are ignored.
        /// </summary>
        private SOLNOTECTimer _repeatTimer;
        private int _repeatCount;

        public bool enabled
        {
            get { return _enabled; }
            set { _setEnabled(value); }
        }

        public int pollingSeconds
        {
            get { return _pollingSeconds; }
            set { _setPolling(value); }
        }

        public const int cPort = 55000;
        public const int cEventPort = 55010;
        public const string cPath = "/viera/";
        public const string cUrnRemote = "panasonic-com:service:p00NetworkControl:1";
        public const string cUrnRendering = "schemas-upnp-org:service:RenderingControl:1";
        public const string cNrc = "nrc/control_0";
        public const string cDmr = "dmr/control_0";
        public const string cNrcEvent = "nrc/event_0";
        public const string cDmrEvent = "dmr/event_0";
        public const string cDescription = "nrc/sdd_0.xml";
        public const int cTimeout = 5;
        /// <summary>
        /// Delay before reconnecting after no answer; Link also uses twice this value, 120, as the
        /// polling backoff maximum.
        /// </summary>
        public const int cRetrySeconds = 60;

        private string _host = string.Empty;
        private int _port = cPort;
        private int _eventPort = cEventPort;

        public string host { get { return _host; } }
        private void _setHost(string value) { _host = value; }
        public int port { get { return _port; } }
        private void _setPort(int value) { _port = value; }
        public int eventPort { get { return _eventPort; } }
        private void _setEventPort(int value) { _eventPort = value; }

        /// <summary>
        /// Each send leaves Answered, Succeeded, Status and Response on this shared object, which
        /// is why every send and the reads after it sit inside _httpLock.
        /// </summary>
        private readonly SOLNOTECHttp _http = new SOLNOTECHttp(false, true)
        {
            TimeOut = cTimeout,
        };

        /// <summary>
        /// Where both locks are held, _httpLock is taken first and _stateLock inside it (see
        /// _soap); keep that order when adding code.
        /// </summary>
        private readonly object _httpLock = new object();
        /// <summary>
        /// Guards keys, session ID, sequence number, reachability and the retry and repeat timers.
        /// </summary>
        private readonly object _stateLock = new object();

        public bool isEncrypted { get { return _isEncrypted; } }
        private void _setEncrypted(bool value) { _isEncrypted = value; }
        /// <summary>
        /// True only between a successful requestPin and the end of authorizePin.
        /// </summary>
        public bool isPinShown { get { return _pinKeys != null; } }
        /// <summary>
        /// Unencrypted sets always count as paired; encrypted ones need a session ID from _pair.
        /// </summary>
        public bool isPaired { get { return !isEncrypted || (_sessionId != null); } }

        public bool isReachable { get { return _isReachable; } }
        private void _setReachable(bool value) { _isReachable = value; }
        /// <summary>
        /// The field is copied to a local so that Dispose or _listen clearing it between the null
        /// check and IsListening cannot cause a null dereference.
        /// </summary>
        public bool isListening
        {
            get
            {
                SOLNOTECHttpCws listener = _listener;
                return ((listener != null) && listener.IsListening);
            }
        }

        /// <summary>
        /// Passes the same sink to the display, the HTTP client and any listener or polling helper
        /// that already exists; helpers created later get onConsole when they are built.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke(@"SOLNOTECViera.setConsole();");

            display.onConsole = console;
            _http.onConsole = console;
            SOLNOTECHttpCws listener = _listener;
            if (listener != null)
                listener.onConsole = console;
            if (_polling != null)
                _polling.onConsole = console;
        }

        /// <summary>
        /// _disposed is set before anything is torn down, so queued actions, timers and event
        /// callbacks that check it stop before the helpers they rely on are disposed.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke(@"SOLNOTECViera.Dispose();");

            _disposed = true;
            stopRepeat();

            lock (_stateLock)
            {
                _retryTimer?.Dispose();
                _retryTimer = null;
            }

            _polling?.Dispose();
            _listener?.Dispose();
            _listener = null;

            _queue?.Dispose();

            _http.Dispose();
        }

        /// <summary>
        /// Only a change from false to true with a known host queues a poll; _enabled is assigned
        /// first because _enqueue drops work while disabled. After disabling, every later enqueue
        /// is dropped, so pending retries die out.
        /// </summary>
        private void _setEnabled(bool newEnabled)
        {
            onConsole?.Invoke(string.Format(@"SOLNOTECViera._setEnabled('{0}' was '{1}')", newEnabled, _enabled));
            bool oldEnabled = _enabled;
            _enabled = newEnabled;
            if (newEnabled && !oldEnabled && (host != string.Empty))
                _enqueue(_poll);
        }

        /// <summary>
        /// Negative values become 0, which stops the polling helper; before Link creates the helper
        /// only the value is stored, and Link starts it from pollingSeconds.
        /// </summary>
        private void _setPolling(int newPolling)
        {
            onConsole?.Invoke(string.Format(@"SOLNOTECViera._setPolling({0} was {1})", newPolling, _pollingSeconds));

            _pollingSeconds = Math.Max(0, newPolling);

            SOLNOTECPolling polling = _polling;
            if (polling != null && !_disposed)
            {
                if (_pollingSeconds > 0)
                    polling.Start(_pollingSeconds);
                else
                    polling.Stop();
            }
        }

        /// <summary>
        /// Resets all state for a new host and, when enabled, connects on the calling thread, so
        /// the call can block for the HTTP request time. An out-of-range port, such as 0 or 70000,
        /// falls back to 55000.
        /// </summary>
        public void Link(string host, int port, string appId, string key, int eventPort)
        {
            onConsole?.Invoke(string.Format(@"SOLNOTECViera.Link({0}:{1}) (appId: {2} events: {3})",
                                            host, port, !string.IsNullOrEmpty(appId), eventPort));

            try
            {
                if (_disposed)
                    return;

                // Stopping the repeat and clearing the queue first keeps commands meant for the
                // previous host from reaching the new one.
                stopRepeat();
                _queue.Clear();

                lock (_stateLock)
                {
                    _retryTimer?.Dispose();
                    _retryTimer = null;
                    // Clearing the flag allows automatic pairing attempts with the new key again.
                    _pairFailed = false;

                    _setHost((host ?? string.Empty).Trim());
                    _setPort(((port > 0) && (port <= 65535)) ? port : cPort);

                    _appId = (appId ?? string.Empty).Trim();
                    _encKey = (key ?? string.Empty).Trim();
                    // When forSession yields null, _pair and _pairingLost treat pairing as
                    // impossible until authorizePin supplies a key.
                    _keys = VieraKeys.forSession(_encKey);
                    _sessionId = null;
                    _pinKeys = null;
                    _described = false;

                    _powerState = string.Empty;

                    _nrcSid = string.Empty;
                    _dmrSid = string.Empty;

                    _setEncrypted(false);
                    _setReachable(false);
                }

                display.onException = onException;
                // The display stays unavailable until _connect has read the description and, where
                // needed, opened a session.
                display.isAvailable = false;
                if (!_added)
                    onAdd?.Invoke(display);
                else
                    onUpdate?.Invoke(display);
                _added = true;

                // The listener is created before _connect so that the first _poll finds it
                // listening and subscribes, rather than falling back to audio polling.
                _listen(eventPort);

                if (enabled)
                    _connect();

                if (_polling == null)
                {
                    _polling = new SOLNOTECPolling();
                    _polling.onConsole = onConsole;
                    _polling.onException = onException;
                    _polling.backoffMaximum = cRetrySeconds * 2;
                    _polling.onTimedout = _pollTimedOut;
                }

                // Dispose can run while Link is in progress; this check keeps a new helper from
                // being left running.
                if (_disposed)
                    _polling.Dispose();
                else if (pollingSeconds > 0)
                    _polling.Start(pollingSeconds);
                else
                    _polling.Stop();
            }
            catch (Exception ex)
            {
                onException?.Invoke(@"SOLNOTECViera.Link()", ex);
            }
        }

        /// <summary>
        /// Fetches the service description to learn reachability and whether encryption is needed.
        /// Returns false and schedules a retry in 60 seconds when the set does not answer or
        /// pairing status is unknown. Returns true once the set answered, even if pairing was
        /// refused.
        /// </summary>
        private bool _connect()
        {
            onConsole?.Invoke(string.Format(@"SOLNOTECViera._connect() ({0}:{1}) next:{2})", host, port, enabled));

            if (_disposed || (host == string.Empty) || !enabled)
                return false;

            bool answered;
            string response;

            lock (_httpLock)
            {
                response = _http.sendString(@"GET", _url(cDescription), null,
                                            new Dictionary<string, string>()
                                            {
                                                { @"X-CppEncrypt", @"SUE_ok" },
                                            }, @"text/xml; charset=""utf-8""");
                // An error status counts as no answer here, so the set is marked unreachable just
                // as on a timeout.
                answered = _http.Answered && _http.Succeeded;
            }

            if (!answered)
            {
                onConsole?.Invoke(@"SOLNOTECViera._connect(): " + _http.NoAnswerReason + @" - try again in a minute");
                _updateReachable(false);
                _retryIn(cRetrySeconds);
                return false;
            }

            // Encryption is inferred from a plain substring search for the session action in the
            // description.
            bool isEncrypted = (response ?? string.Empty).IndexOf(@"X_GetEncryptSessionId", StringComparison.Ordinal) >= 0;

            lock (_stateLock)
            {
                _setEncrypted(isEncrypted);
                _described = true;
            }

            onConsole?.Invoke(string.Format(@"SOLNOTECViera._connect(): encrypted:{0}", isEncrypted));

            bool? success = isEncrypted ? _pair() : true;

            if (!success.HasValue)
            {
                onConsole?.Invoke(@"SOLNOTECViera._connect(): cannot pair - try again in a minute");
                _updateReachable(false);
                _retryIn(cRetrySeconds);
                return false;
            }

            // When pairing is refused the set is still marked reachable and _poll runs, so event
            // subscriptions (sent unencrypted) continue while the display reports not paired.
            if (success == false)
            {
                _updateReachable(true);
                _pairingLost();
                _poll();
                return true;
            }

            // Reads audio at once so volume and mute are known without waiting for the first
            // event.
            _updateReachable(true);
            _poll();
            _readAudio();
            return true;
        }

        /// <summary>
        /// Sends the app ID with an encrypted copy of itself as X_GetEncryptSessionId and decrypts
        /// X_EncResult to find X_SessionId. Returns true with a new session and sequence 1. Returns
        /// false when keys or app ID are missing, the set answered with an error other than 545, or
        /// no session ID came back. Returns null for no answer, an empty error or 545, which
        /// callers treat as try later.
        /// </summary>
        private bool? _pair()
        {
            onConsole?.Invoke(@"SOLNOTECViera._pair(" + _appId);

            VieraKeys keys;
            string appId;

            lock (_stateLock)
            {
                keys = _keys;
                appId = _appId;

                // The old session is dropped before the request, so isPaired reads false during
                // pairing and after any failure.
                _sessionId = null;
            }

            if ((keys == null) || (appId == string.Empty))
                return false;

            string encId = keys.encrypt(@"<X_ApplicationId>" + appId + @"</X_ApplicationId>");

            string nrcResponse, cryptResponse, error;

            bool answered;

            nrcResponse = _soap(cNrc, cUrnRemote, @"X_GetEncryptSessionId",
                                @"<X_ApplicationId>" + appId + @"</X_ApplicationId><X_EncInfo>" + encId + @"</X_EncInfo>",
                                false, out answered, out error);
            if (nrcResponse == null)
            {
                if (answered && error != string.Empty && error != @"545")
                    return false;
                return null;
            }

            cryptResponse = keys.decrypt(value(nrcResponse, @"X_EncResult"));

            // The decrypted text is wrapped in a root element so that value can parse it even when
            // it holds several sibling elements.
            string sessionId = cryptResponse == null ? string.Empty : value(
                                   @"<infoList><Result>" + cryptResponse + @"</Result></infoList>",
                                   @"X_SessionId");

            if (sessionId == string.Empty)
            {
                onConsole?.Invoke(@"SOLNOTECViera._pair(): pairing failed - try again in a minute");
                return false;
            }

            lock (_stateLock)
            {
                _sessionId = sessionId;
                _sequence = 1;
            }

            onConsole?.Invoke(@"SOLNOTECViera._pair(): pairing succeeded");
            return true;
        }

        /// <summary>
        /// When pairing is possible, the loss is reported once per streak: the first call sets
        /// _pairFailed and reports, and later calls stay quiet until Link or authorizePin clears
        /// the flag. Without keys or app ID the flag stays false and every call reports. A set flag
        /// also stops _soap and _poll from calling _pair automatically.
        /// </summary>
        private void _pairingLost()
        {
            onConsole?.Invoke(string.Format(@"SOLNOTECViera._pairingLost({0})", _pairFailed));

            bool wasReported, canPair;

            lock (_stateLock)
            {
                canPair = ((_keys != null) && (_appId != string.Empty));
                wasReported = canPair && _pairFailed;
                _pairFailed = canPair;

                _sessionId = null;
            }

            // Passing the current reachability refreshes display availability, now false, without
            // changing reachability.
            _updateReachable(isReachable);

            if (wasReported)
                return;

            onError?.Invoke(canPair ? @"PIN or away too long - display shows PIN again" : @"encryption key unavailable");
            onNotPaired?.Invoke();
        }

        /// <summary>
        /// Callback from the polling helper, run outside the queue. While unreachable it only
        /// reports failure so the helper backs off and reconnection is left to the retry timer;
        /// otherwise a successful audio read is the health check.
        /// </summary>
        private void _pollTimedOut()
        {
            onConsole?.Invoke(string.Format(@"SOLNOTECViera._pollTimedOut({0})", isReachable));

            if (_disposed || !enabled)
                return;

            if (!isReachable)
            {
                _polling?.Failed();
                return;
            }

            if (_readAudio())
                _polling?.Succeeded();
            else
                _polling?.Failed();
        }

        /// <summary>
        /// onUpdate is raised only when reachability flips, availability flips or setSession reports a
        /// change. Availability means reachable, description read and paired. The flag given to setSession is false
        /// when unreachable or when the last power event was power_off or standby, and true
        /// otherwise, including before any power event.
        /// </summary>
        private void _updateReachable(bool nowReachable)
        {
            onConsole?.Invoke(string.Format(@"SOLNOTECViera._updateReachable({0}) (was {1})",
                                            nowReachable, isReachable));

            bool changed;

            lock (_stateLock)
            {
                changed = (isReachable != nowReachable);
                _setReachable(nowReachable);
            }

            bool connected = nowReachable && _described && isPaired;
            if (display.isAvailable != connected)
                changed = true;
            display.isAvailable = connected;

            if (display.setSession(nowReachable && _powerState != @"power_off" && _powerState != @"standby"))
                changed = true;

            if (changed)
                onUpdate?.Invoke(display);
        }

        /// <summary>
        /// Asks the set to show a PIN and keeps the keys that VieraKeys.forPin builds from the
        /// reply's X_PinCode for authorizePin. Returns null when not attempted or unanswered, false
        /// on an answered error or an unusable value, and true otherwise. A null device name is
        /// sent as "remote", escaped for XML.
        /// </summary>
        public bool? requestPin(string deviceName)
        {
            onConsole?.Invoke(@"SOLNOTECViera.requestPin(" + deviceName);

            if (_disposed || (host == string.Empty) || !enabled)
                return null;

            bool answered;
            string nrcResponse = _soap(cNrc, cUrnRemote, @"X_DisplayPinCode",
                                       @"<X_ApplicationInfo>" + SecurityElement.Escape(deviceName ?? @"remote") + @"</X_ApplicationInfo>",
                                       false, out answered);
            if (nrcResponse == null)
            {
                if (answered)
                    return false;
                return null;
            }

            VieraKeys keys = VieraKeys.forPin(value(nrcResponse, @"X_PinCode"));
            if (keys == null)
            {
                onConsole?.Invoke(@"SOLNOTECViera.requestPin(): invalid PIN format from device");
                return false;
            }

            lock (_stateLock)
                _pinKeys = keys;

            return true;
        }

        /// <summary>
        /// Encrypts the typed PIN with the keys from requestPin, sends it and decrypts the reply to
        /// get a new app ID and key. On success these replace the stored ones and go to onPaired,
        /// in the form Link accepts, and a session is opened at once. Returns null when disabled or
        /// unanswered.
        /// </summary>
        public bool? authorizePin(string pin)
        {
            onConsole?.Invoke(@"SOLNOTECViera.authorizePin()");

            if (_disposed || !enabled)
                return null;

            VieraKeys keys;

            lock (_stateLock)
                keys = _pinKeys;

            if (keys == null)
            {
                onConsole?.Invoke(@"SOLNOTECViera.authorizePin() - no PIN was requested");
                return false;
            }

            string encPin = keys.encrypt(@"<X_PinCode>" + SecurityElement.Escape((pin ?? string.Empty).Trim()) + @"</X_PinCode>");

            string nrcResponse, cryptResponse;

            bool answered;
            nrcResponse = _soap(cNrc, cUrnRemote, @"X_RequestCloseDisplayPinCode",
                                @"<X_PinCode>" + encPin + @"</X_PinCode>", false, out answered);
            if (nrcResponse == null)
            {
                // An answered refusal discards the PIN keys, so requestPin must be called again;
                // the later false return keeps them for another attempt.
                if (answered)
                {
                    lock (_stateLock)
                        _pinKeys = null;
                    return false;
                }
                return null;
            }

            cryptResponse = keys.decrypt(value(nrcResponse, @"X_EncResult"));

            string payload = cryptResponse == null ? string.Empty : @"<infoList><Result>" + cryptResponse + @"</Result></infoList>";
            string appId = value(payload, @"X_ApplicationId");
            string encKey = value(payload, @"X_EncKey");

            // A key counts as valid only when forSession can build keys from it; the same test
            // guards _keys below.
            if (appId == string.Empty || VieraKeys.forSession(encKey) == null)
            {
                onConsole?.Invoke(@"SOLNOTECViera.authorizePin() - no application ID or encryption key");
                return false;
            }

            lock (_stateLock)
            {
                _pinKeys = null;
                _appId = appId;
                _encKey = encKey;
                _keys = VieraKeys.forSession(encKey);
                _pairFailed = false;
            }

            onPaired?.Invoke(appId, encKey);

            // The result of _pair is not checked here; the display becomes available only if a
            // session opened, because availability follows isPaired.
            _pair();
            _updateReachable(true);
            _readAudio();

            return true;
        }

        /// <summary>
        /// A Low function or an empty code only stops any repeat, which acts as key release. Any
        /// other function queues one send; High also starts a timer whose ticks call _repeatKey
        /// until the next key call or stopRepeat.
        /// </summary>
        public void key(string code, SOLNOTECCommandFunction function)
        {
            onConsole?.Invoke(string.Format(@"SOLNOTECViera.key({0}, {1})", code, function));

            stopRepeat();

            if (function == SOLNOTECCommandFunction.Low || string.IsNullOrEmpty(code))
                return;

            string name = keyName(code);
            _enqueue(() => sendKey(name));

            if (function != SOLNOTECCommandFunction.High)
                return;

            lock (_stateLock)
            {
                _repeatTimer?.Dispose();
                _repeatCount = 0;
                _repeatBusy = false;
                SOLNOTECTimer repeatTimer = null;
                // repeatTimer is declared before it is assigned so the lambda captures its own
                // timer, letting _repeatKey ignore ticks from a timer already replaced.
                repeatTimer = new SOLNOTECTimer(() => _repeatKey(name, repeatTimer), 250, true, true);
                _repeatTimer = repeatTimer;
            }
        }

        /// <summary>
        /// Adds the prefix and suffix only when missing, so it is idempotent: " power " gives
        /// "NRC_POWER-ONOFF", and that result passes through unchanged when sendKey applies it
        /// again.
        /// </summary>
        public static string keyName(string code)
        {
            string key = (code ?? string.Empty).Trim().ToUpperInvariant();
            if (!key.StartsWith(@"NRC_"))
                key = @"NRC_" + key;
            if (!key.EndsWith(@"-ONOFF"))
                key = key + @"-ONOFF";
            return key;
        }

        /// <summary>
        /// The 41st counted tick disposes the timer, so a held key repeats at most 40 times after
        /// the first send. _repeatBusy lets only one repeat wait in the queue; ticks that arrive
        /// meanwhile are skipped rather than piling up.
        /// </summary>
        private void _repeatKey(string key, SOLNOTECTimer timer)
        {
            onConsole?.Invoke(string.Format(@"SOLNOTECViera._repeatKey({0}, {1})", key, _repeatCount));

            lock (_stateLock)
            {
                if (_repeatTimer == null || _repeatTimer != timer)
                    return;

                if (++_repeatCount > 40)
                {
                    _repeatTimer.Dispose();
                    _repeatTimer = null;
                    return;
                }
            }

            if (_repeatBusy)
                return;

            _repeatBusy = true;
            _enqueue(() =>
            {
                try
                {
                    bool current;
                    // Checked again inside the queued action because stopRepeat or a new key may
                    // have replaced the timer while the action waited.
                    lock (_stateLock)
                        current = (_repeatTimer != null && _repeatTimer == timer);
                    if (current)
                        sendKey(key);
                }
                finally
                {
                    // Cleared in finally so that an exception from sendKey does not leave every
                    // later tick skipped until the next key call resets the flag.
                    _repeatBusy = false;
                }
            });
        }

        public void stopRepeat()
        {
            onConsole?.Invoke(@"SOLNOTECViera.stopRepeat()");

            lock (_stateLock)
            {
                _repeatTimer?.Dispose();
                _repeatTimer = null;
            }
        }

        /// <summary>
        /// Runs on the caller's thread; returns true when _soap got a usable reply, and is
        /// encrypted whenever the set requires it.
        /// </summary>
        public bool sendKey(string name)
        {
            onConsole?.Invoke(@"SOLNOTECViera.sendKey(" + name);

            return _soap(cNrc, cUrnRemote, @"X_SendKey",
                         @"<X_KeyEvent>" + SecurityElement.Escape(keyName(name)) + @"</X_KeyEvent>", true) != null;
        }

        public void launchApp(string id)
        {
            onConsole?.Invoke(@"SOLNOTECViera.launchApp(" + id);

            id = (id ?? string.Empty).Trim();
            if (id == string.Empty)
                return;

            _enqueue(() => _launch(id));
        }

        /// <summary>
        /// The lookup runs inside the queued action, so the app list request waits its turn with
        /// other queued commands; names match case-insensitively, and an unknown name sends
        /// nothing.
        /// </summary>
        public void launchAppNamed(string name)
        {
            onConsole?.Invoke(@"SOLNOTECViera.launchAppNamed(" + name);

            if (string.IsNullOrWhiteSpace(name))
                return;

            _enqueue(() =>
            {
                string id;
                if (getApps().TryGetValue(name.Trim(), out id))
                    _launch(id);
            });
        }

        private bool _launch(string id)
        {
            onConsole?.Invoke(@"SOLNOTECViera._launch(" + id);

            // 16-character IDs get a different prefix from all others; the resulting string is
            // escaped and sent as X_Data.
            string data = (id.Length == 16) ? @"050000 01 " + id : @"040000 00 " + id;

            return _soap(cNrc, cUrnRemote, @"X_LaunchApp",
                         @"<X_Data>" + SecurityElement.Escape(data) + @"</X_Data>", true) != null;
        }

        /// <summary>
        /// Runs synchronously and returns a name-to-ID map that is empty on failure. Names compare
        /// case-insensitively, the first entry for a name wins, and IDs are upper-cased.
        /// </summary>
        public Dictionary<string, string> getApps()
        {
            onConsole?.Invoke(@"SOLNOTECViera.getApps()");

            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            string response = _soap(cNrc, cUrnRemote, @"X_GetAppList", string.Empty, true);
            if (response == null)
                return result;

            // Falls back to the whole response when no X_AppList element is found.
            string payload = value(response, @"X_AppList");
            if (payload == string.Empty)
                payload = response;

            payload = payload.Replace("&lt;", "<").Replace("&gt;", ">");

            // Each match takes the hex digits after product_id= and the single-quoted text right
            // after them; product_id=0a1b'Name' yields Name mapped to 0A1B.
            foreach (Match match in Regex.Matches(payload, @"product_id=([0-9A-Fa-f]+)'([^']+)'"))
            {
                if (!result.ContainsKey(match.Groups[2].Value))
                    result[match.Groups[2].Value] = match.Groups[1].Value.ToUpperInvariant();
            }

            return result;
        }

        public void setVolume(int level)
        {
            onConsole?.Invoke(string.Format(@"SOLNOTECViera.setVolume({0})", level));

            // Clamps to 0..100, so 150 becomes 100 and -5 becomes 0; rendering commands are sent
            // unencrypted.
            level = Math.Max(0, Math.Min(VieraDisplay.cMaxVolume, level));
            _enqueue(() => _soap(cDmr, cUrnRendering, @"SetVolume",
                                 @"<InstanceID>0</InstanceID><Channel>Master</Channel><DesiredVolume>"
                                 + level.ToString(CultureInfo.InvariantCulture) + @"</DesiredVolume>", false));
        }

        public void setMute(bool on)
        {
            onConsole?.Invoke(string.Format(@"SOLNOTECViera.setMute({0})", on));

            _enqueue(() => _soap(cDmr, cUrnRendering, @"SetMute",
                                 @"<InstanceID>0</InstanceID><Channel>Master</Channel><DesiredMute>"
                                 + (on ? @"1" : @"0") + @"</DesiredMute>", false));
        }

        public void refreshAudio()
        {
            onConsole?.Invoke(@"SOLNOTECViera.refreshAudio()");

            _enqueue(() => _readAudio());
        }

        /// <summary>
        /// Returns false only when GetVolume gets no reply; _poll and _pollTimedOut treat that as
        /// failure. A missing mute reply is tolerated. An unparsable volume becomes -1 and a
        /// missing mute null, passed to setVolumeState in that form.
        /// </summary>
        private bool _readAudio()
        {
            onConsole?.Invoke(@"SOLNOTECViera._readAudio()");

            string volumeResponse = _soap(cDmr, cUrnRendering, @"GetVolume",
                                          @"<InstanceID>0</InstanceID><Channel>Master</Channel>", false);
            if (volumeResponse == null)
                return false;

            string muteResponse = _soap(cDmr, cUrnRendering, @"GetMute",
                                        @"<InstanceID>0</InstanceID><Channel>Master</Channel>", false);

            int parsedVolume;
            if (!int.TryParse(value(volumeResponse, @"CurrentVolume"), NumberStyles.Integer,
                              CultureInfo.InvariantCulture, out parsedVolume))
                parsedVolume = -1;

            bool? parsedMute = null;
            string parsedMuteText = (muteResponse == null) ? string.Empty : value(muteResponse, @"CurrentMute");
            if (parsedMuteText != string.Empty)
                parsedMute = parsedMuteText != @"0";

            if (display.setVolumeState(parsedVolume, parsedMute))
                onUpdate?.Invoke(display);

            return true;
        }

        /// <summary>
        /// Work is dropped, not deferred, while disabled or disposed or when the queue is full.
        /// </summary>
        private void _enqueue(Action work)
        {
            onConsole?.Invoke(@"SOLNOTECViera._enqueue()");

            if (!enabled || _disposed)
            {
                onConsole?.Invoke(string.Format(@"SOLNOTECViera._enqueue() - dropped {0}", enabled));
                return;
            }

            if (!_queue.TryEnqueue(work))
                onConsole?.Invoke(@"SOLNOTECViera._enqueue() - queue full 100 deep, unsent");
        }

        /// <summary>
        /// Skips work after Dispose, and catches exceptions so that one failing action is reported
        /// through onException instead of propagating into the queue's consumer.
        /// </summary>
        private void _dequeued(Action work)
        {
            onConsole?.Invoke(@"SOLNOTECViera._dequeued()");

            try
            {
                if (!_disposed)
                    work.Invoke();
            }
            catch (Exception ex)
            {
                onException?.Invoke(@"SOLNOTECViera._dequeued()", ex);
            }
        }

        private string _url(string path)
        {
            onConsole?.Invoke(@"SOLNOTECViera._url(" + path);

            return string.Format(@"http://{0}:{1}/{2}", host, port, path);
        }

        private string _soap(string path, string urn, string operation, string inner, bool encrypt)
        {
            bool isAnswered;
            string error;
            return _soap(path, urn, operation, inner, encrypt, out isAnswered, out error);
        }

        private string _soap(string path, string urn, string operation, string inner, bool encrypt, out bool isAnswered)
        {
            string error;
            return _soap(path, urn, operation, inner, encrypt, out isAnswered, out error);
        }

        /// <summary>
        /// Returns the reply body, or the decrypted X_EncResult when encrypted, and null when
        /// nothing usable came back. isAnswered says whether the set replied, and error carries
        /// errorDescription or an authorization message. An encrypted call first opens a session
        /// when none exists and pairing has not already failed.
        /// </summary>
        private string _soap(string path, string urn, string operation, string inner, bool encrypt, out bool isAnswered, out string error)
        {
            onConsole?.Invoke(@"SOLNOTECViera._soap(" + operation);
            isAnswered = false;
            error = string.Empty;

            if (_disposed || host == string.Empty)
                return null;

            encrypt = encrypt && isEncrypted;

            if (encrypt && _sessionId == null && !_pairFailed && _keys != null && _appId != string.Empty)
            {
                bool? paired = _pair();
                if (paired == false)
                    _pairingLost();
                if (paired != true)
                {
                    onConsole?.Invoke(@"SOLNOTECViera._soap(" + operation + @") - cannot pair - dropped");
                    return null;
                }
            }

            // At most two attempts; the second happens only after an encrypted call failed and a
            // fresh session was opened.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                VieraKeys keys = null;
                string response;
                bool succeeded;
                int status;

                lock (_httpLock)
                {
                    string sendOperation = operation, sendInner = inner;

                    if (encrypt)
                    {
                        string sessionId, appId;
                        int sequence;

                        lock (_stateLock)
                        {
                            keys = _keys;
                            sessionId = _sessionId;
                            appId = _appId;
                            // Incremented under the lock before every encrypted send, so the first
                            // command after pairing carries 2, formatted with d8 as 00000002.
                            sequence = ++_sequence;
                        }

                        if (keys == null || sessionId == null)
                        {
                            onConsole?.Invoke(@"SOLNOTECViera._soap(" + operation + @") - not paired yet - dropped");
                            return null;
                        }

                        // The original command, with session ID and sequence, is encrypted as a
                        // whole and sent as X_DecryptCommand alongside the plain app ID.
                        string cmd = string.Format(@"<X_SessionId>{0}</X_SessionId><X_SequenceNumber>{1:d8}</X_SequenceNumber>"
                                                   + @"<X_OriginalCommand><u:{2} xmlns:u=""urn:{3}"">{4}</u:{5}></X_OriginalCommand>",
                                                   sessionId, sequence, operation, urn, inner, operation);

                        sendOperation = @"X_DecryptCommand";
                        sendInner = @"<X_ApplicationId>" + appId + @"</X_ApplicationId><X_EncInfo>" + keys.encrypt(cmd) + @"</X_EncInfo>";
                    }

                    // The operation element, in a SOAP envelope, carries an empty X_ApplicationId
                    // before the inner content, and SOAPAction names the same URN and operation.
                    string envelope = @"<?xml version=""1.0"" encoding=""utf-8""?><s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"" s:encodingStyle=""http://schemas.xmlsoap.org/soap/encoding/""><s:Body>"
                                      + @"<u:" + sendOperation + @" xmlns:u=""urn:" + urn + @"""><X_ApplicationId></X_ApplicationId>"
                                      + sendInner + @"</u:" + sendOperation + @"></s:Body></s:Envelope>";
                    var headers = new Dictionary<string, string>();
                    headers.Add(@"SOAPAction", @"""urn:" + urn + @"#" + sendOperation + @"""");
                    headers.Add(@"X-CppEncrypt", @"SUE_ok");

                    response = _http.sendString(@"POST", _url(path), envelope, headers, @"text/xml; charset=""utf-8""");
                    isAnswered = _http.Answered;
                    succeeded = _http.Succeeded;
                    status = _http.Status;
                }

                // Reachability is cleared and a retry scheduled only on the transition, so
                // repeated failures during an outage do not keep pushing the retry timer back.
                if (!isAnswered)
                {
                    onConsole?.Invoke(@"SOLNOTECViera._soap(" + operation + @") - no answer - "
                                      + _http.NoAnswerReason + @" - try again in a minute");

                    if (isReachable)
                    {
                        _updateReachable(false);
                        _retryIn(cRetrySeconds);
                    }

                    return null;
                }

                // Any reply proves the set reachable; if the description was never read, a poll is
                // queued so _connect runs instead.
                if (!isReachable)
                {
                    if (_described)
                        _updateReachable(true);
                    else
                        _enqueue(_poll);
                }

                if (succeeded)
                {
                    // A reply is accepted only when HTTP succeeded and the body has no <Result>
                    // element; anything else falls through to the error handling below.
                    if ((response ?? string.Empty).IndexOf(@"<Result>", StringComparison.Ordinal) < 0)
                        return encrypt ? keys.decrypt(value(response, @"X_EncResult")) ?? string.Empty : response ?? string.Empty;
                }

                error = value(response, @"errorDescription");
                if (error == string.Empty)
                {
                    if (status == 401 || status == 403)
                        error = @"Not authorized - please pair again";
                }

                onConsole?.Invoke(string.Format(@"SOLNOTECViera._soap() - no positive response from {0}: code {1} - {2} - {3}",
                                                operation, status, error, value(response, @"errorCode")));

                // Unencrypted failures and second-attempt failures end here with null.
                if (!encrypt || attempt > 0)
                    return null;

                // A new session (true) leads to one retry; a refusal (false) reports the loss;
                // null gives up without reporting.
                bool? paired = _pair();
                if (paired == false)
                    _pairingLost();

                if (paired != true)
                    return null;

                onConsole?.Invoke(@"SOLNOTECViera._soap(" + operation + @") - retrying new session");
            }

            return null;
        }

        /// <summary>
        /// Returns the trimmed inner text of the first element, in document order, whose local name
        /// matches, ignoring namespaces. Null or empty input, unparsable XML and no match all give
        /// an empty string, so callers cannot tell a missing element from an empty one. XmlResolver
        /// is null so no external resources are loaded.
        /// </summary>
        public static string value(string xml, string name)
        {
            if (string.IsNullOrEmpty(xml))
                return string.Empty;

            try
            {
                var doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(xml);

                foreach (XmlNode node in doc.GetElementsByTagName(@"*"))
                    if (node.LocalName == name)
                        return (node.InnerText ?? string.Empty).Trim();
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }

        private void _listen(int port)
        {
            onConsole?.Invoke(string.Format(@"SOLNOTECViera._listen({0})", port));

            string listenName = string.Format(@"http://+:{0}/listener/device{1}{2}/", port, cPath, _hostKey());
            if (port == eventPort && isListening && listenName == _listenName)
                return;

            _listener?.Dispose();
            _listener = null;
            _listenName = string.Empty;

            _setEventPort(port);

            if (_disposed || port <= 0 || port > 65535)
                return;

            bool duplicate = false;

            var server = new SOLNOTECHttpCws();
            server.onConsole = onConsole;
            server.onException = onException;
            // The flag only chooses the error text below.
            server.onDuplicate = () => duplicate = true;
            server.onRequest = _onEvent;

            if (!server.IsSupported || !server.Link(listenName))
            {
                server.Dispose();
                onError?.Invoke(duplicate ? string.Format(@"TCP port {0} blocked by existing listener", port)
                                          : string.Format(@"TCP port {0} unavailable", port));
                return;
            }

            // Dispose may have run while Link was in progress; the new server is closed rather
            // than stored.
            if (_disposed)
            {
                server.Dispose();
                return;
            }

            _listener = server;
            _listenName = listenName;
        }

        private string _hostKey()
        {
            onConsole?.Invoke(@"SOLNOTECViera._hostKey() " + host);

            // Every character that is not a letter or digit becomes an underscore, so tv-den.local
            // gives tv_den_local.
            return Regex.Replace(host ?? string.Empty, @"[^0-9A-Za-z]", @"_");
        }

        private string _callback(string path)
        {
            onConsole?.Invoke(@"SOLNOTECViera._callback(" + path);

            if (!isListening)
                return string.Empty;

            string listenAddress = SOLNOTECUdp.localAddressFor(host, onConsole, onException);

            return (listenAddress == string.Empty) ? string.Empty :
                string.Format(@"http://{0}:{1}/listener/device{2}{3}/notify/{4}", listenAddress, eventPort, cPath, _hostKey(), path);
        }

        /// <summary>
        /// Runs from the queue after the retry timer and directly from _connect. When unreachable
        /// or undescribed it hands over to _connect, which calls back here once the set is marked
        /// reachable. Every path past that point schedules the next retry.
        /// </summary>
        private void _poll()
        {
            onConsole?.Invoke(@"SOLNOTECViera._poll() " + host);

            if (_disposed || host == string.Empty)
                return;

            if (!isReachable || !_described)
            {
                _connect();
                return;
            }

            // Pairing is retried here only while it has not already been refused.
            if (isEncrypted && _sessionId == null && !_pairFailed && _keys != null && _appId != string.Empty)
            {
                bool? paired = _pair();
                if (paired == null)
                {
                    _updateReachable(false);
                    _retryIn(cRetrySeconds);
                    return;
                }
                if (paired == false)
                    _pairingLost();
            }

            if (display.isAvailable != (_described && isPaired))
                _updateReachable(true);

            if (!isListening)
            {
                // Without a listener no events arrive, so audio is read instead and the next poll
                // comes after 225 seconds on success or 60 on failure.
                _retryIn(_readAudio() ? 225 : cRetrySeconds);
                return;
            }

            int nrc = _subscribe(cNrcEvent, @"nrc", ref _nrcSid);
            int dmr = _subscribe(cDmrEvent, @"dmr", ref _dmrSid);

            if (nrc < 0 || dmr < 0)
            {
                _retryIn(cRetrySeconds);
                return;
            }

            // Renews before the shorter subscription expires: 300 and 300 give 225, while 20 gives
            // 15, raised to the 30-second floor.
            _retryIn(Math.Max(30, Math.Min(nrc, dmr) * 3 / 4));
        }

        /// <summary>
        /// Returns seconds until expiry, capped at 300, or -1 on failure. A renewal sends only the
        /// SID, while a new subscription sends CALLBACK and NT. sid refers to _nrcSid or _dmrSid,
        /// so it survives between polls.
        /// </summary>
        private int _subscribe(string path, string callbackPath, ref string sid)
        {
            onConsole?.Invoke(@"SOLNOTECViera._subscribe(" + path + @"): existing subscription:" + sid);

            string callback = _callback(callbackPath);
            if (callback == string.Empty)
            {
                onConsole?.Invoke(@"SOLNOTECViera._subscribe(" + path + @") - no local address - not subscribed");
                return -1;
            }

            var headers = new Dictionary<string, string>()
                          {
                              { @"TIMEOUT", @"Second-300" },
                              { @"X-CppEncrypt", @"SUE_ok" },
                          };

            if (sid != string.Empty)
                headers[@"SID"] = sid;
            else
            {
                headers[@"CALLBACK"] = @"<" + callback + @">";
                headers[@"NT"] = @"upnp:event";
            }

            string localSid = string.Empty;
            string localTimeout = string.Empty;
            int localStatus;
            bool localIsAnswered;

            lock (_httpLock)
            {
                _http.sendString(@"SUBSCRIBE", _url(path), null, headers, @"text/xml; charset=""utf-8""");
                localIsAnswered = _http.Answered;
                localStatus = _http.Status;
                IEnumerable<string> values;
                if (_http.Response != null && _http.Response.Headers.TryGetValues(@"SID", out values))
                    localSid = values.FirstOrDefault() ?? string.Empty;
                if (_http.Response != null && _http.Response.Headers.TryGetValues(@"TIMEOUT", out values))
                    localTimeout = values.FirstOrDefault() ?? string.Empty;
            }

            if (!localIsAnswered)
            {
                onConsole?.Invoke(@"SOLNOTECViera._subscribe(" + path + @") - cannot subscribe - ignoring, TV unreachable");
                sid = string.Empty;
                _updateReachable(false);
                return -1;
            }

            // A rejected renewal drops the SID and tries once as a fresh subscription; the
            // recursion stops there because sid is now empty.
            if (localStatus != 200)
            {
                onConsole?.Invoke(string.Format(@"SOLNOTECViera._subscribe({0}) - subscribe rejected: {1} - backing off in case of ghost subscription", path, localStatus));

                bool reuse = (sid != string.Empty);
                sid = string.Empty;

                return reuse ? _subscribe(path, callbackPath, ref sid) : -1;
            }

            // The old SID is kept when the reply carries none.
            if (localSid != string.Empty)
                sid = localSid;

            int seconds = 300;
            int parsed;
            // "Second-120" gives 120, "Second-1800" is capped at 300, and "Second-infinite" or a
            // missing header gives 300.
            if (localTimeout.StartsWith(@"Second-", StringComparison.OrdinalIgnoreCase) && int.TryParse(localTimeout.Substring(7), out parsed) && parsed > 0)
                seconds = Math.Min(300, parsed);

            onConsole?.Invoke(string.Format(@"SOLNOTECViera._subscribe({0}) succeeded, SID:{1}, expires in {2:d} seconds", path, sid, seconds));
            return seconds;
        }

        /// <summary>
        /// Replaces any pending timer; the timer queues _poll so polls wait their turn with queued
        /// commands, and none is created after Dispose.
        /// </summary>
        private void _retryIn(int newRetry)
        {
            onConsole?.Invoke(string.Format(@"SOLNOTECViera._retryIn({0:d})", newRetry));

            lock (_stateLock)
            {
                _retryTimer?.Dispose();
                _retryTimer = (_disposed ? null : new SOLNOTECTimer(() => _enqueue(_poll), newRetry, false, false));
            }
        }

        /// <summary>
        /// Runs on the listener's thread. The last path segment picks the service: .../notify/nrc/
        /// gives nrc. While unreachable the body is ignored and a poll is queued. An nrc event's
        /// EventLogList text, lower-cased, becomes the power state used by _updateReachable; a dmr
        /// event's LastChange text is parsed for volume and mute.
        /// </summary>
        private void _onEvent(string path, string body)
        {
            onConsole?.Invoke(@"SOLNOTECViera._onEvent(" + path + @") len:" + body + @"{...}");

            try
            {
                if (_disposed || string.IsNullOrEmpty(body))
                    return;

                string service = (path ?? string.Empty).TrimEnd('/');
                service = service.Substring(service.LastIndexOf('/') + 1);

                bool changed = false;
                if (!isReachable)
                {
                    _enqueue(_poll);
                    return;
                }

                if (service == @"nrc")
                {
                    string state = value(body, @"EventLogList").ToLowerInvariant();
                    if (state != string.Empty)
                    {
                        lock (_stateLock)
                            _powerState = state;
                        changed = display.setSession(state == @"power_on");
                    }
                }
                else if (service == @"dmr")
                {
                    string lastChange = value(body, @"LastChange");
                    if (lastChange != string.Empty)
                        changed = _parseLastChange(lastChange);
                }

                if (changed)
                    onUpdate?.Invoke(display);
            }
            catch (Exception ex)
            {
                onException?.Invoke(@"SOLNOTECViera._onEvent() exception", ex);
            }
        }

        /// <summary>
        /// Reads the val attribute of CurrentVolume and CurrentMute elements whose channel is
        /// Master or missing; a later element overwrites an earlier one. Values not seen go to setVolumeState
        /// as -1 and null. On a parse error the exception is reported and values found before it
        /// are still applied.
        /// </summary>
        private bool _parseLastChange(string eventXml)
        {
            onConsole?.Invoke(@"SOLNOTECViera._parseLastChange()");

            int volume = -1;
            bool? mute = null;

            try
            {
                var doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(eventXml);

                foreach (XmlNode node in doc.GetElementsByTagName(@"*"))
                {
                    string channel = node.Attributes?[@"channel"]?.Value ?? @"Master";
                    string val = node.Attributes?[@"val"]?.Value;
                    if (val == null || channel != @"Master")
                        continue;

                    int intValue;
                    if (node.LocalName == @"CurrentVolume" && int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue))
                        volume = intValue;
                    if (node.LocalName == @"CurrentMute")
                        mute = val != @"0";
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke(@"SOLNOTECViera._parseLastChange()", ex);
            }

            return display.setVolumeState(volume, mute);
        }

        private VieraKeys _keys;
        /// <summary>
        /// Set only between requestPin and the end of authorizePin.
        /// </summary>
        private VieraKeys _pinKeys;
        /// <summary>
        /// Null means no session; cleared by Link, _pair and _pairingLost.
        /// </summary>
        private string _sessionId;
        private int _sequence;
        /// <summary>
        /// Set once _connect has read the description; _poll and _soap reconnect until it is true.
        /// </summary>
        private bool _described;
        private bool _added;
        private volatile bool _disposed;
        private volatile bool _repeatBusy;
        private volatile int _pollingSeconds;
        /// <summary>
        /// Stops automatic pairing after a refusal; cleared by Link and authorizePin.
        /// </summary>
        private volatile bool _pairFailed;

        private string _appId = string.Empty;
        private string _encKey = string.Empty;
        /// <summary>
        /// An empty SID means the next _subscribe creates a new subscription instead of renewing.
        /// </summary>
        private string _nrcSid = string.Empty;
        private string _dmrSid = string.Empty;
        private string _powerState = string.Empty;
        private volatile bool _enabled = true;
        private string _listenName = string.Empty;
    }
}
