/*
 * Hosts a CefSharp ChromiumWebBrowser inside a WinForms panel and forwards its events to a native
 * function whose address is stored in BrowserIni.mi_brwini_callbackfunc, packing each event into a
 * 20-byte struct. Browser events arrive off the panel's thread, so the handlers Invoke onto it and
 * call RunCallBack. RunCallBack drops events by the modal and unloading flags and counts calls in
 * progress. RunCallBackMainInternal then chooses how to fill the struct: a copied ANSI string,
 * three integers, or nothing. The public BrowserItem methods wrap control operations. Closing
 * detaches the handlers and then polls with a timer until no callback is running before disposing.
 */
using CefSharp;
using CefSharp.WinForms;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalviDex {
    public class BrowserCEF3 : System.Windows.Forms.Panel {
        /// <summary>
        /// Five 4-byte ints laid out in order give exactly the declared 20 bytes; the struct is
        /// passed by value to the native function, so field order and count must match what that
        /// function reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8, Size = 20)]
        private struct TAG_BRWCALLBACK {
            /// <summary>
            /// For string commands param1 carries the address of an unmanaged ANSI copy, param2 its
            /// length and param3 an extra integer; integer commands use all three freely, and other
            /// commands leave them 0.
            /// </summary>
            public int mi_brwcbk_browserid;
            public int mi_brwcbk_cmd;
            public int mi_brwcbk_param1;
            public int mi_brwcbk_param2;
            public int mi_brwcbk_param3;
        }

        /// <summary>
        /// Set to null once BrowserCEF3_FormClosing disposes it, which is why most public methods
        /// test it first.
        /// </summary>
        private ChromiumWebBrowser mo_frm_chrome;
        /// <summary>
        /// Number of RunCallBack calls in progress, changed only with Interlocked; teardown waits
        /// until it is zero.
        /// </summary>
        private int mi_frm_calling;
        /// <summary>
        /// Once true, address, title and nav-state events are dropped and RunCallBack only lets
        /// load start and end through; nothing in this class sets it back to false.
        /// </summary>
        private bool mb_frm_showmodalmode;
        /// <summary>
        /// Set together with mb_frm_unloading in BrowserCEF3_FormClosing; it stops that teardown
        /// from running twice.
        /// </summary>
        private bool mb_frm_unloaded;
        /// <summary>
        /// When true, every event handler and RunCallBack returns at once.
        /// </summary>
        private bool mb_frm_unloading;
        /// <summary>
        /// Copied into every callback struct so the native side can tell which panel sent the
        /// event.
        /// </summary>
        private int mi_frm_browserid;
        private IContainer components;
        /// <summary>
        /// A 1000 ms timer that CloseForm enables; its tick retries until no callback is in
        /// progress.
        /// </summary>
        private System.Windows.Forms.Timer tmClose;
        public string ms_frm_applicationpath = "";

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="sapppath">browser engine app path</param>
        public BrowserCEF3(string sapppath, int ibrowserid) {
            // InitializeComponent must run first so the timer exists; the Load method is called
            // directly here to create and wire the browser control.
            this.InitializeComponent();
            this.BrowserCEF3_Load(this, null);
            // TrimEnd removes every trailing backslash before one is added back, so C:\cef\\
            // becomes C:\cef\, while an empty path stays empty.
            if (sapppath.Length > 0) {
                this.ms_frm_applicationpath = sapppath.TrimEnd('\\') + "\\";
            } else { this.ms_frm_applicationpath = sapppath; }
            mi_frm_browserid = ibrowserid;
        }

        /// <summary>
        /// Costruttore del browser
        /// </summary>
        /// <param name="osender"></param>
        /// <param name="oe"></param>
        private void BrowserCEF3_Load(object osender, EventArgs oe) {
            // The browser starts on about:blank, which the download branch of
            // RunCallBackMainInternal checks for.
            mo_frm_chrome = new ChromiumWebBrowser("about:blank");
            Controls.Add(mo_frm_chrome);
            mo_frm_chrome.Dock = DockStyle.Fill;

            // Register an async object bound to the page, will appear in window as "cef3browser"
            mo_frm_chrome.RegisterAsyncJsObject("cef3browser", new BrowserCEF3ObjectToCall(this));

            // These events are raised off the panel's thread, so each handler below uses Invoke
            // before calling RunCallBack.
            mo_frm_chrome.AddressChanged += mo_frm_chrome_AddressChanged;
            mo_frm_chrome.TitleChanged += mo_frm_chrome_TitleChanged;
            mo_frm_chrome.LoadingStateChanged += mo_frm_chrome_LoadingStateChanged;
            mo_frm_chrome.FrameLoadEnd += mo_frm_chrome_FrameLoadEnd;
            mo_frm_chrome.FrameLoadStart += mo_frm_chrome_FrameLoadStart;
            mo_frm_chrome.LoadError += mo_frm_chrome_LoadError;

            // Each handler holds this panel so it can call RunCallBack; FormDeleteHandler detaches
            // all seven again.
            mo_frm_chrome.KeyboardHandler = new BrowserCEF3KeyboardHandler(this);
            mo_frm_chrome.MenuHandler = new BrowserCEF3ContextMenuHandler(this);
            mo_frm_chrome.RequestHandler = new BrowserCEF3RequestHandler(this);
            mo_frm_chrome.LifeSpanHandler = new BrowserCEF3LifeSpanHandler(this);
            mo_frm_chrome.DownloadHandler = new BrowserCEF3DownloadHandler(this);
            mo_frm_chrome.RenderProcessMessageHandler = new BrowserCEF3RenderProcessMessageHandler(this);
            mo_frm_chrome.FocusHandler = new BrowserCEF3FocusHandles(this);
            mo_frm_chrome.TabStop = true;
        }

        /// <summary>
        /// Restituisce true se il browser passato come parametro è proprio questo
        /// </summary>
        /// <param name="obrowser"></param>
        /// <returns></returns>
        public bool IsSameBrowser(IBrowser obrowser) {
            // Compares the underlying CEF browser instances, not the wrapper objects.
            return obrowser.IsSame(mo_frm_chrome.GetBrowser());
        }

        /// <summary>
        /// Inizio Caricamento documento
        /// </summary>
        /// <param name="osender"></param>
        /// <param name="oe"></param>
        private void mo_frm_chrome_FrameLoadStart(object osender, FrameLoadStartEventArgs oe) {
            // Exceptions from Invoke are swallowed here, while the load-end, title, address and
            // nav-state handlers let them propagate.
            if (this.mb_frm_unloading) { return; }
            try {
                this.Invoke(
                    new MethodInvoker(() => {
                        // Only the main frame counts, so loads inside iframes send no event. The
                        // zoom is reset to level 0.0, CEF's default, at both start and end, so a
                        // zoom set earlier does not carry over to the next page.
                        if ((oe.Frame != null) && (oe.Frame.IsMain)) {
                            mo_frm_chrome.SetZoomLevel(0.0);
                            RunCallBack(BrowserIni.TCallBackCommand.cbckLoadStartEvent, oe.Url, 0, 0, 0);
                        }
                    }
                    )
                    );
            } catch { }
        }

        /// <summary>
        /// Fine caricamento documento
        /// </summary>
        /// <param name="osender"></param>
        /// <param name="oe"></param>
        private void mo_frm_chrome_FrameLoadEnd(object osender, FrameLoadEndEventArgs oe) {
            if (this.mb_frm_unloading) { return; }
            this.Invoke(
                    new MethodInvoker(() => {
                        if ((oe.Frame != null) && (oe.Frame.IsMain)) {
                            mo_frm_chrome.SetZoomLevel(0.0);
                            // The HTTP status travels as iparam1, and RunCallBackMainInternal
                            // places it in param3 next to the URL string.
                            RunCallBack(BrowserIni.TCallBackCommand.cbckLoadEndEvent, oe.Url, oe.HttpStatusCode, 0, 0);
                        }
                    }
                    )
                    );
        }

        /// <summary>
        /// Errore caricamento documento
        /// </summary>
        /// <param name="osender"></param>
        /// <param name="oe"></param>
        private void mo_frm_chrome_LoadError(object osender, LoadErrorEventArgs oe) {
            if (this.mb_frm_unloading) { return; }
            // The failed URL and error text are HTML-encoded before being placed in the message
            // markup.
            string effectMessage =
            @"<html><head><style>body {background-color: white;}
p    {color: #262626; font-family:segoe ui; font-size:20px; font-weight:lighter;}
</style></head>
<body><p style=""padding: 30px;"">" +
string.Format("Impossibile raggiungere la pagina \"{0}\".<br><br>Rilevato errore di tipo \"{1}\".", System.Net.WebUtility.HtmlEncode(oe.FailedUrl), System.Net.WebUtility.HtmlEncode(oe.ErrorText)) + @"
<br></p></body></html>";
            // 
            // don't show cef errors loadings
            if (oe.ErrorCode == CefErrorCode.Aborted) { return; }
            //

            if ((oe.Frame != null)) {
                // The frame's content is replaced with the message page under a fixed chrome-error
                // URL instead of the failed address.
                oe.Frame.LoadStringForUrl(effectMessage, "chrome-error://chromewebdata/");
            }
        }

        /// <summary>
        /// Cambio statod i lavoro del browser
        /// </summary>
        /// <param name="osender"></param>
        /// <param name="oe"></param>
        private void mo_frm_chrome_LoadingStateChanged(object osender, LoadingStateChangedEventArgs oe) {
            // The flags are combined bitwise: when both back and forward are possible the value is
            // 2 | 1 = 3, and when neither is possible it is 0.
            if (this.mb_frm_showmodalmode || this.mb_frm_unloading) { return; }
            this.Invoke(
                    new MethodInvoker(() => {
                        RunCallBack(BrowserIni.TCallBackCommand.cbckNavStateChangedEvent, "",
                            (mo_frm_chrome.CanGoBack ? (int)BrowserIni.TNavButtonId.nvbttGoBackward : 0)
                            | (mo_frm_chrome.CanGoForward ? (int)BrowserIni.TNavButtonId.nvbttGoForward : 0),
                            0, 0);
                    }
                    ));
        }

        /// <summary>
        /// modifica titolo
        /// </summary>
        /// <param name="osender"></param>
        /// <param name="oe"></param>
        private void mo_frm_chrome_TitleChanged(object osender, TitleChangedEventArgs oe) {
            if (this.mb_frm_showmodalmode || this.mb_frm_unloading) { return; }
            this.Invoke(
                    new MethodInvoker(() => {
                        RunCallBack(BrowserIni.TCallBackCommand.cbckTitleChangeEvent, oe.Title, 0, 0, 0);
                    }
                    ));
        }

        /// <summary>
        /// cambio indirizzo
        /// </summary>
        /// <param name="osender"></param>
        /// <param name="oe"></param>
        private void mo_frm_chrome_AddressChanged(object osender, AddressChangedEventArgs oe) {
            if (this.mb_frm_showmodalmode || this.mb_frm_unloading) { return; }
            this.Invoke(
                    new MethodInvoker(() => {
                        RunCallBack(BrowserIni.TCallBackCommand.cbckAddressChangeEvent, oe.Address, 0, 0, 0);
                    }
                    ));
        }

        /// <summary>
        /// Proxy per funzione di navigazione Url
        /// </summary>
        /// <param name="surl"></param>
        public void Navigate(string surl) {
            // Navigation stops for good once teardown has begun.
            if (this.mb_frm_unloading) { return; }
            // if chrome component does not exist anymore return
            if (mo_frm_chrome == null) { return; }
            // GetBrowser can throw before the underlying browser exists; in that case the running
            // load is simply not stopped.
            IBrowser obrw = null;
            try {
                obrw = mo_frm_chrome.GetBrowser();
            } catch { }
            // Any load in progress is stopped before the new one starts.
            if ((obrw != null) && (obrw.IsLoading)) { obrw.StopLoad(); }
            // An empty URL loads about:blank.
            if (surl.Length > 0) {
                mo_frm_chrome.Load(surl);
            } else { mo_frm_chrome.Load("about:blank"); }
        }

        /// <summary>
        /// Returns true without calling native code when unloading or when modal mode filters the
        /// command, and false when the control is gone, no callback is set, or an exception occurs.
        /// The key and context-menu handlers return this value to CefSharp, so during unloading
        /// every key event is reported as handled. The counter is raised before the possibly
        /// blocking Invoke and lowered in finally, so tmClose_Tick also waits for calls still
        /// queued for the panel's thread.
        /// </summary>
        public bool RunCallBack(BrowserIni.TCallBackCommand ocmd, string sparam1, int iparam1, int iparam2, int iparam3) {
            bool bres = false;
            if (mo_frm_chrome == null) { return false; }
            if (this.mb_frm_unloading) { return true; }
            if (mb_frm_showmodalmode && ocmd != BrowserIni.TCallBackCommand.cbckLoadStartEvent && ocmd != BrowserIni.TCallBackCommand.cbckLoadEndEvent) { return true; }
            try {
                System.Threading.Interlocked.Increment(ref mi_frm_calling);
                // Calls from CEF threads block in Invoke until the panel's thread runs the
                // callback and the result is known.
                if (this.InvokeRequired) {
                try {
                    this.Invoke(new Action(() => {
                        bres = RunCallBackMainInternal(ocmd, sparam1, iparam1, iparam2, iparam3);
                    }));
                } catch { }
                }
                else {
                    bres = RunCallBackMainInternal(ocmd, sparam1, iparam1, iparam2, iparam3);
                }
            } catch {
            } finally {
                System.Threading.Interlocked.Decrement(ref mi_frm_calling);
            }
            return bres;
        }

        /// <summary>
        /// No UnmanagedFunctionPointer attribute is given, so the platform's default calling
        /// convention applies and the native function must use it.
        /// </summary>
        private delegate int CCallBackDelegate(TAG_BRWCALLBACK ocallbackstruct);

        bool RunCallBackMainInternal(BrowserIni.TCallBackCommand ocmd, string sparam1, int iparam1, int iparam2, int iparam3) {
            // Repeats RunCallBack's checks, which let load start/end through in modal mode.
            if ((mb_frm_showmodalmode && ocmd != BrowserIni.TCallBackCommand.cbckLoadStartEvent && ocmd != BrowserIni.TCallBackCommand.cbckLoadEndEvent) || this.mb_frm_unloading) { return true; }
            bool bret = false;
            // A zero address means no callback is registered; the event is dropped and false is
            // returned.
            if (BrowserIni.mi_brwini_callbackfunc == 0) { return bret;  }
            // The stored integer address is turned into a delegate again on every call.
            CCallBackDelegate ocallback = (CCallBackDelegate)Marshal.GetDelegateForFunctionPointer(new IntPtr(BrowserIni.mi_brwini_callbackfunc), typeof(CCallBackDelegate));
            // All fields are set because the local struct must be fully assigned before it is
            // passed; the RunCallBackBy methods overwrite the params as needed.
            TAG_BRWCALLBACK ocallbackstruct;
            ocallbackstruct.mi_brwcbk_browserid = mi_frm_browserid;
            ocallbackstruct.mi_brwcbk_cmd = (int)ocmd;
            ocallbackstruct.mi_brwcbk_param1 = 0;
            ocallbackstruct.mi_brwcbk_param2 = 0;
            ocallbackstruct.mi_brwcbk_param3 = 0;

            // Callbacks for one panel are sent one at a time under a lock on the panel instance.
            // Commands with text use RunCallBackByString, nav-state and key events send three
            // integers, and the rest send only the id and command.
            lock (this) {
                switch (ocmd) {
                    case BrowserIni.TCallBackCommand.cbckAddressChangeEvent:
                        {// address change - url navigation
                            bret = RunCallBackByString(ocallbackstruct, ocallback, sparam1, 0);
                        }
                        break;
                    case BrowserIni.TCallBackCommand.cbckNavStateChangedEvent:
                        {// can forward / backward changed
                            bret = RunCallBackByInteger(ocallbackstruct, ocallback, iparam1, iparam2, iparam3);
                        }
                        break;
                    case BrowserIni.TCallBackCommand.cbckKeyEvent:
                        {// A key event
                            // For key events the integers are the Windows key code, the key type
                            // and the system-key flag as 0 or 1.
                            bret = RunCallBackByInteger(ocallbackstruct, ocallback, iparam1, iparam2, iparam3);
                        }
                        break;
                    case BrowserIni.TCallBackCommand.cbckTitleChangeEvent:
                        {// title change
                            bret = RunCallBackByString(ocallbackstruct, ocallback, sparam1, 0);
                        }
                        break;
                    case BrowserIni.TCallBackCommand.cbckSetFocusEvent:
                        {// set focus
                            bret = RunCallBackByNone(ocallbackstruct, ocallback);
                        }
                        break;
                    case BrowserIni.TCallBackCommand.cbckMenuEvent:
                        {// menu event
                            bret = RunCallBackByNone(ocallbackstruct, ocallback);
                        }
                        break;
                    case BrowserIni.TCallBackCommand.cbckLoadEndEvent:
                        {// loading end
                            // The URL goes out as a string, with the HTTP status from FrameLoadEnd
                            // in param3.
                            bret = RunCallBackByString(ocallbackstruct, ocallback, sparam1, iparam1);
                        }
                        break;
                    case BrowserIni.TCallBackCommand.cbckLoadStartEvent:
                        {// loading start
                            bret = RunCallBackByNone(ocallbackstruct, ocallback);
                        }
                        break;
                    case BrowserIni.TCallBackCommand.cbckBeforeBrowserEvent:
                        {// before browse
                            bret = RunCallBackByString(ocallbackstruct, ocallback, sparam1, iparam1);
                        }
                        break;
                    case BrowserIni.TCallBackCommand.cbckBeforeBrowserPopupEvent:
                        {// before open popup
                            bret = RunCallBackByString(ocallbackstruct, ocallback, sparam1, 0);
                        }
                        break;
                    case BrowserIni.TCallBackCommand.cbckSourceHtmlEvent:
                        {// source code returned
                            bret = RunCallBackByString(ocallbackstruct, ocallback, sparam1, 0);
                        }
                        break;
                    case BrowserIni.TCallBackCommand.cbckFileDownloadedEvent:
                        {// file downloaded
                            // The native function is called first; the waiting page is shown only
                            // afterwards.
                            bret = RunCallBackByString(ocallbackstruct, ocallback, sparam1, iparam1);
                            // When iparam1 is 0 and the panel still shows about:blank, a page
                            // naming the downloading file replaces the blank page.
                            if (iparam1 == 0) {
                                if (mo_frm_chrome.Address == "about:blank") {
                                    string effectMessage =
            @"<html><head><style>body {background-color: white;}
p    {color: #262626; font-family:segoe ui; font-size:20px; font-weight:lighter;}
</style></head>
<body><p style=""padding: 30px;"">" + "Download in corso. Attendere prego." + @"<br>" +
string.Format("il file \"{0}\" &egrave; attualmente in fase di scarico.<br><br>Chiudere questo browser per interrompere l&apos;operazione.", System.Net.WebUtility.HtmlEncode(sparam1)) + @"
<br></p></body></html>";
                                    // The page is loaded under a fixed chrome-download URL, so
                                    // Address no longer reads about:blank.
                                    mo_frm_chrome.GetBrowser().MainFrame.LoadStringForUrl(effectMessage, "chrome-download://chromewebdata/");
                                }
                            }
                        }
                        break;
                    case BrowserIni.TCallBackCommand.cbckDocumentReady:
                        {// document ready
                            bret = RunCallBackByNone(ocallbackstruct, ocallback); 
                        }
                        break;
                    case BrowserIni.TCallBackCommand.cbckClose:
                        {// document close
                            bret = RunCallBackByNone(ocallbackstruct, ocallback);
                        }
                        break;
                }
            }
            return bret;
        }

        /// <summary>
        /// An empty string returns false without calling native code, so an empty title, URL or
        /// source never reaches the callback. The string is copied to unmanaged memory in the
        /// system ANSI code page, and that memory is freed as soon as the call returns, so the
        /// native side must copy it. For "abc", param1 holds the copy's address, param2 is 3 and
        /// param3 is iparam1.
        /// </summary>
        private bool RunCallBackByString(TAG_BRWCALLBACK ocallbackstruct, CCallBackDelegate ocallback, string sparam1, int iparam1) {
            IntPtr osharemem = IntPtr.Zero;
            bool bres = false;
            if (sparam1.Length == 0) { return false; }
            try {
                osharemem = Marshal.StringToHGlobalAnsi(sparam1);
                ocallbackstruct.mi_brwcbk_param1 = (int)osharemem;
                ocallbackstruct.mi_brwcbk_param2 = sparam1.Length;
                ocallbackstruct.mi_brwcbk_param3 = iparam1;
                bres = ocallback(ocallbackstruct) != 0;
            } catch { } finally {
                // FreeHGlobal does nothing with IntPtr.Zero, which covers the case where the
                // allocation threw.
                Marshal.FreeHGlobal(osharemem);
            }
            return bres;
        }

        /// <summary>
        /// Any nonzero native return becomes true; an exception from the call becomes false.
        /// </summary>
        private bool RunCallBackByInteger(TAG_BRWCALLBACK ocallbackstruct, CCallBackDelegate ocallback, int iparam1, int iparam2, int iparam3) {
            bool bres = false;
            try {
                ocallbackstruct.mi_brwcbk_param1 = iparam1;
                ocallbackstruct.mi_brwcbk_param2 = iparam2;
                ocallbackstruct.mi_brwcbk_param3 = iparam3;
                bres = ocallback(ocallbackstruct) != 0;
            } catch { }
            return bres;
        }

        /// <summary>
        /// Only the browser id and command are meaningful here; the params stay 0.
        /// </summary>
        private bool RunCallBackByNone(TAG_BRWCALLBACK ocallbackstruct, CCallBackDelegate ocallback) {
            bool bres = false;
            try {
                bres = ocallback(ocallbackstruct) != 0;
            } catch { }
            return bres;
        }

        /// <summary>
        /// Sets modal mode first so events stop being forwarded, then detaches all seven handlers
        /// so CEF no longer calls into this panel; any exception ends the detaching quietly.
        /// </summary>
        private void FormDeleteHandler() {
            try {
                mb_frm_showmodalmode = true;
                if (mo_frm_chrome == null) { return; }
                if (mo_frm_chrome.KeyboardHandler != null) {
                    mo_frm_chrome.KeyboardHandler = null;
                }
                if (mo_frm_chrome.MenuHandler != null) {
                    mo_frm_chrome.MenuHandler = null;
                }
                if (mo_frm_chrome.RequestHandler != null) {
                    mo_frm_chrome.RequestHandler = null;
                }
                if (mo_frm_chrome.LifeSpanHandler != null) {
                    mo_frm_chrome.LifeSpanHandler = null;
                }
                if (mo_frm_chrome.DownloadHandler != null) {
                    mo_frm_chrome.DownloadHandler = null;
                }
                if (mo_frm_chrome.RenderProcessMessageHandler != null) {
                    mo_frm_chrome.RenderProcessMessageHandler = null;
                }
                if (mo_frm_chrome.FocusHandler != null) {
                    mo_frm_chrome.FocusHandler = null;
                }
            } catch { }
        }
        
        /// <summary>
        /// Same as FormDeleteHandler, except RequestHandler stays attached, so request callbacks
        /// still reach this panel.
        /// </summary>
        private void FormDeleteHandlerNoBeforeBrowse() {
            try {
                mb_frm_showmodalmode = true;
                if (mo_frm_chrome == null) { return; }
                if (mo_frm_chrome.KeyboardHandler != null) {
                    mo_frm_chrome.KeyboardHandler = null;
                }
                if (mo_frm_chrome.MenuHandler != null) {
                    mo_frm_chrome.MenuHandler = null;
                }
                if (mo_frm_chrome.LifeSpanHandler != null) {
                    mo_frm_chrome.LifeSpanHandler = null;
                }
                if (mo_frm_chrome.DownloadHandler != null) {
                    mo_frm_chrome.DownloadHandler = null;
                }
                if (mo_frm_chrome.RenderProcessMessageHandler != null) {
                    mo_frm_chrome.RenderProcessMessageHandler = null;
                }
                if (mo_frm_chrome.FocusHandler != null) {
                    mo_frm_chrome.FocusHandler = null;
                }
            } catch { }
        }

        /// <summary>
        /// Evento chiusura del form
        /// </summary>
        /// <param name="osender"></param>
        /// <param name="oe"></param>
        private void BrowserCEF3_FormClosing(object osender, FormClosingEventArgs oe) {
            // lato chrome il componente esiste ancora ma non viene rilasciato
            if ((mo_frm_chrome != null) && (mi_frm_calling == 0) && !this.mb_frm_unloaded) {
                // svuoto gli handler nel caso esistano
                FormDeleteHandler();
                // This branch runs only when no callback is in progress and teardown has not
                // already happened; otherwise the call does nothing. After it, the unloading flag
                // makes the remaining events and calls return early.
                mo_frm_chrome.Dispose();
                mo_frm_chrome = null;
                this.mb_frm_unloaded = true;
                this.mb_frm_unloading = true;
            }
        }

        /// <summary>
        /// Handlers are detached and loading stopped right away, but disposal is left to tmClose so
        /// that a callback in progress is not cut short.
        /// </summary>
        public void CloseForm() {
            // svuoto gli handler nel caso esistano
            this.mb_frm_showmodalmode = true;
            FormDeleteHandler();
            mo_frm_chrome.Stop();
            tmClose.Enabled = true;
        }

        private void tmClose_Tick(object osender, EventArgs oe) {
            // If a callback is still running, nothing happens and the timer retries 1000 ms later.
            // Otherwise it stops itself, tears down the browser control and disposes the panel.
            if (mi_frm_calling == 0) {
                tmClose.Enabled = false;
                BrowserCEF3_FormClosing(this, null);
                Dispose();
            }
        }

        /// <summary>
        /// A zoom set here lasts only until the next main-frame load start or end, both of which
        /// reset it to 0.0.
        /// </summary>
        public void SetBrowserItemZoomLevel(double fzoomlevel) {
            if (this.mo_frm_chrome != null) {
                try { mo_frm_chrome.SetZoomLevel(fzoomlevel); } catch { }
            }
        }

        /// <summary>
        /// passa il focus al browser item
        /// </summary>
        public void SetBrowserItemFocus() {
            if (this.mo_frm_chrome != null) {
                try { mo_frm_chrome.Focus(); } catch { }
            }
        }

        /// <summary>
        /// Returns 1 or 0 rather than bool, and 0 also when the control is gone or the query
        /// throws.
        /// </summary>
        public int CanBrowserItemFocus() {
            if (this.mo_frm_chrome == null) { return 0; }
            int ires = 0;
            try {
                ires = mo_frm_chrome.CanFocus ? 1 : 0;
            } catch {
                ires = 0;
            }
            return ires;
        }

        /// <summary>
        /// stop load di browser item
        /// </summary>
        public void BrowserItemStopLoad() {
            if (this.mo_frm_chrome != null) {
                try { mo_frm_chrome.Stop(); } catch { }
            }
        }

        /// <summary>
        /// ricarica pagina dal server (effettua query)
        /// </summary>
        public void BrowserItemReLoad() {
            if (this.mo_frm_chrome != null) {
                try { mo_frm_chrome.Reload(); } catch { }
            }
        }

        /// <summary>
        /// invoca comando back del browser
        /// </summary>
        public void BrowserItemGoBack() {
            if (this.mo_frm_chrome != null) {
                try { mo_frm_chrome.Back(); } catch { }
            }
        }

        /// <summary>
        /// invoca comando forward del browser
        /// </summary>
        public void BrowserItemGoForward() {
            if (this.mo_frm_chrome != null) {
                try { mo_frm_chrome.Forward(); } catch { }
            }
        }

        public void BrowserItemPrint() {
            if (this.mo_frm_chrome != null) {
                try { mo_frm_chrome.Print(); } catch { }
            }
        }

        /// <summary>
        /// if browser document has been loaded
        /// </summary>
        /// <returns></returns>
        public int BrowserItemHasDocument() {
            // Returns 1 only when a document is present; no control, no browser, or an exception
            // gives 0.
            if (this.mo_frm_chrome == null) { return 0; }
            // The IBrowser belongs to the control, which keeps using it, so it is not disposed here.
            IBrowser obrw = mo_frm_chrome.GetBrowser();
            if (obrw == null) { return 0; }
            int ires = 0;
            try {
                ires = obrw.HasDocument ? 1 : 0;
            } catch {
                ires = 0;
            }
            return ires;
        }

        public string BrowserItemGetMainFrameUrl() {
            if (this.mo_frm_chrome == null) { return ""; }
            // The frame wrapper is disposed by using; no control, no frame, or an exception from
            // Url gives an empty string.
            using (IFrame frm = mo_frm_chrome.GetMainFrame()) {
                if (frm == null) { return ""; }
                string sres = "";
                try {
                    sres = frm.Url;
                } catch {
                    sres = "";
                }
                return sres;
            }
        }

        public void BrowserItemShowDevTools() {
            if (this.mo_frm_chrome != null) {
                // Unlike the other wrappers, exceptions from this call reach the caller.
                mo_frm_chrome.ShowDevTools();
            }
        }

        /// <summary>
        /// get source code returning as an event
        /// </summary>
        public void BrowserItemGetMainFrameSource() {
            if (this.mo_frm_chrome != null) {
                try {
                    // The source arrives later through a cbckSourceHtmlEvent callback sent from
                    // the continuation's thread, which RunCallBack marshals onto the panel's
                    // thread; an empty source results in no native call.
                    mo_frm_chrome.GetSourceAsync().ContinueWith((Task<string> otask) => {
                        RunCallBack(BrowserIni.TCallBackCommand.cbckSourceHtmlEvent, otask.Result, 0, 0, 0);
                    });
                } catch { }
            }
        }

        /// <summary>
        /// execute javascript code
        /// </summary>
        /// <param name="sjavascript"></param>
        public void BrowserItemExecuteJavaScript(string sjavascript) {
            if (this.mo_frm_chrome != null) {
                try {
                    // Runs without waiting and returns no result; use BrowserItemGetV8ContextEval
                    // for a value.
                    mo_frm_chrome.ExecuteScriptAsync(sjavascript);
                } catch { }
            }
        }

        public void BrowserItemLoadString(string shtml) {
            if ((this.mo_frm_chrome != null) && (shtml != "")) {
                try {
                    // The base URL uses the current time as a 14-digit yyyyMMddHHmmss host name,
                    // so each load gets a new address. An empty string loads nothing.
                    mo_frm_chrome.LoadString(shtml, string.Format("http://{0}/test", DateTime.Now.ToString("yyyyMMddHHmmss")));
                } catch { }
            }
        }

        /// <summary>
        /// Modal mode and handler removal together stop almost all events, leaving only load start
        /// and end able to pass RunCallBack.
        /// </summary>
        public void BrowserItemSetShowModalMode() {
            mb_frm_showmodalmode = true;
            FormDeleteHandler();
        }

        /// <summary>
        /// True only when the evaluation succeeds and its value is the boolean true. Messages are
        /// pumped while waiting, because page events raised by the script Invoke back to this thread.
        /// </summary>
        public bool BrowserItemGetV8ContextEval(string sevaluate) {
            if (this.mo_frm_chrome == null) { return false; }
            bool bres = false;
            try {
                Task<JavascriptResponse> otask = mo_frm_chrome.EvaluateScriptAsync(sevaluate);
                // Waits in 10 ms slices and pumps messages between them.
                while (!otask.Wait(10)) { Application.DoEvents(); }
                // A non-bool result, such as the string "true", gives false, as does a failed
                // evaluation.
                bres = otask.Result.Success && (otask.Result.Result is bool) && (bool)otask.Result.Result;
            } catch {
                bres = false;
            }
            return bres;
        }

        /// <summary>
        /// Only the timer's container is disposed here; the browser control, if still in Controls,
        /// is disposed by the base class with the other child controls.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The 1000 ms interval sets how often tmClose_Tick retries teardown while callbacks are
        /// still running.
        /// </summary>
        private void InitializeComponent() {
            this.components = new Container();
            this.tmClose = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // tmClose
            // 
            this.tmClose.Interval = 1000;
            this.tmClose.Tick += new EventHandler(this.tmClose_Tick);
            // 
            // BrowserCEF3
            // 
            this.CausesValidation = false;
            this.ClientSize = new Size(800, 450);
            this.Name = "BrowserCEF3";
            this.ResumeLayout(false);
        }
    }
}
