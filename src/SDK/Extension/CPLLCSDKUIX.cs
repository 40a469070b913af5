/*
 * The HTML pieces a driver page is built from: the header (with the parts the settings ask for,
 * bound to the title and header properties), the page, groups of controls and of buttons, and
 * the footer.
 */
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Extension
{
    public static class CPLLCSDKUIX
    {
        static string b(bool value)
        {
            return value ? "true" : "false";
        }

        public static string uiHeader(bool hasHome, bool hasRoom, bool hasSettings = false, bool hasTileOnly = false, bool hasPin = false)
        {
            return $"<header data-home=\"{b(hasHome)}\" data-room=\"{b(hasRoom)}\" data-settings=\"{b(hasSettings)}\" data-tile-only=\"{b(hasTileOnly)}\" data-pin=\"{b(hasPin)}\""
                   + $" data-title=\"{SOLNOTECStatic.ioWebViewTitle}\" data-text=\"{SOLNOTECStatic.ioHeaderText}\"></header>\n";
        }

        public static string uiPageBegin(string id, bool visible)
        {
            return $"<div class=\"page\" id=\"{id}\" data-visible=\"{b(visible)}\">\n";
        }

        public static string uiPageEnd()
        {
            return "</div>\n";
        }

        public static string uiFooter()
        {
            return "<footer></footer>\n";
        }

        public static string uiControlGroupBegin(string title, int indent)
        {
            return $"{new string(' ', indent)}<fieldset data-title=\"{title}\">\n";
        }

        public static string uiControlGroupEnd(int indent)
        {
            return $"{new string(' ', indent)}</fieldset>\n";
        }

        public static string uiButtonGroupBegin(int indent)
        {
            return $"{new string(' ', indent)}<div class=\"buttons\">\n";
        }

        public static string uiButtonGroupEnd(int indent)
        {
            return $"{new string(' ', indent)}</div>\n";
        }
    }
}
