/*
 * Holds the command codes written into the callback struct's cmd field, the navigation flags
 * combined by the nav-state event, and static settings. The panel reads only the native callback
 * address from these settings.
 */
namespace CalviDex {
    public static class BrowserIni {
        public enum TCallBackCommand {
            cbckAddressChangeEvent = 1,
            cbckKeyEvent = 2,
            cbckTitleChangeEvent = 3,
            cbckSetFocusEvent = 4,
            cbckMenuEvent = 5,
            cbckNavStateChangedEvent = 6,
            cbckLoadEndEvent = 7,
            cbckLoadStartEvent = 8,
            cbckBeforeBrowserEvent = 9,
            cbckBeforeBrowserPopupEvent = 10,
            cbckFileDownloadedEvent = 11,
            cbckSourceHtmlEvent = 12,
            cbckDocumentReady = 13,
            cbckClose = 14
        }

        public enum TNavButtonId : int {
            nvbttGoForward = 1, nvbttGoBackward = 2, nvbttCanReload = 3, nvbttIsLoading = 4
        }

        public static string ms_brwini_apppath = "";
        public static int mi_brwini_browserlogseverity = 99;
        /// <summary>
        /// Address of the native callback stored as an int; zero means none is registered and every
        /// event is dropped.
        /// </summary>
        public static int mi_brwini_callbackfunc = 0;
    }
}
