/*
 * Transport control: the playback status and content, flags for the optional functions, and a
 * callback per transport key.
 */
using System;

namespace SOLNOTEC.BaseClass.EntityModel
{
    /// <summary>
    /// Stop is the first member, with value 0, so a new SOLNOTECMediaPlayback reports Stop until
    /// status is set.
    /// </summary>
    public enum SOLNOTECMediaPlaybackPlaybackStatus
    {
        Stop,
        Play,
        Pause
    }

    /// <summary>
    /// It has no members, so a contentInfo object carries nothing beyond its presence, and the
    /// property itself starts null.
    /// </summary>
    public class SOLNOTECMediaPlaybackContentInfo
    {
    }

    public class SOLNOTECMediaPlayback
    {
        public SOLNOTECMediaPlaybackPlaybackStatus status { get; set; }
        public SOLNOTECMediaPlaybackContentInfo contentInfo { get; set; }

        /// <summary>
        /// hasStatus and hasContentInfo tell whether status and contentInfo are reported. The
        /// remaining flags mark optional transport functions, and all of them are false on a new
        /// object.
        /// </summary>
        public bool hasStatus { get; set; }
        public bool hasContentInfo { get; set; }
        public bool hasChapterPosition { get; set; }
        public bool hasPosition { get; set; }
        public bool hasRepeatMode { get; set; }
        public bool hasShuffleMode { get; set; }
        public bool hasEject { get; set; }
        public bool hasFavorite { get; set; }
        public bool hasFirst { get; set; }
        public bool hasLast { get; set; }
        public bool hasLive { get; set; }
        public bool hasNextDisc { get; set; }
        public bool hasPreviousDisc { get; set; }
        public bool hasRepeat { get; set; }
        public bool hasReplay { get; set; }
        public bool hasSelectItem { get; set; }
        public bool hasSetRepeatMode { get; set; }
        public bool hasSetShuffleMode { get; set; }
        public bool hasShuffle { get; set; }
        public bool hasSpeedSlow { get; set; }
        public bool hasTogglePlayPause { get; set; }
        public bool hasUserFeedbackNegative { get; set; }
        public bool hasUserFeedbackPositive { get; set; }

        /// <summary>
        /// Each transport callback gets the command function, so a held key arrives as High and
        /// then Low rather than as one Pulse. A callback that is never assigned stays null.
        /// </summary>
        public Action<SOLNOTECCommandFunction> onPlay;
        public Action<SOLNOTECCommandFunction> onPause;
        public Action<SOLNOTECCommandFunction> onStop;
        public Action<SOLNOTECCommandFunction> onNext;
        public Action<SOLNOTECCommandFunction> onPrevious;
        public Action<SOLNOTECCommandFunction> onForwardSkip;
        public Action<SOLNOTECCommandFunction> onReverseSkip;
        public Action<SOLNOTECCommandFunction> onForwardScan;
        public Action<SOLNOTECCommandFunction> onReverseScan;
        public Action<SOLNOTECCommandFunction> onRecord;
    }
}
