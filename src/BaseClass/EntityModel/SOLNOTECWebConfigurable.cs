/*
 * Two private fields hold the settings, exposed through read-write properties without validation.
 */
namespace SOLNOTEC.BaseClass.EntityModel
{
    [SOLNOTECApi("webConfigurable")]
    public class SOLNOTECWebConfigurable
    {
        bool hasUrlValue = true;
        string urlValue = string.Empty;

        public SOLNOTECWebConfigurable () 
        { 
        }

        public bool hasUrl { get { return hasUrlValue; } set { hasUrlValue = value; } }
        /// <summary>
        /// Null or an empty address is accepted even when hasUrl is true.
        /// </summary>
        public string url { get { return urlValue; } set { urlValue = value; } }
    }
}
