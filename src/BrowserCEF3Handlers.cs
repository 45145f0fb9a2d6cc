// this file handle event handlers for CEF3 Browser
using CefSharp;
using System;
using System.Windows.Forms;

namespace CalviDex {
    public class BrowserCEF3KeyboardHandler : IKeyboardHandler {
        BrowserCEF3 mo_keyhand_browser = null;

        public BrowserCEF3KeyboardHandler(BrowserCEF3 obrowser) {
            this.mo_keyhand_browser = obrowser;
        }

        /// <summary>
        /// Sends the key code, the key type and the system-key flag to the host. A nonzero result
        /// from the host marks the key as handled, so the browser does not process it.
        /// </summary>
        public bool OnKeyEvent(IWebBrowser obrowserControl, IBrowser obrowser, KeyType otype, int iwindowsKeyCode, int inativeKeyCode, CefEventFlags omodifiers, bool bisSystemKey) {
            bool bres = false;

            if (mo_keyhand_browser != null) {
                bres = mo_keyhand_browser.RunCallBack(BrowserIni.TCallBackCommand.cbckKeyEvent,
                    "", iwindowsKeyCode, (int)otype, Convert.ToInt32(bisSystemKey));
            }
            return bres;
        }

        /// <summary>
        /// this method is not used
        /// </summary>
        /// <param name="browserControl"></param>
        /// <param name="browser"></param>
        /// <param name="type"></param>
        /// <param name="windowsKeyCode"></param>
        /// <param name="nativeKeyCode"></param>
        /// <param name="modifiers"></param>
        /// <param name="isSystemKey"></param>
        /// <param name="isKeyboardShortcut"></param>
        /// <returns></returns>
        public bool OnPreKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut) {
            return false;
        }
    }

    internal class BrowserCEF3ContextMenuHandler : IContextMenuHandler {
        BrowserCEF3 mo_menuhand_browser = null;

        public BrowserCEF3ContextMenuHandler(BrowserCEF3 obrowser) {
            this.mo_menuhand_browser = obrowser;
        }

        /// <summary>
        /// this method is not used
        /// </summary>
        /// <param name="chromiumWebBrowser"></param>
        /// <param name="browser"></param>
        /// <param name="frame"></param>
        /// <param name="parameters"></param>
        /// <param name="model"></param>
        public void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model) {
        }

        public bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags) {
            return false;
        }

        /// <summary>
        /// this method is not used
        /// </summary>
        /// <param name="chromiumWebBrowser"></param>
        /// <param name="browser"></param>
        /// <param name="frame"></param>
        public void OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame) {
        }

        /// <summary>
        /// flow return false -> menu is shown and popup is handled
        /// if return true -> context menu is ignored, and popup is not handled
        /// callback.continue method is not used for now.
        /// a template such as below can be used, when the context menu need to be
        /// implemented
        /// https://github.com/cefsharp/CefSharp/blob/master/CefSharp.Example/CustomMenuHandler.cs
        /// </summary>
        /// <param name="chromiumWebBrowser"></param>
        /// <param name="browser"></param>
        /// <param name="frame"></param>
        /// <param name="parameters"></param>
        /// <param name="model"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback) {
            // The host's callback result decides whether the default context menu is suppressed
            // (true) or shown (false).
            bool bres = false;

            if (mo_menuhand_browser != null) {
                bres = mo_menuhand_browser.RunCallBack(BrowserIni.TCallBackCommand.cbckMenuEvent, "", 0, 0, 0);
            }

            return bres;
        }
    }
}
