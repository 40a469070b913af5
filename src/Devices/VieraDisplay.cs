/*
 * Presents the TV as a flat-panel display device. The constructor installs fresh capability
 * objects and wires their callbacks to remote-key sends or controller calls, and build() later
 * sets the 0..1 volume range and compiles the tuner, HDMI inputs and apps into media nodes,
 * connectors and routes. Commands go out through the controller's key, setVolume, setMute and
 * app-launch calls. Reported state comes in through setSession and setVolumeState, whose boolean
 * results say whether anything changed. route() reduces a requested route map to one target node,
 * sends the matching key or launch, records that target on both routes and raises
 * controller.onUpdate.
 */
namespace SOLNOTEC.Devices
{
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.BaseClass.EntityModel;
    using SOLNOTEC.BaseClass.EntityModel.AV;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    // VieraDisplay — the display endpoint. It reports power, volume/mute, the remote keys,
    // channel, colour buttons and transport, and models source selection (tuner, HDMI inputs
    // and apps) as media routes on a video node and an audio-only node.
    public partial class VieraDisplay : SOLNOTEC.BaseClass.EntityModel.AV.SOLNOTECFlatPanelDisplayDevice
    {
        public const string cDisplay = "display";
        public const string cAudioOut = "audioOut";
        public const string cTV = "tv";
        /// <summary>
        /// Number of HDMI inputs; buildRoutes loops over indices 0..cHdmi, so there are five fixed
        /// sources: the tuner at index 0 and HDMI 1 to 4.
        /// </summary>
        public const int cHdmi = 4;
        /// <summary>
        /// Scale between the 0..1 relative volume and the TV's integer level; it is used both when
        /// reports come in and when a level is set.
        /// </summary>
        public const int cMaxVolume = 100;

        // Volume is a 0..1 relative float here; the Viera controls volume in 0..100.
        private readonly SOLNOTECViera controller;
        /// <summary>
        /// Guards power.state/isOn, the audio relative and mute values, appIds and the active-route
        /// reads and writes. C# lock is re-entrant, so build() can hold it while buildRoutes locks
        /// it again.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Maps an app node id (from appId) to its launch id. An empty value means the app is
        /// launched by its node name instead. buildRoutes rebuilds it on every build().
        /// </summary>
        private readonly Dictionary<string, string> appIds = new Dictionary<string, string>();

        /// <summary>
        /// Only wires capabilities. The audio range and all routes exist only after build() is
        /// called.
        /// </summary>
        public VieraDisplay(SOLNOTECViera viera)
        {
            this.controller = viera;
            this.Number = 1;
            this.Name = CSecureProvider.nge(cSolnotecDisplayName);
            this.Manufacturer = CSecureProvider.nge(cSolnotecDisplayManufacturer);
            this.Model = CSecureProvider.nge(cSolnotecDisplayModel);
            this.isAvailable = false;

            // Starting at Off makes the first setSession(true) report a change.
            this.power.state = SOLNOTECDevicePowerState.Off;
            this.power.onOn = this.powerOn;
            this.power.onOff = this.powerOff;
            this.power.onToggle = this.powerToggle;

            // The audio capability is replaced before its callbacks are assigned. The audio
            // property reads Capabilities each time, so the handlers land on this new object;
            // assigning them first would attach them to the old one.
            this.Capabilities.audioLevel = new SOLNOTECAudioLevel();              // plain volume, no decibels/mode
            this.audio.onRaise = this.volumeUp;
            this.audio.onLower = this.volumeDown;
            this.audio.onSetRelative = this.setRelativeVolume;
            this.audio.onMute = this.mute;
            this.audio.onUnmute = this.unmute;
            this.audio.onToggleMute = this.toggleMute;

            // Video routing: selecting a source arrives through mediaDevice.onRoute.
            this.media.onRoute = this.route;

            // Each build method installs a new capability object and then wires it, so it must run
            // after any code that could replace that object again.
            this.buildMenu();         // navigation + system

            this.buildKeypad();

            this.buildChannel();

            this.buildMediaMenu();    // guide, subtitle, colour buttons
            this.buildPlayback();     // transport
        }

