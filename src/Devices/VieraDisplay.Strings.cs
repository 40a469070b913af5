/*
 * The hidden strings of VieraDisplay: key codes, app ids, node ids, names and console notes, each
 * read through CSecureProvider.nge. Each holds its own name, followed by the format items its
 * callers fill in. The three node ids are the public names the other half declares.
 */
namespace SOLNOTEC.Devices
{
    public partial class VieraDisplay
    {
        /// <summary>
        /// Four characters: route() cuts them off an HDMI id, and only HDMI ids begin with them.
        /// </summary>
        private const string cNodePrefixHdmi = "cNPH";
        /// <summary>
        /// Holds the four prefix characters followed by one format item, so formatting it with 2
        /// gives cNPH2, an id that begins with the prefix.
        /// </summary>
        private const string cAppHdmi = cNodePrefixHdmi + "{0}";
        /// <summary>
        /// This and the next two hold their own name followed by one format item; for example,
        /// formatting cKeyDigit with 7 gives cKeyDigit7.
        /// </summary>
        private const string cAppSlot = "cAppSlot{0}";
        private const string cKeyDigit = "cKeyDigit{0}";
        private const string cDefHdmiName = "cDefHdmiName{0}";
        /// <summary>
        /// cNodeVideo, cNodeAudio and cAppCec are aliases. Each is the same compile-time constant
        /// as the one it is set to, so a change to cDisplay, cAudioOut or cTV carries over to it.
        /// </summary>
        private const string cNodeVideo = cDisplay;
        private const string cNodeAudio = cAudioOut;
        private const string cAppCec = cTV;
        /// <summary>
        /// From here the names run in ordinal string order, which is why cApp10 to cApp15 sit
        /// between cApp1 and cApp2. A new name keeps the order by going where it sorts.
        /// </summary>
        private const string cAllSourcesName = "cAllSourcesName";
        /// <summary>
        /// Fifteen app names, cApp1 to cApp15, none of them with a format item.
        /// </summary>
        private const string cApp1 = "cApp1";
        private const string cApp10 = "cApp10";
        private const string cApp11 = "cApp11";
        private const string cApp12 = "cApp12";
        private const string cApp13 = "cApp13";
        private const string cApp14 = "cApp14";
        private const string cApp15 = "cApp15";
        private const string cApp2 = "cApp2";
        private const string cApp3 = "cApp3";
        private const string cApp4 = "cApp4";
        private const string cApp5 = "cApp5";
        private const string cApp6 = "cApp6";
        private const string cApp7 = "cApp7";
        private const string cApp8 = "cApp8";
        private const string cApp9 = "cApp9";
        private const string cAppTuner = "cAppTuner";
        private const string cAudio = "cAudio";
        /// <summary>
        /// Key names, none with a format item. cKeyHdmi is a plain name, distinct from the
        /// formatted HDMI ids above.
        /// </summary>
        private const string cKeyApps = "cKeyApps";
        private const string cKeyBlue = "cKeyBlue";
        private const string cKeyCancel = "cKeyCancel";
        private const string cKeyChannelDown = "cKeyChannelDown";
        private const string cKeyChannelOld = "cKeyChannelOld";
        private const string cKeyChannelUp = "cKeyChannelUp";
        private const string cKeyCursorDown = "cKeyCursorDown";
        private const string cKeyCursorLeft = "cKeyCursorLeft";
        private const string cKeyCursorRight = "cKeyCursorRight";
        private const string cKeyCursorUp = "cKeyCursorUp";
        private const string cKeyElectronicProgramGuide = "cKeyElectronicProgramGuide";
        private const string cKeyFastForward = "cKeyFastForward";
        private const string cKeyGreen = "cKeyGreen";
        private const string cKeyHdmi = "cKeyHdmi";
        private const string cKeyInfo = "cKeyInfo";
        private const string cKeyMenu = "cKeyMenu";
        private const string cKeyMute = "cKeyMute";
        private const string cKeyOption = "cKeyOption";
        private const string cKeyPause = "cKeyPause";
        private const string cKeyPlay = "cKeyPlay";
        private const string cKeyPlaybackShow = "cKeyPlaybackShow";
        private const string cKeyPlaybackSkip = "cKeyPlaybackSkip";
        private const string cKeyPower = "cKeyPower";
        private const string cKeyRecord = "cKeyRecord";
        private const string cKeyRed = "cKeyRed";
        private const string cKeyReturns = "cKeyReturns";
        private const string cKeyRewind = "cKeyRewind";
        private const string cKeySelect = "cKeySelect";
        private const string cKeyStop = "cKeyStop";
        private const string cKeySubtitle = "cKeySubtitle";
        private const string cKeyVolDown = "cKeyVolDown";
        private const string cKeyVolUp = "cKeyVolUp";
        private const string cKeyYellow = "cKeyYellow";
        /// <summary>
        /// These notes carry no format item, so the text each holds is its name alone.
        /// </summary>
        private const string cNoteActive = "cNoteActive";
        private const string cNoteBuild = "cNoteBuild";
        private const string cNoteBuilt = "cNoteBuilt";
        private const string cNoteChannel = "cNoteChannel";
        private const string cNoteCurrent = "cNoteCurrent";
        private const string cNoteKey = "cNoteKey";
        private const string cNoteKeypad = "cNoteKeypad";
        private const string cNoteMediaMenu = "cNoteMediaMenu";
        private const string cNoteMediaPlayback = "cNoteMediaPlayback";
        private const string cNoteMenu = "cNoteMenu";
        private const string cNotePower = "cNotePower";
        private const string cNoteResolve = "cNoteResolve";
        private const string cNoteSession = "cNoteSession";
        private const string cNoteSwitch = "cNoteSwitch";
        private const string cNoteSwitchAudio = "cNoteSwitchAudio";
        private const string cNoteSwitchCurrent = "cNoteSwitchCurrent";
        private const string cNoteSwitchRouted = "cNoteSwitchRouted";
        private const string cNoteSwitchTarget = "cNoteSwitchTarget";
        private const string cNoteVol = "cNoteVol";
        /// <summary>
        /// Three plain names, each its identifier alone, ordered by the part after their shared
        /// cSolnotecDisplay prefix.
        /// </summary>
        private const string cSolnotecDisplayManufacturer = "cSolnotecDisplayManufacturer";
        private const string cSolnotecDisplayModel = "cSolnotecDisplayModel";
        private const string cSolnotecDisplayName = "cSolnotecDisplayName";
        private const string cSqClose = "cSqClose";
        /// <summary>
        /// cVideo closes the list because, after the shared leading c, V sorts after every other
        /// second letter used here.
        /// </summary>
        private const string cVideo = "cVideo";
    }
}
