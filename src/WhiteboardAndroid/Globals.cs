/*
 * Holds the app-wide constants: the saved-file header, version and extension, the server and web
 * addresses, a subscription level, an expiry date and the platform id for this Android build. It
 * also defines the pen-control message codes, the platform id values, and TextEventArgs, which
 * carries initial text and a font size for a layer item.
 */
using System;

namespace Norritec.WhiteboardApp
{
    public class Defines
    {
        // General Constants
        public const string AppTitle = "Norritec Whiteboard";
        public const string FileHeader = "Norritec.Whiteboard";
        public const string FileVersion = "0.1";
        public const string FileExtension = ".mbw";
        public const string SuggestedFileName = "Whiteboard";

        public const int SUBSCRIPTION_SHOW_ADS = 2;

        public const string ServerConnectionURI = "whiteboard-server.example:443";
        public const string CreateAccountURI = "https://whiteboard-web.example/Account/Register";
        public const string FeedbackURI = "https://whiteboard-web.example/Home/Feedback";
        public const string HelpURI = "https://whiteboard-web.example/Home/Help";

        /// <summary>
        /// Static but not readonly, so code elsewhere can reassign it at runtime, unlike the const
        /// members above.
        /// </summary>
        public static DateTime ExpireDate = new DateTime(2017, 7, 31);

        // Platform specifics
        public static readonly short PlatformID = (short)PlatformIds.Android;

        /// <summary>
        /// Every member has an explicit short value, so adding or reordering members does not
        /// change existing codes; note the jump from 5 to 20 for the availability messages.
        /// </summary>
        public enum PenMsg : short
        {
            TakePen = 0,
            ReleasePen = 1,
            PenGranted = 2,
            PenTimedOut = 3,
            PenRequestReject = 4,
            ControlRejected = 5,
            PenAvailable = 20,
            PenTakenBySomebody = 21
        }

        /// <summary>
        /// Stored as short; PlatformID above is built by casting the Android member of this enum.
        /// </summary>
        public enum PlatformIds : short
        {
            Unknown = 0,
            Windows_UWP = 1,
            Android = 2,
            iOS = 3
        };
    }

    #region EventArgs

    /// <summary>
    ///  TextEventArgs contain information about text as input to a layer item.
    /// </summary>
    public class TextEventArgs : EventArgs
    {
        public string text;
        public int fontSize;

        /// <summary>
        /// Stores both arguments as given with no checks, so null text or a zero or negative size
        /// passes straight through.
        /// </summary>
        public TextEventArgs(string initialText, int fontSize)
        {
            text = initialText;
            this.fontSize = fontSize;
        }
    }

    #endregion
}
