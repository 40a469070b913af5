/*
 * The controls a driver page is built from. Each belongs to an owner and has a name that its
 * properties and actions are keyed by; set publishes a property to the host, and createUI gives
 * the control's HTML, bound to those properties and actions. A text display shows one line; a
 * button runs onPressed when the host presses it and shows whether it is the active one.
 */
using System;
using System.Net;
using SOLNOTEC.SDK.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIBase : IDisposable
    {
        protected readonly ICPLLCOwner owner;

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public CPLLCSDKExtensionUIBase(ICPLLCOwner owner, string name, int order)
        {
            this.owner = owner;
            Name = name;
            Order = order;
        }

        public string Name { get; }
        public int Order { get; }

        protected void set<T>(string key, T value)
        {
            ICPLLCProperty p;
            if (!owner.Properties.TryGetValue(key, out p))
                owner.Properties[key] = p = new SOLNOTECProperty<T>(owner, key);
            ((SOLNOTECProperty<T>)p).Value = value;
        }

        protected static string pad(int indent)
        {
            return new string(' ', indent);
        }

        protected static string attr(string text)
        {
            return WebUtility.HtmlEncode(text ?? string.Empty);
        }

        public virtual string createUI(int indent)
        {
            return string.Empty;
        }

        /// <summary>
        /// Whether the control is shown, and whether it takes input.
        /// </summary>
        public virtual void updateUI(bool visible, bool enabled)
        {
            set(Name + "Visible", visible);
            set(Name + "Enabled", enabled);
        }

        public virtual void Dispose()
        {
        }
    }

    public class CPLLCSDKExtensionUITextDisplay : CPLLCSDKExtensionUIBase
    {
        string text = string.Empty;

        public CPLLCSDKExtensionUITextDisplay(ICPLLCOwner owner, string name, int order) : base(owner, name, order)
        {
        }

        public string Text
        {
            get { return text; }
            set
            {
                text = value ?? string.Empty;
                set(Name, text);
            }
        }

        public void establishProperties()
        {
            Text = text;
        }

        public override string createUI(int indent)
        {
            return $"{pad(indent)}<p data-property=\"{attr(Name)}\"></p>\n";
        }
    }

    public class CPLLCSDKExtensionUIButton : CPLLCSDKExtensionUIBase
    {
        bool active;

        public CPLLCSDKExtensionUIButton(ICPLLCOwner owner, string name, int order) : base(owner, name, order)
        {
        }

        public Action onPressed;

        public bool Active
        {
            get { return active; }
            set
            {
                active = value;
                set(Name + "Active", value);
            }
        }

        public void establishActions()
        {
            SOLNOTECAction.Remove(owner, Name);
            SOLNOTECAction.Add(owner, Name, $"Press {Name}").onExecuted += (action, value) =>
            {
                onConsole?.Invoke($"CPLLCSDKExtensionUIButton {Name} pressed");
                try
                {
                    onPressed?.Invoke();
                }
                catch (Exception e)
                {
                    onException?.Invoke($"CPLLCSDKExtensionUIButton {Name}", e);
                }
            };
        }

        public override string createUI(int indent)
        {
            return $"{pad(indent)}<button data-action=\"{attr(Name)}\" data-active=\"{attr(Name)}Active\">{attr(Name)}</button>\n";
        }

        public override void Dispose()
        {
            SOLNOTECAction.Remove(owner, Name);
        }
    }
}
