/*
 * The page's PIN lock. With a PIN in its configuration field the page starts locked; the right
 * PIN from the host's Enter action unlocks it for a minute, which timerExtend starts again, and the
 * Lock action or the timer locks it. Each change is published, reported through onPinLocked or
 * onPinUnLocked and fires the Locked or Unlocked event. Without a PIN the page is never locked.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.EntityModel;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Keeps a page locked until the configured PIN is entered. retrieveAttributes reads the PIN
    /// and relocks; enter unlocks on a match and starts a timer that calls lockPage after
    /// cUnlockedSeconds, and lockPage drops the timer. The locked flag and the timer change only
    /// under sync, while the published property, the change event and the callbacks run after the
    /// lock is released. isLocked and the published state are false whenever no PIN is set,
    /// whatever the flag holds.
    /// </summary>
    public class CPLLCSDKExtensionUIPinCode : CPLLCSDKExtensionUIBase
    {
        public const int cUnlockedSeconds = 60;

        readonly object sync = new object();
        string code = string.Empty;
        bool locked = true;
        SOLNOTECTimer timer;
        SOLNOTECChangeEvent changed;

        public CPLLCSDKExtensionUIPinCode(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int order)
            : base(owner, "pinCode", order)
        {
        }

        public Action onPinLocked;
        public Action onPinUnLocked;

        public bool hasPinCode
        {
            // An empty configured PIN means the page has no lock.
            get { return code != string.Empty; }
        }

        public bool isLocked
        {
            get { return hasPinCode && locked; }
        }

        /// <summary>
        /// Starts locked; logging only while testing.
        /// </summary>
        public void Link(bool testing)
        {
            // Outside testing the logging callback is cleared, so later console output from this
            // control is silent.
            if (!testing)
                onConsole = null;
            lockPage();
        }

        public void establishAttributes()
        {
            owner.Configuration.addString(Name, "PIN code", "PIN that unlocks the page, empty for none", string.Empty, false, true);
        }

        public void retrieveAttributes()
        {
            code = (owner.Configuration.getString(Name) ?? string.Empty).Trim();
            // Every configuration read relocks, so a changed PIN never inherits an earlier unlock.
            lockPage();
        }

        public void establishProperties()
        {
            set(Name + "Locked", isLocked);
        }

        public void establishActions()
        {
            SOLNOTECAction.Remove(owner, Name + "Enter");
            SOLNOTECAction.Add(owner, Name + "Enter", "Unlocks the page with its PIN").onExecuted += (action, value) => enter(value?.ToString());
            SOLNOTECAction.Remove(owner, Name + "Lock");
            SOLNOTECAction.Add(owner, Name + "Lock", "Locks the page").onExecuted += (action, value) => lockPage();
        }

        public void establishEvents()
        {
            changed = new SOLNOTECChangeEvent(owner, Name + "Locked", "Triggers when the page locks.", Name + "Unlocked", "Triggers when the page unlocks.");
            changed.Update(isLocked);
        }

        public void initializeUI()
        {
            set(Name + "Locked", isLocked);
        }

        public override void updateUI(bool visible, bool enabled)
        {
            // The PIN form is shown only when a PIN exists: visible true with no PIN publishes
            // Visible false.
            base.updateUI(visible && hasPinCode, enabled);
            set(Name + "Locked", isLocked);
        }

        public override string createUI(int indent)
        {
            if (!hasPinCode)
                return string.Empty;
            return $"{pad(indent)}<form class=\"pin\" data-visible=\"{Name}Locked\" data-action=\"{Name}Enter\"><input type=\"password\"/></form>\n";
        }

        public void timerExtend()
        {
            // Extends only while unlocked; once lockPage has set the flag under the same lock, no
            // new timer starts.
            lock (sync)
                if (!locked)
                    restart();
        }

        void restart()
        {
            // Disposing the old timer first leaves at most one pending relock.
            timer?.Dispose();
            timer = new SOLNOTECTimer(lockPage, cUnlockedSeconds, false, false);
        }

        void enter(string pin)
        {
            lock (sync)
            {
                // Both sides are trimmed, so " 1234 " matches a configured 1234; a wrong PIN, or
                // none configured, leaves the state as it is.
                if (!hasPinCode || (pin ?? string.Empty).Trim() != code)
                {
                    onConsole?.Invoke("CPLLCSDKExtensionUIPinCode wrong PIN");
                    return;
                }
                locked = false;
                restart();
            }
            published(false);
            onPinUnLocked?.Invoke();
        }

        void lockPage()
        {
            lock (sync)
            {
                locked = true;
                timer?.Dispose();
                timer = null;
            }
            published(true);
            onPinLocked?.Invoke();
        }

        void published(bool state)
        {
            onConsole?.Invoke($"CPLLCSDKExtensionUIPinCode locked {isLocked}");
            set(Name + "Locked", isLocked);
            // Without a PIN the event always reports unlocked, matching isLocked.
            changed?.Update(state && hasPinCode);
        }

        public override void Dispose()
        {
            lock (sync)
                timer?.Dispose();
        }
    }
}
