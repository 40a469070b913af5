/*
 * A page's list of text lines: a fixed number of rows, with an optional header naming the list and
 * optional Previous and Next buttons that page through lines that do not fit. setLines shows a new
 * set of lines from the first page. The list's own methods walk its elements through GetSignal().
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Extension
{
    public partial class CPLLCSDKExtensionUITextList : CPLLCSDKExtensionUIBase
    {
        List<string> lines = new List<string>();
        int page;

        public CPLLCSDKExtensionUITextList(ICPLLCOwner owner, string name, int order, int rows, bool hasHeader, bool hasPaging)
            : base(owner, name, order)
        {
            Rows = Enumerable.Range(0, rows).Select(i => new CPLLCSDKExtensionUITextDisplay(owner, $"{name}{i}", order + i)).ToList();
            if (hasHeader)
                Header = new CPLLCSDKExtensionUITextDisplay(owner, name + "Header", order);
            if (hasPaging)
            {
                Previous = new CPLLCSDKExtensionUIButton(owner, name + "Previous", order) { onPressed = () => turn(-1) };
                Next = new CPLLCSDKExtensionUIButton(owner, name + "Next", order) { onPressed = () => turn(1) };
            }
        }

        public CPLLCSDKExtensionUITextDisplay Header { get; }
        public CPLLCSDKExtensionUIButton Previous { get; }
        public CPLLCSDKExtensionUIButton Next { get; }
        public List<CPLLCSDKExtensionUITextDisplay> Rows { get; }

        /// <summary>
        /// Hands the list's logging to its elements, and the paging buttons their actions.
        /// </summary>
        public void Link(bool testing)
        {
            foreach (CPLLCSDKExtensionUIBase element in GetSignal())
            {
                element.onConsole = testing ? onConsole : null;
                element.onException = onException;
                (element as CPLLCSDKExtensionUIButton)?.establishActions();
            }
        }

        public void establishProperties()
        {
            foreach (CPLLCSDKExtensionUITextDisplay text in GetSignal().OfType<CPLLCSDKExtensionUITextDisplay>())
                text.establishProperties();
        }

        public void initializeUI()
        {
            if (Header != null)
                Header.Text = Name;
            setLines(new List<string>());
        }

        public void setLines(List<string> newLines)
        {
            lines = newLines ?? new List<string>();
            page = 0;
            show();
        }

        void turn(int by)
        {
            int pages = Math.Max(1, (lines.Count + Rows.Count - 1) / Math.Max(1, Rows.Count));
            page = Math.Max(0, Math.Min(pages - 1, page + by));
            show();
        }

        void show()
        {
            for (int i = 0; i < Rows.Count; i++)
                Rows[i].Text = lines.ElementAtOrDefault(page * Rows.Count + i) ?? string.Empty;
        }

        public override string createUI(int indent)
        {
            return $"{pad(indent)}<div class=\"list\" id=\"{attr(Name)}\">\n"
                   + string.Concat(GetSignal().Select(element => element.createUI(indent + 2)))
                   + $"{pad(indent)}</div>\n";
        }

        public override void Dispose()
        {
            foreach (CPLLCSDKExtensionUIBase element in GetSignal())
                element.Dispose();
        }
    }
}