        // The Viera's own application ids, keyed by operator-facing names (case-insensitive).
        public static readonly Dictionary<string, string> knownApps = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "Netflix", CSecureProvider.nge(cApp1) },
            { "Viera Link", CSecureProvider.nge(cApp2) },
            { "HDMI in", CSecureProvider.nge(cApp3) },
            { "HbbTV", CSecureProvider.nge(cApp4) },
            { "Dlna", CSecureProvider.nge(cApp5) },
            { "Browser", CSecureProvider.nge(cApp6) },
            { "YouTube", CSecureProvider.nge(cApp7) },
            { "miracast", CSecureProvider.nge(cApp8) },
            { "VIERA Cast", CSecureProvider.nge(cApp9) },
            { "Web Browser", CSecureProvider.nge(cApp10) },
            { "VIERA TV Player", CSecureProvider.nge(cApp11) },
            { "Music Player", CSecureProvider.nge(cApp12) },
            { "WiFi Analyzer", CSecureProvider.nge(cApp13) },
            { "My Store", CSecureProvider.nge(cApp14) },
            { "Photo Player", CSecureProvider.nge(cApp15) },
        };

        /// <summary>
        /// These accessors read through Capabilities on every call, so they always see the objects
        /// the build methods installed. A cached reference would go stale after a replacement.
        /// </summary>
        public SOLNOTECDevicePower power { get { return this.Capabilities.devicePower; } }
        public SOLNOTECAudioLevel audio { get { return this.Capabilities.audioLevel; } }
        public SOLNOTECMediaDevice media { get { return this.Capabilities.mediaDevice; } }
        public SOLNOTECMenuButton menu { get { return this.Capabilities.menuButton; } }
        public SOLNOTECNumericKeypad keypad { get { return this.Capabilities.numericKeypad; } }
        public SOLNOTECMediaChannel channel { get { return this.Capabilities.mediaChannel; } }
        public SOLNOTECMediaMenuButton mediaMenu { get { return this.Capabilities.mediaMenuButton; } }
        public SOLNOTECMediaPlayback playback { get { return this.Capabilities.mediaPlayback; } }
        public SOLNOTECViera viera { get { return this.controller; } }

        /// <summary>
        /// Produces a callback bound to one key string, resolved once at wiring time. Each press
        /// goes through sendKey, so it also gets the audio refresh.
        /// </summary>
        private System.Action<SOLNOTECCommandFunction> keyAction(string key)
        {
            return (function) => { this.sendKey(key, function); };
        }

        // Declare the audio range (0..1) and compile the source routes from the input names and apps.
        public void build(IList<string> inputNames, IList<KeyValuePair<string, string>> apps)
        {
            // A null list is logged as a count of 0 rather than failing.
            this.onConsole?.Invoke(string.Format(CSecureProvider.nge(cNoteBuilt), (inputNames == null ? 0 : inputNames.Count), (apps == null ? 0 : apps.Count)));

            lock (this.sync)
            {
                // A step of 0.01 over 0..1 matches cMaxVolume 100, so one step equals one unit of
                // the TV's volume.
                this.audio.relativeRange = new SOLNOTECRange { min = 0, max = 1, step = 0.01 };
                this.audio.hasDecibels = false;
                this.audio.hasSetDecibels = false;
                this.audio.hasMinIsNegativeInfinity = false;
                this.audio.hasMode = false;
                this.audio.hasSetMode = false;
                this.audio.hasSetToDefault = false;
                // Routes are compiled while the lock is held, so appIds and the media maps are
                // replaced together with the audio declaration.
                this.buildRoutes(inputNames, apps);
            }
        }

        // Session open (true) / close (false). Returns true if the power state changed.
        internal bool setSession(bool vIsOn)
        {
            this.onConsole?.Invoke(string.Format(CSecureProvider.nge(cNoteSession), vIsOn));

            SOLNOTECDevicePowerState state = vIsOn ? SOLNOTECDevicePowerState.On : SOLNOTECDevicePowerState.Off;

            lock (this.sync)
            {
                // No change is reported only when both flags already match. If power.state and
                // isOn have drifted apart, both are rewritten and true is returned.
                if (this.power.state == state && this.isOn == vIsOn)
                {
                    return false;
                }

                this.power.state = state;
                this.isOn = vIsOn;
            }

            // The caller decides whether to publish; setPower raises controller.onUpdate only on
            // true.
            return true;
        }

        // Reported volume (0..100) and mute. Returns true if either changed.
        internal bool setVolumeState(int vLevel, bool? vMuted)
        {
            this.onConsole?.Invoke(string.Format(CSecureProvider.nge(cNoteVol), vLevel, vMuted));

            bool changed = false;

            lock (this.sync)
            {
                // A level outside 0..100, such as -1 or 101, leaves the volume untouched, but the
                // mute value is still processed below.
                if (vLevel >= 0 && vLevel <= cMaxVolume)
                {
                    // For example, a reported 37 becomes 0.37.
                    double relative = vLevel / (double)cMaxVolume;     // the 0..1 convention

                    // The tolerance absorbs floating-point noise from the division. Real changes
                    // are at least 0.01 apart, so they always pass.
                    if (System.Math.Abs(this.audio.relative - relative) > 0.0001)
                    {
                        this.audio.relative = relative;
                        changed = true;
                    }
                }

                // A null means mute was not reported; the comparison with the current bool is
                // lifted, so null never counts as a change.
                if (vMuted != null && this.audio.isMuted != vMuted)
                {
                    this.audio.isMuted = vMuted.Value;
                    changed = true;
                }
            }

            return changed;
        }

        // Send the power key only when the requested state differs from the current one.
        private void setPower(bool vOn)
        {
            this.onConsole?.Invoke(string.Format(CSecureProvider.nge(cNotePower), vOn, this.power.state));

            // Any state other than On counts as off. For example, state On with vOn true returns
            // at once, and no key is sent.
            if ((this.power.state == SOLNOTECDevicePowerState.On) == vOn)
            {
                return;
            }

            // The power key is pulsed and the local state is then set optimistically, without
            // waiting for the TV to report it.
            this.controller.key(CSecureProvider.nge(cKeyPower), SOLNOTECCommandFunction.Pulse);

            if (this.setSession(vOn))
            {
                this.controller.onUpdate?.Invoke(this);
            }
        }

        private void sendKey(string key, SOLNOTECCommandFunction function)
        {
            this.onConsole?.Invoke(string.Format(CSecureProvider.nge(cNoteKey), key, function));

            this.controller.key(key, function);

            // Except for the High function, and only while the controller is not listening, every
            // key send is followed by an audio refresh. Volume keys therefore update the reported
            // level even without pushed events.
            if (function != SOLNOTECCommandFunction.High && !this.controller.isListening)
            {
                this.controller.refreshAudio();
            }
        }

        // Menu button capability + callbacks.
        private void buildMenu()
        {
            this.onConsole?.Invoke(CSecureProvider.nge(cNoteMenu));

            // Every optional flag is false, so only the navigation and system callbacks below are
            // offered.
            this.Capabilities.menuButton = new SOLNOTECMenuButton
            {
                hasClear = false,
                hasPageDown = false,
                hasPageUp = false,
                hasPopupMenu = false,
                hasSearch = false,
                hasSettings = false,
                hasTopMenu = false,
            };

            this.menu.onUp = this.keyAction(CSecureProvider.nge(cKeyCursorUp));
            this.menu.onDown = this.keyAction(CSecureProvider.nge(cKeyCursorDown));
            this.menu.onLeft = this.keyAction(CSecureProvider.nge(cKeyCursorLeft));
            this.menu.onRight = this.keyAction(CSecureProvider.nge(cKeyCursorRight));
            this.menu.onSelect = this.keyAction(CSecureProvider.nge(cKeySelect));
            this.menu.onBack = this.keyAction(CSecureProvider.nge(cKeyReturns));
            // Home is bound to cKeyApps and Back to cKeyReturns. The menu names and the key names
            // do not line up one to one.
            this.menu.onHome = this.keyAction(CSecureProvider.nge(cKeyApps));
            this.menu.onMenu = this.keyAction(CSecureProvider.nge(cKeyMenu));
            this.menu.onExit = this.keyAction(CSecureProvider.nge(cKeyCancel));
            this.menu.onInfo = this.keyAction(CSecureProvider.nge(cKeyInfo));
            this.menu.onOptions = this.keyAction(CSecureProvider.nge(cKeyOption));
        }

        // Numeric keypad capability + callbacks.
        private void buildKeypad()
        {
            this.onConsole?.Invoke(CSecureProvider.nge(cNoteKeypad));

            this.Capabilities.numericKeypad = new SOLNOTECNumericKeypad
            {
                hasText = false,
                hasAsterisk = false,
                hasBackspace = false,
                hasClear = false,
                hasComma = false,
                hasHyphen = false,
                hasPeriod = false,
                hasPound = false,
            };

            // Digits go through number(), which calls the controller directly, so they skip
            // sendKey and its audio refresh.
            this.keypad.onNumber = this.number;
            // Enter sends the same key as menu Select.
            this.keypad.onEnter = this.keyAction(CSecureProvider.nge(cKeySelect));
        }

        // Media channel capability + callbacks.
        private void buildChannel()
        {
            this.onConsole?.Invoke(CSecureProvider.nge(cNoteChannel));

            // With hasCurrent, hasName and hasSet all false, only relative stepping is offered:
            // up, down and last channel.
            this.Capabilities.mediaChannel = new SOLNOTECMediaChannel
            {
                hasCurrent = false,
                hasName = false,
                hasSet = false,
            };

            this.channel.onUp = this.keyAction(CSecureProvider.nge(cKeyChannelUp));
            this.channel.onDown = this.keyAction(CSecureProvider.nge(cKeyChannelDown));
            this.channel.onLast = this.keyAction(CSecureProvider.nge(cKeyChannelOld));
        }

        // Media menu buttons, including the colour buttons — SOLNOTECMediaMenuButton, not SOLNOTECMenuButton.
        private void buildMediaMenu()
        {
            this.onConsole?.Invoke(CSecureProvider.nge(cNoteMediaMenu));

            // None of the letter, audio, video or on-demand buttons are declared. Only the guide,
            // subtitle and four colour callbacks are wired.
            this.Capabilities.mediaMenuButton = new SOLNOTECMediaMenuButton
            {
                hasAudio = false,
                hasLetterButtonA = false,
                hasLetterButtonB = false,
                hasLetterButtonC = false,
                hasLetterButtonD = false,
                hasOnDemand = false,
                hasVideo = false,
            };

            this.mediaMenu.onGuide = this.keyAction(CSecureProvider.nge(cKeyElectronicProgramGuide));
            this.mediaMenu.onSubtitle = this.keyAction(CSecureProvider.nge(cKeySubtitle));
            this.mediaMenu.onColorButtonRed = this.keyAction(CSecureProvider.nge(cKeyRed));
            this.mediaMenu.onColorButtonGreen = this.keyAction(CSecureProvider.nge(cKeyGreen));
            this.mediaMenu.onColorButtonYellow = this.keyAction(CSecureProvider.nge(cKeyYellow));
            this.mediaMenu.onColorButtonBlue = this.keyAction(CSecureProvider.nge(cKeyBlue));
        }

        // Media playback capability + callbacks. Only the transport keys; no playback status is reported.
        private void buildPlayback()
        {
            this.onConsole?.Invoke(CSecureProvider.nge(cNoteMediaPlayback));

            // A local reference is kept because every field is set on this same object after it is
            // installed.
            SOLNOTECMediaPlayback transport = new SOLNOTECMediaPlayback();
            this.Capabilities.mediaPlayback = transport;

            // A status is set even though hasStatus is false, so the field holds a defined Stop
            // value.
            transport.status = SOLNOTECMediaPlaybackPlaybackStatus.Stop;
            transport.contentInfo = new SOLNOTECMediaPlaybackContentInfo();
            transport.hasStatus = false;
            transport.hasContentInfo = false;
            transport.hasChapterPosition = false;
            transport.hasPosition = false;
            transport.hasRepeatMode = false;
            transport.hasShuffleMode = false;
            transport.hasEject = false;
            transport.hasFavorite = false;
            transport.hasFirst = false;
            transport.hasLast = false;
            transport.hasLive = false;
            transport.hasNextDisc = false;
            transport.hasPreviousDisc = false;
            transport.hasRepeat = false;
            transport.hasReplay = false;
            transport.hasSelectItem = false;
            transport.hasSetRepeatMode = false;
            transport.hasSetShuffleMode = false;
            transport.hasShuffle = false;
            transport.hasSpeedSlow = false;
            transport.hasTogglePlayPause = false;
            transport.hasUserFeedbackNegative = false;
            transport.hasUserFeedbackPositive = false;

            // Several transport actions share keys: onNext and onForwardSkip both send
            // cKeyPlaybackSkip, and onPrevious and onReverseSkip both send cKeyPlaybackShow.
            transport.onPlay = this.keyAction(CSecureProvider.nge(cKeyPlay));
            transport.onPause = this.keyAction(CSecureProvider.nge(cKeyPause));
            transport.onStop = this.keyAction(CSecureProvider.nge(cKeyStop));
            transport.onNext = this.keyAction(CSecureProvider.nge(cKeyPlaybackSkip));
            transport.onPrevious = this.keyAction(CSecureProvider.nge(cKeyPlaybackShow));
            transport.onForwardSkip = this.keyAction(CSecureProvider.nge(cKeyPlaybackSkip));
            transport.onReverseSkip = this.keyAction(CSecureProvider.nge(cKeyPlaybackShow));
            transport.onForwardScan = this.keyAction(CSecureProvider.nge(cKeyFastForward));
            transport.onReverseScan = this.keyAction(CSecureProvider.nge(cKeyRewind));
            transport.onRecord = this.keyAction(CSecureProvider.nge(cKeyRecord));
        }

        // The routing id of an HDMI input.
        public static string hdmiId(int vInput)
        {
            // route() recognises HDMI nodes by the cNodePrefixHdmi prefix and appends the rest of
            // the id to cKeyHdmi. This format and that prefix must stay consistent, or HDMI
            // selection falls through to the app branch.
            return string.Format(CSecureProvider.nge(cAppHdmi), vInput);
        }

        // One routing id per app slot.
        public static string appId(int vApp)
        {
            // Slots are numbered from 1, because buildRoutes increments the counter before calling
            // this.
            return string.Format(CSecureProvider.nge(cAppSlot), vApp);
        }

        // An explicit 'name=id' entry wins; otherwise the name is matched against the known apps,
        // then against the installed ones. Empty when nothing matches.
        public static string appFor(string entry, IDictionary<string, string> installed = null)
        {
            // Null becomes empty and surrounding spaces go, so " Netflix " and "Netflix" are
            // treated alike.
            entry = (entry ?? string.Empty).Trim();

            int separator = entry.IndexOf('=');

            // The '=' must be after at least one character. For example, "Netflix = 123" returns
            // "123", while "=abc" is not an explicit id and goes on to name matching.
            if (separator > 0)
            {
                return entry.Substring(separator + 1).Trim();
            }

            // Matching uses normalised names, not the dictionary's case-insensitive comparer. "You
            // Tube" and "youtube" both become "youtube" and match the "YouTube" entry.
            string key = normalize(entry);

            foreach (KeyValuePair<string, string> known in knownApps)
            {
                if (normalize(known.Key) == key)
                {
                    return known.Value;
                }
            }

            // Installed apps are consulted only after the known ones, so a known name shadows an
            // installed app with the same normalised name.
            if (installed != null)
            {
                foreach (KeyValuePair<string, string> app in installed)
                {
                    if (normalize(app.Key) == key)
                    {
                        return app.Value;
                    }
                }
            }

            return string.Empty;
        }

        // The name part of a 'name=id' entry (the whole entry when there is no id).
        public static string appName(string entry)
        {
            entry = (entry ?? string.Empty).Trim();

            int separator = entry.IndexOf('=');

            // When there is no '=', or it is at index 0, the whole trimmed entry is the name, so
            // "=abc" stays "=abc".
            if (separator <= 0)
            {
                return entry;
            }

            // For example, "Netflix = 123" yields "Netflix".
            return entry.Substring(0, separator).Trim();
        }

        // Only lowercase letters and digits survive.
        private static string normalize(string k)
        {
            StringBuilder builder = new StringBuilder();

            string key = k ?? string.Empty;

            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];

                // char.IsLetterOrDigit also accepts non-ASCII letters, and those are lowercased
                // invariantly as well. Spaces, hyphens and punctuation are dropped, so "VIERA TV
                // Player" becomes "vieratvplayer".
                if (char.IsLetterOrDigit(c))
                {
                    builder.Append(char.ToLowerInvariant(c));
                }
            }

            return builder.ToString();
        }

        // Source nodes: the tuner, the HDMI inputs and one node per app; a video node that can take
        // every source and an audio-only node.
        private void buildRoutes(IList<string> inputNames, IList<KeyValuePair<string, string>> apps)
        {
            this.onConsole?.Invoke(CSecureProvider.nge(cNoteBuild));

            // One list instance is shared by every source node and connector, so changing it would
            // change them all.
            List<SOLNOTECMediaDeviceContentAttribute> attributes = new List<SOLNOTECMediaDeviceContentAttribute> { SOLNOTECMediaDeviceContentAttribute.Video, SOLNOTECMediaDeviceContentAttribute.Audio };
            // All maps are built locally and assigned to media together at the end, so readers
            // never see a half-built set of nodes.
            Dictionary<string, SOLNOTECMediaDeviceNode> nodes = new Dictionary<string, SOLNOTECMediaDeviceNode>();
            Dictionary<string, SOLNOTECMediaDeviceConnector> connectors = new Dictionary<string, SOLNOTECMediaDeviceConnector>();
            List<string> sources = new List<string>();

            // Index 0 is the tuner.
            for (int i = 0; i <= cHdmi; i++)
            {
                string id = i == 0 ? CSecureProvider.nge(cAppCec) : VieraDisplay.hdmiId(i);
                // inputNames is indexed by slot: index 0 names the tuner and indices 1 to 4 name
                // the HDMI inputs. A missing or blank entry falls back to the default name.
                string name = inputNames != null && inputNames.Count > i ? (inputNames[i] ?? string.Empty).Trim() : string.Empty;

                if (string.IsNullOrEmpty(name))
                {
                    // For example, a blank name at index 2 becomes cDefHdmiName formatted with 2.
                    name = i == 0 ? CSecureProvider.nge(cAppTuner) : string.Format(CSecureProvider.nge(cDefHdmiName), i);
                }

                sources.Add(id);
                nodes[id] = new SOLNOTECMediaDeviceNode { Entity = null, Name = name, ContentAttributes = attributes, SubContainerId = null };
                // The connector's SlotLabel always uses the default label, even when the operator
                // renamed the input. Only the tuner connector is Dedicated.
                connectors[id] = new SOLNOTECMediaDeviceConnector
                {
                    Name = name,
                    Node = id,
                    Group = null,
                    SlotLabel = i == 0 ? CSecureProvider.nge(cAppTuner) : string.Format(CSecureProvider.nge(cDefHdmiName), i),
                    Type = i == 0 ? SOLNOTECMediaDeviceConnectorType.Dedicated : SOLNOTECMediaDeviceConnectorType.Generic,
                    ContentAttributes = attributes,
                };
            }

            lock (this.sync)
            {
                // Ids from the previous build are dropped, so appIds only ever holds the apps of
                // the current build.
                this.appIds.Clear();
            }

            int slot = 0;

            // A null list counts as no apps. Blank keys are skipped before the slot increments, so
            // [A, blank, B] gives slots 1 and 2 with no gap.
            foreach (KeyValuePair<string, string> app in apps ?? new List<KeyValuePair<string, string>>())
            {
                if (string.IsNullOrWhiteSpace(app.Key))
                {
                    continue;
                }

                string id = VieraDisplay.appId(++slot);

                lock (this.sync)
                {
                    // A null launch id is stored as empty, which route() treats as a request to
                    // launch by the node name.
                    this.appIds[id] = (app.Value ?? string.Empty).Trim();
                }

                sources.Add(id);
                // App nodes get no connector; they appear only as sources.
                nodes[id] = new SOLNOTECMediaDeviceNode { Entity = null, Name = app.Key.Trim(), ContentAttributes = attributes, SubContainerId = null };
            }

            // The video node keeps its entity; the audio node carries audio only.
            string videoEntity = media.nodes != null && media.nodes.ContainsKey(CSecureProvider.nge(cNodeVideo)) ? media.nodes[CSecureProvider.nge(cNodeVideo)].Entity : null;
            // The video node's entity is read from the old media.nodes before that map is replaced
            // below, so a rebuild keeps it.
            nodes[CSecureProvider.nge(cNodeVideo)] = new SOLNOTECMediaDeviceNode { Entity = videoEntity, Name = CSecureProvider.nge(cVideo), ContentAttributes = attributes, SubContainerId = null };
            // The audio node declares Audio content only, so the available routes below offer it
            // no video sources.
            nodes[CSecureProvider.nge(cNodeAudio)] = new SOLNOTECMediaDeviceNode { Entity = null, Name = CSecureProvider.nge(cAudio), ContentAttributes = new List<SOLNOTECMediaDeviceContentAttribute> { SOLNOTECMediaDeviceContentAttribute.Audio }, SubContainerId = null };
            connectors[CSecureProvider.nge(cNodeAudio)] = new SOLNOTECMediaDeviceConnector
            {
                Name = CSecureProvider.nge(cAudio),
                Node = CSecureProvider.nge(cNodeAudio),
                Group = null,
                SlotLabel = CSecureProvider.nge(cAllSourcesName),
                Type = SOLNOTECMediaDeviceConnectorType.Generic,
                ContentAttributes = attributes,
            };

            media.hasNodeSubContainers = false;
            media.nodes = nodes;
            media.connectors = connectors;
            // The video node may take any source as video and audio, and the audio node any source
            // as audio only. ToList() copies, so the audio lists are separate from the shared
            // sources list used for video.
            media.availableRoutes = new Dictionary<string, SOLNOTECMediaDeviceAvailableRoute>
            {
                { CSecureProvider.nge(cNodeVideo), new SOLNOTECMediaDeviceAvailableRoute { VideoSources = sources, AudioSources = sources.ToList() } },
                { CSecureProvider.nge(cNodeAudio), new SOLNOTECMediaDeviceAvailableRoute { VideoSources = new List<string>(), AudioSources = sources.ToList() } }
            };

            // Existing active routes are kept across rebuilds, and a new map is created only when
            // none exists.
            if (media.activeRoutes == null)
            {
                media.activeRoutes = new Dictionary<string, SOLNOTECMediaDeviceActiveRoute>();
            }
        }

        // The app id stored for an app node.
        private bool tryGetAppId(string node, out string appId)
        {
            this.onConsole?.Invoke(CSecureProvider.nge(cNoteResolve) + node);

            lock (this.sync)
            {
                // This returns false for the tuner and HDMI ids and for any id not created by the
                // latest build.
                return this.appIds.TryGetValue(node, out appId);
            }
        }

        // The source currently on the video route, or null.
        private string currentSource()
        {
            this.onConsole?.Invoke(CSecureProvider.nge(cNoteCurrent));

            SOLNOTECMediaDeviceActiveRoute active;

            // A missing map, a missing video entry or a null entry all mean no current source.
            if (this.media.activeRoutes == null || !this.media.activeRoutes.TryGetValue(CSecureProvider.nge(cNodeVideo), out active) || active == null)
            {
                return null;
            }

            return active.Video;
        }

        // Declare the source on both the video route and the audio route.
        private void setActiveRoutes(string source)
        {
            this.onConsole?.Invoke(CSecureProvider.nge(cNoteActive) + source);

            // The whole map is replaced rather than edited. The audio node's Video is empty
            // because it carries audio only.
            this.media.activeRoutes = new Dictionary<string, SOLNOTECMediaDeviceActiveRoute>
            {
                { CSecureProvider.nge(cNodeVideo), new SOLNOTECMediaDeviceActiveRoute { Video = source, Audio = source } },
                { CSecureProvider.nge(cNodeAudio), new SOLNOTECMediaDeviceActiveRoute { Video = string.Empty, Audio = source } }
            };
        }

        // Select a source node: the tuner and HDMI inputs by key, an app by launching it.
        private void route(Dictionary<string, SOLNOTECMediaDeviceActiveRoute> routes)
        {
            this.onConsole?.Invoke(string.Format(CSecureProvider.nge(cNoteSwitch), routes == null ? 0 : routes.Count));

            if (routes == null)
            {
                return;
            }

            string videoSource = null;
            string audioSource = null;
            SOLNOTECMediaDeviceActiveRoute requested;

            if (routes.TryGetValue(CSecureProvider.nge(cNodeVideo), out requested) && requested != null)
            {
                // For the video node, the Video field is preferred and Audio is the fallback.
                videoSource = !string.IsNullOrEmpty(requested.Video) ? requested.Video : requested.Audio;
            }

            if (routes.TryGetValue(CSecureProvider.nge(cNodeAudio), out requested) && requested != null)
            {
                // For the audio node, Audio is preferred and Video is the fallback.
                audioSource = !string.IsNullOrEmpty(requested.Audio) ? requested.Audio : requested.Video;
            }

            string current;

            lock (this.sync)
            {
                current = this.currentSource();
            }

            // Video normally wins. For example, a request of video empty and audio Y targets Y.
            string target = string.IsNullOrEmpty(videoSource) ? audioSource : videoSource;

            // The video route still on the current source while the audio route moves: the audio route is the request.
            if (!string.IsNullOrEmpty(videoSource) && !string.IsNullOrEmpty(audioSource) && videoSource == current && audioSource != current)
            {
                // For example, current X with a request of video X and audio Y targets Y. Without
                // this check the unchanged video route would win and nothing would switch.
                target = audioSource;
            }

            this.onConsole?.Invoke(CSecureProvider.nge(cNoteSwitchRouted) + videoSource + CSecureProvider.nge(cNoteSwitchAudio) + audioSource + CSecureProvider.nge(cNoteSwitchCurrent) + current + CSecureProvider.nge(cNoteSwitchTarget) + target + CSecureProvider.nge(cSqClose));

            // An empty or unknown target, or one of the display's own two nodes, leaves everything
            // unchanged and raises no update.
            if (string.IsNullOrEmpty(target) || this.media.nodes == null || !this.media.nodes.ContainsKey(target) || target == CSecureProvider.nge(cNodeVideo) || target == CSecureProvider.nge(cNodeAudio))
            {
                return;
            }

            if (target == CSecureProvider.nge(cAppCec))
            {
                // The tuner is selected with the cAppTuner key rather than by an app launch.
                this.controller.key(CSecureProvider.nge(cAppTuner), SOLNOTECCommandFunction.Pulse);
            }
            else if (target.StartsWith(CSecureProvider.nge(cNodePrefixHdmi)))
            {
                // For example, a target made of the prefix plus "3" sends cKeyHdmi followed by
                // "3".
                this.controller.key(CSecureProvider.nge(cKeyHdmi) + target.Substring(CSecureProvider.nge(cNodePrefixHdmi).Length), SOLNOTECCommandFunction.Pulse);
            }
            else
            {
                string launchId;

                if (!this.tryGetAppId(target, out launchId))
                {
                    // A node with no stored app id is ignored, and the active routes are not
                    // touched.
                    return;
                }

                if (launchId != string.Empty)
                {
                    this.controller.launchApp(launchId);
                }
                else
                {
                    // The node Name is the trimmed app key stored by buildRoutes.
                    this.controller.launchAppNamed(this.media.nodes[target].Name);    // no id: launch by name
                }
            }

            lock (this.sync)
            {
                // The route is recorded right after the command is sent, with no confirmation from
                // the TV.
                this.setActiveRoutes(target);
            }

            // The update is raised on every accepted switch, including when the target already
            // equals the current source.
            this.controller.onUpdate?.Invoke(this);
        }

        // power.onOn
        private void powerOn()
        {
            this.setPower(true);
        }

        // power.onOff
        private void powerOff()
        {
            this.setPower(false);
        }

        // power.onToggle
        private void powerToggle()
        {
            // Unlike setPower, this sends the key without checking state and leaves power.state as
            // it is; that state only changes through setSession.
            this.controller.key(CSecureProvider.nge(cKeyPower), SOLNOTECCommandFunction.Pulse);
        }

        // audio.onRaise
        private void volumeUp(SOLNOTECCommandFunction function)
        {
            // This goes through sendKey, so a volume press is followed by an audio refresh when
            // the controller is not listening.
            this.sendKey(CSecureProvider.nge(cKeyVolUp), function);
        }

        // audio.onLower
        private void volumeDown(SOLNOTECCommandFunction function)
        {
            this.sendKey(CSecureProvider.nge(cKeyVolDown), function);
        }

        // audio.onSetRelative — relative value arrives in the 0..1 space declared in build().
        private void setRelativeVolume(double relative)
        {
            // The relative value is scaled and rounded with Math.Round's default to-even rule. For
            // example, 0.375 becomes 37.5 and rounds to 38, while 0.125 becomes 12.5 and rounds to
            // 12.
            this.controller.setVolume((int)System.Math.Round(relative * cMaxVolume));
        }

        // audio.onMute
        private void mute()
        {
            // Mute and unmute set an explicit state through the controller, whereas toggleMute
            // pulses the mute key.
            this.controller.setMute(true);
        }

        // audio.onUnmute
        private void unmute()
        {
            this.controller.setMute(false);
        }

        // audio.onToggleMute
        private void toggleMute()
        {
            this.controller.key(CSecureProvider.nge(cKeyMute), SOLNOTECCommandFunction.Pulse);
        }

        // keypad.onNumber — digit keys 0..9 only.
        private void number(long digit, SOLNOTECCommandFunction function)
        {
            // Digits outside 0..9 are silently ignored. The function is passed through unchanged,
            // and no audio refresh follows.
            if (digit >= 0 && digit <= 9)
            {
                this.controller.key(string.Format(CSecureProvider.nge(cKeyDigit), digit), function);
            }
        }
    }
}
