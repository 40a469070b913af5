/*
 * A page's list of buttons, named after the item with their number (mode0, mode1, ...) and showing
 * the labels a device gives them. A press from the host reaches onPressed with the button's label.
 * In an interlocked list one button at a time is active: setMode makes the button with that label
 * the active one and Current gives its label; a press does the same. An unknown label changes
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList : CPLLCSDKExtensionUIBase
    {
        readonly string coverType;
        List<string> labels = new List<string>();

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int order, string item, int number)
            : base(owner, item, order)
        {
            this.coverType = coverType;
            Buttons = Enumerable.Range(0, number).Select(i => new CPLLCSDKExtensionUIButton(owner, $"{item}{i}", order + i)).ToList();
            foreach (CPLLCSDKExtensionUIButton button in Buttons)
            {
                button.onPressed = () => pressed(label(button));
                button.establishActions();
            }
        }

        public Action<string> onPressed;

        public List<CPLLCSDKExtensionUIButton> Buttons { get; }

        protected string label(CPLLCSDKExtensionUIButton button)
        {
            return labels.ElementAtOrDefault(Buttons.IndexOf(button)) ?? string.Empty;
        }

        public void setLabels(IList<string> newLabels)
        {
            labels = new List<string>(newLabels ?? new List<string>());
            foreach (CPLLCSDKExtensionUIButton button in Buttons)
                set(button.Name + "Label", label(button));
        }

        protected virtual void pressed(string label)
        {
            onConsole?.Invoke($"CPLLCSDKExtensionUIButtonList {Name} pressed {label}");
            if (label != string.Empty)
                onPressed?.Invoke(label);
        }

        public override string createUI(int indent)
        {
            return $"{pad(indent)}<div class=\"{attr(coverType)}\" id=\"{attr(Name)}\">\n"
                   + string.Concat(Buttons.Select(b => b.createUI(indent + 2)))
                   + $"{pad(indent)}</div>\n";
        }

        public override void Dispose()
        {
            foreach (CPLLCSDKExtensionUIButton button in Buttons)
                button.Dispose();
        }
    }

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int order, string item, int number)
            : base(owner, coverType, order, item, number)
        {
        }

        public string Current { get; private set; } = string.Empty;

        public void setMode(string mode)
        {
            if (!Buttons.Any(b => label(b) == mode && mode != string.Empty))
                return;
            Current = mode;
            foreach (CPLLCSDKExtensionUIButton button in Buttons)
                button.Active = label(button) == mode;
        }

        protected override void pressed(string label)
        {
            setMode(label);
            base.pressed(label);
        }
    }
}
