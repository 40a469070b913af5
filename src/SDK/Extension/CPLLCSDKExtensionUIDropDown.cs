/*
 * A list of choices on a page. The host chooses through the control's action: the choice is shown
 * at once and reported through onValueChanged, fires its choice event when choice events are on,
 * and is saved when hasSave is set. setValue sets the value the device reports and shows it;
 * showValue only shows a value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.SDK.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Keeps a list of choices and a chosen value for the host. updateAvailable publishes the
    /// choices as one string under Name + "Choices", establishEvents registers one event per
    /// choice, and the Name action sends a host choice through choose. setValue stores the value
    /// the device reports. A host choice is only shown and passed to onValueChanged, so Value
    /// changes only when the caller answers with setValue. retrieveAttributes picks the starting
    /// value from the saved choice or from the given current one.
    /// </summary>
    public class CPLLCSDKExtensionUIDropDown : CPLLCSDKExtensionUIBase
    {
        /// <summary>
        /// Names of the events registered by establishEvents, kept so that the next call can remove
        /// them.
        /// </summary>
        readonly List<string> events = new List<string>();
        List<string> choices = new List<string>();

        public CPLLCSDKExtensionUIDropDown(ICPLLCOwner owner, string name, int order, CPLLCSDKDeviceSettings settings)
            : base(owner, name, order)
        {
        }

        public string SequenceName { get; set; } = string.Empty;
        public bool hasChoiceEvents { get; set; }
        public bool hasSave { get; set; }
        public Action<string> onValueChanged;

        public string Value { get; private set; } = string.Empty;

        public void setValue(string value)
        {
            Value = value ?? string.Empty;
            showValue(Value);
        }

        public void showValue(string value)
        {
            set(Name, value ?? string.Empty);
        }

        /// <summary>
        /// Copies the list without publishing it; updateAvailable also publishes the choices.
        /// </summary>
        public void setAvailable(List<string> available)
        {
            choices = new List<string>(available);
        }

        public void updateAvailable(List<string> available)
        {
            // For the choices HDMI1 and TV the published property reads "HDMI1|TV".
            setAvailable(available);
            set(Name + "Choices", string.Join("|", choices));
        }

        public void establishAttributes()
        {
            if (hasSave)
                owner.Configuration.addSaved(Name, string.Empty);
        }

        /// <summary>
        /// The saved choice when choices are saved and one is, otherwise the current value.
        /// </summary>
        public void retrieveAttributes(string current)
        {
            // With hasSave and a saved "HDMI2", the value becomes HDMI2 whatever current is; an
            // empty saved entry falls back to current.
            string saved = hasSave ? owner.Configuration.getSaved(Name, string.Empty) : string.Empty;
            setValue(saved != string.Empty ? saved : current);
        }

        public void establishProperties()
        {
            set(Name, Value);
            updateAvailable(choices);
        }

        public void establishActions()
        {
            SOLNOTECAction.Remove(owner, Name);
            SOLNOTECAction.Add(owner, Name, $"Chooses {Name}").onExecuted += (action, value) => choose(value?.ToString() ?? string.Empty);
        }

        public void establishEvents()
        {
            // Removes the previous set first, so calling this again after the choices change
            // leaves exactly one event per current choice.
            foreach (string name in events)
                SOLNOTECEvent.Remove(owner, name);
            events.Clear();
            if (!hasChoiceEvents)
                return;
            foreach (string choice in choices)
            {
                // With SequenceName "Input" and the choice "HDMI1" the event is "InputHDMI1", the
                // same name that choose raises.
                events.Add(SequenceName + choice);
                SOLNOTECEvent.Add(owner, SequenceName + choice, $"Triggers when {choice} is chosen.");
            }
        }

        void choose(string choice)
        {
            if (!choices.Contains(choice))
            {
                onConsole?.Invoke($"CPLLCSDKExtensionUIDropDown {Name}: no choice '{choice}'");
                return;
            }
            // Shows the choice without changing Value; the event, the save and then the callback
            // follow, and only the callback's exception is caught.
            showValue(choice);
            if (hasChoiceEvents)
                owner.Entity.RaiseEvent(SequenceName + choice);
            if (hasSave)
                owner.Configuration.storeSaved(Name, choice, owner.Configuration.ConfigurationController);
            try
            {
                onValueChanged?.Invoke(choice);
            }
            catch (Exception e)
            {
                onException?.Invoke($"CPLLCSDKExtensionUIDropDown {Name}", e);
            }
        }

        public void initializeUI(string label)
        {
            set(Name + "Label", label);
        }

        public override string createUI(int indent)
        {
            // The options reflect the choices held when this is called.
            return $"{pad(indent)}<select data-property=\"{attr(Name)}\" data-action=\"{attr(Name)}\">\n"
                   + string.Concat(choices.Select(c => $"{pad(indent + 2)}<option>{attr(c)}</option>\n"))
                   + $"{pad(indent)}</select>\n";
        }
    }
}
