/*
 * Hands out the art embedded in the executable: the application icon used for the window, the
 * tray and the tray's status icons, and the logo shown in the window's header. Each is loaded once
 * and shared, because MainForm builds a new status icon from AppIcon on every refresh.
 */
using System.Drawing;
using System.IO;

namespace BelreLix
{
    public static class AppResources
    {
        private static Icon  _appIcon;
        private static Image _logoLetters;

        public static Icon AppIcon => _appIcon ?? (_appIcon = new Icon(Open("AppIcon.ico")));

        public static Image LogoLetters => _logoLetters ?? (_logoLetters = Image.FromStream(Open("LogoLetters.png")));

        /// <summary>
        /// The stream stays open, since an Image read from a stream needs it for its lifetime.
        /// </summary>
        private static Stream Open(string name) =>
            typeof(AppResources).Assembly.GetManifestResourceStream("BelreLix.Resources." + name);
    }
}
