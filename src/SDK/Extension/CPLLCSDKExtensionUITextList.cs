/*
 * Lazily yields the UI elements of CPLLCSDKExtensionUITextList in a fixed order: Header, Previous,
 * Next, then every row.
 */
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// Defines the <see cref="CPLLCSDKExtensionUITextList" />
    /// </summary>
    public partial class CPLLCSDKExtensionUITextList : CPLLCSDKExtensionUIBase
    {
        /// <summary>
        /// Gets the Signal
        /// </summary>
        /// <returns></returns>
        public IEnumerable<CPLLCSDKExtensionUIBase> GetSignal()
        {
            // Each of the three optional elements is left out when null rather than yielded as
            // null.
            if (this.Header != null)
            {
                yield return this.Header;
            }

            if (this.Previous != null)
            {
                yield return this.Previous;
            }

            if (this.Next != null)
            {
                yield return this.Next;
            }

            // Rows follow in their stored order.
            foreach (CPLLCSDKExtensionUITextDisplay text in this.Rows)
            {
                yield return text;
            }
        }
    }
}
