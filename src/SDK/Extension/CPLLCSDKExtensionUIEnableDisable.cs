/*
 * A switch that enables or disables a page. Its state comes from its configuration field (any value
 * but "false" enables) or from the host's action, is published as a property, sets the owner's
 * isEnabled and fires the Enabled and Disabled events on a change; a change from the host is
 * reported through onValueChanged.
 */
using System;
using SOLNOTEC.SDK.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIEnableDisable : CPLLCSDKExtensionUIBase
    {
        SOLNOTECChangeEvent changed;

        public CPLLCSDKExtensionUIEnableDisable(ICPLLCOwner owner, string name, int order) : base(owner, name, order)
        {
        }

        public Action<bool> onValueChanged;

        public bool State { get; private set; } = true;

        public void establishAttributes()
        {
            owner.Configuration.addString(Name, Name, "false disables the page", "true");
        }

        public void retrieveAttributes()
        {
            apply(parse(owner.Configuration.getString(Name)));
        }

        static bool parse(string text)
        {
            return !string.Equals((text ?? string.Empty).Trim(), "false", StringComparison.OrdinalIgnoreCase);
        }

        public void establishProperties()
        {
            set(Name, State);
        }

        public void establishActions()
        {
            SOLNOTECAction.Remove(owner, Name);
            SOLNOTECAction.Add(owner, Name, $"Enables or disables the page ({Name})").onExecuted += (action, value) =>
            {
                apply(parse(value?.ToString()));
                onValueChanged?.Invoke(State);
            };
        }

        public void establishEvents()
        {
            changed = new SOLNOTECChangeEvent(owner, Name + "Enabled", "Triggers when the page is enabled.", Name + "Disabled", "Triggers when the page is disabled.");
            changed.Update(State);
        }

        public void initializeUI()
        {
            apply(State);
        }

        void apply(bool state)
        {
            onConsole?.Invoke($"CPLLCSDKExtensionUIEnableDisable {Name} {state}");
            State = state;
            owner.isEnabled = state;
            set(Name, state);
            changed?.Update(state);
        }
    }
}
