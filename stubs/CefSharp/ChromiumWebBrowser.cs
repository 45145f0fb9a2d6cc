// Stand-in per CefSharp.WinForms.ChromiumWebBrowser (vedi README): qui non c'e il motore Chromium.
// Un Control WinForms con un modello di pagina semplice: carica le pagine (System.Net.WebRequest,
// gli schemi personalizzati registrati in Cef, LoadString), tiene la cronologia, esegue lo script
// della pagina con Jint, scarica i file, apre il menu contestuale predefinito e disegna titolo e
// testo della pagina. Ogni navigazione gira su un thread di lavoro per browser, da cui partono gli
// eventi e gli handler, come in CEF.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jint;

namespace CefSharp.WinForms
{
	public class ChromiumWebBrowser : Control, IWebBrowser
	{
		#region Dichiarazioni
		//coda delle navigazioni e degli script, eseguiti in ordine dal thread di lavoro
		private readonly BlockingCollection<Action> mo_queue = new BlockingCollection<Action>();
		private readonly Thread mo_worker;
		//cronologia: url e, per le pagine da stringa, il loro html
		private readonly List<string[]> mo_history = new List<string[]>();
		private int mi_historyindex = -1;
		private readonly BrowserFrame mo_frame;
		private readonly Dictionary<string, object> mo_jsobjects = new Dictionary<string, object>();
		private readonly string ms_startaddress;
		private bool mb_started;
		private volatile bool mb_stop;
		private volatile bool mb_focusblocked;
		private readonly ContextMenuStrip mo_menu = new ContextMenuStrip();
		private WebRequest mo_request;
		private Engine mo_engine;
		private string ms_source = "";
		private string ms_title = "";
		private string ms_text = "";
		#endregion

		public ChromiumWebBrowser(string saddress)
		{
			ms_startaddress = saddress;
			mo_frame = new BrowserFrame(this);
			BackColor = Color.White;
			mo_menu.Items.Add("Back", null, (s, e) => Back());
			mo_menu.Items.Add("Forward", null, (s, e) => Forward());
			mo_menu.Items.Add("Reload", null, (s, e) => Reload());
			mo_worker = new Thread(() => {
				foreach (Action o_action in mo_queue.GetConsumingEnumerable())
				{
					try { o_action(); } catch { }
				}
			});
			mo_worker.IsBackground = true;
			mo_worker.Start();
		}

		#region Proprieta, handler ed eventi
		public IKeyboardHandler KeyboardHandler { get; set; }
		public IContextMenuHandler MenuHandler { get; set; }
		public IRequestHandler RequestHandler { get; set; }
		public ILifeSpanHandler LifeSpanHandler { get; set; }
		public IDownloadHandler DownloadHandler { get; set; }
		public IRenderProcessMessageHandler RenderProcessMessageHandler { get; set; }
		public IFocusHandler FocusHandler { get; set; }

		public event EventHandler<AddressChangedEventArgs> AddressChanged;
		public event EventHandler<TitleChangedEventArgs> TitleChanged;
		public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
		public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
		public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
		public event EventHandler<LoadErrorEventArgs> LoadError;

		public string Address { get; private set; } = "";
		public bool IsLoading { get; private set; }
		public bool HasDocument { get; private set; }
		public double ZoomLevel { get; private set; }

		public bool CanGoBack
		{
			get { lock (mo_history) { return mi_historyindex > 0; } }
		}

		public bool CanGoForward
		{
			get { lock (mo_history) { return mi_historyindex < mo_history.Count - 1; } }
		}
		#endregion

		#region Comandi del browser
		public IBrowser GetBrowser() { return mo_frame; }

		//ogni chiamata da un frame nuovo, che chi lo riceve puo rilasciare
		public IFrame GetMainFrame() { return new BrowserFrame(this); }

		public void RegisterAsyncJsObject(string sname, object oobject)
		{
			mo_jsobjects[sname] = oobject;
		}

		public void Load(string surl)
		{
			mo_queue.Add(() => RunNavigation(surl, null, TransitionType.Explicit, 0));
		}

		public void LoadString(string shtml, string surl)
		{
			mo_queue.Add(() => RunNavigation(surl, shtml, TransitionType.Explicit, 0));
		}

		public void Reload() { MoveInHistory(0, TransitionType.Reload); }

		//le voci di cronologia vengono da navigazioni esplicite: avanti e indietro ne aggiungono il qualificatore
		public void Back() { MoveInHistory(-1, TransitionType.Explicit | TransitionType.ForwardBack); }

		public void Forward() { MoveInHistory(1, TransitionType.Explicit | TransitionType.ForwardBack); }

		//interrompe il caricamento in corso, che termina con LoadError Aborted
		public void Stop()
		{
			mb_stop = true;
			WebRequest o_request = mo_request;
			if (o_request != null) { o_request.Abort(); }
		}

		//qui non c'e nessuna stampante: la stampa non produce nulla
		public void Print()
		{
			Console.Error.WriteLine("ChromiumWebBrowser (stand-in): nessuna stampante, stampa non eseguita");
		}

		//finestra semplice che mostra il sorgente della pagina
		public void ShowDevTools()
		{
			Form o_form = new Form { Text = "DevTools - " + Address, Width = 640, Height = 480 };
			o_form.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = ms_source });
			o_form.Show();
		}

		public void SetZoomLevel(double fzoomlevel)
		{
			ZoomLevel = fzoomlevel;
			Repaint();
		}

		/// <summary>
		/// Returns the stored source of the last page at once, unlike CefSharp, which asks the main
		/// frame for its current source asynchronously.
		/// </summary>
		public Task<string> GetSourceAsync()
		{
			return Task.FromResult(ms_source);
		}

		public void ExecuteScriptAsync(string scode)
		{
			RunOnWorker(() => RunScript(scode));
		}

		/// <summary>
		/// The script runs in Jint with only the registered objects and the window and document of
		/// ms_scriptprelude, and Result is Jint's completion value; CefSharp evaluates it in the
		/// page's V8 context with the full DOM.
		/// </summary>
		public Task<JavascriptResponse> EvaluateScriptAsync(string scode)
		{
			TaskCompletionSource<JavascriptResponse> o_result = new TaskCompletionSource<JavascriptResponse>();
			RunOnWorker(() => {
				try
				{
					object o_value = mo_engine.Execute(scode).GetCompletionValue().ToObject();
					o_result.SetResult(new JavascriptResponse { Success = true, Result = o_value });
				}
				catch (Exception e)
				{
					o_result.SetResult(new JavascriptResponse { Success = false, Message = e.Message });
				}
			});
			return o_result.Task;
		}
		#endregion

		#region Navigazione
		private void MoveInHistory(int istep, TransitionType otype)
		{
			mo_queue.Add(() => {
				string[] o_entry;
				lock (mo_history)
				{
					int li_index = mi_historyindex + istep;
					if (li_index < 0 || li_index >= mo_history.Count) { return; }
					o_entry = mo_history[li_index];
				}
				RunNavigation(o_entry[0], o_entry[1], otype, istep);
			});
		}

		//una navigazione intera sul thread di lavoro; quella esplicita aggiunge una voce di cronologia
		private void RunNavigation(string surl, string shtml, TransitionType otype, int istep)
		{
			surl = CanonicalUrl(surl);
			mb_stop = false;
			IsLoading = true;
			//senza redirect la richiesta e inizio e fine della sua catena
			Request o_request = new Request(surl, otype | TransitionType.ChainStart | TransitionType.ChainEnd);
			// Asked only for the main-frame navigation, with a null callback; CEF asks for every
			// resource the page loads and passes a callback.
			if (RequestHandler != null && RequestHandler.OnBeforeResourceLoad(this, mo_frame, mo_frame, o_request, null) == CefReturnValue.Cancel)
			{
				Fail(surl, CefErrorCode.Aborted, "ERR_ABORTED");
				return;
			}
			Raise(LoadingStateChanged, new LoadingStateChangedEventArgs());
			Raise(FrameLoadStart, new FrameLoadStartEventArgs(mo_frame, surl));

			string ls_mime = "text/html";
			string ls_disposition = "";
			int li_status = 200;
			byte[] larr_body;
			try
			{
				larr_body = shtml != null ? Encoding.UTF8.GetBytes(shtml) : Fetch(o_request, ref ls_mime, ref li_status, ref ls_disposition);
			}
			catch (Exception e)
			{
				WebExceptionStatus o_status = e is WebException ? ((WebException)e).Status : WebExceptionStatus.UnknownError;
				Fail(surl, mb_stop || o_status == WebExceptionStatus.RequestCanceled ? CefErrorCode.Aborted
					: o_status == WebExceptionStatus.NameResolutionFailure ? CefErrorCode.NameNotResolved
					: o_status == WebExceptionStatus.ConnectFailure ? CefErrorCode.ConnectionRefused : CefErrorCode.Failed, e.Message);
				return;
			}
			finally
			{
				mo_request = null;
			}
			if (larr_body == null || mb_stop)
			{
				Fail(surl, CefErrorCode.Aborted, "ERR_ABORTED");
				return;
			}
			if (ls_disposition.StartsWith("attachment") || !ls_mime.StartsWith("text/"))
			{
				Download(surl, larr_body, ls_disposition);
				return;
			}

			//la pagina viene confermata
			Address = surl;
			Raise(AddressChanged, new AddressChangedEventArgs(surl));
			lock (mo_history)
			{
				if (otype == TransitionType.Explicit)
				{
					mo_history.RemoveRange(mi_historyindex + 1, mo_history.Count - mi_historyindex - 1);
					mo_history.Add(new string[] { surl, shtml });
					mi_historyindex = mo_history.Count - 1;
				}
				else { mi_historyindex += istep; }
			}
			ms_source = Encoding.UTF8.GetString(larr_body);
			HasDocument = true;
			Match o_title = Regex.Match(ms_source, "<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
			ms_text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(ms_source, "<(script|style|title)[^>]*>.*?</\\1>|<[^>]+>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase), "\\s+", " ")).Trim();
			SetTitle(o_title.Success ? WebUtility.HtmlDecode(o_title.Groups[1].Value.Trim()) : surl);

			//nuovo contesto di script per la pagina, poi i suoi script e DOMContentLoaded
			NewScriptEngine();
			if (RenderProcessMessageHandler != null)
			{
				try { RenderProcessMessageHandler.OnContextCreated(this, mo_frame, mo_frame); } catch { }
			}
			// Only the text between script tags runs: a src attribute is ignored and no load event
			// follows DOMContentLoaded, whereas Chromium fetches external scripts and fires load.
			foreach (Match o_script in Regex.Matches(ms_source, "<script[^>]*>(.*?)</script>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
			{
				RunScript(o_script.Groups[1].Value);
			}
			RunScript("document._l.forEach(function (l) { if (l[0] == 'DOMContentLoaded') { l[1](); } });");

			IsLoading = false;
			Raise(FrameLoadEnd, new FrameLoadEndEventArgs(mo_frame, surl, li_status));
			Raise(LoadingStateChanged, new LoadingStateChangedEventArgs());
		}

		//CEF tratta uno schema personalizzato registrato come schema standard: ne mette in minuscolo schema e host
		private static string CanonicalUrl(string surl)
		{
			int li_host = surl.IndexOf("://");
			if (li_host < 0 || Cef.Settings == null || !Cef.Settings.CefCustomSchemes.Exists(s => s.SchemeName.Equals(surl.Substring(0, li_host), StringComparison.OrdinalIgnoreCase))) { return surl; }
			int li_path = surl.IndexOf('/', li_host + 3);
			if (li_path < 0) { li_path = surl.Length; }
			return surl.Substring(0, li_path).ToLower() + surl.Substring(li_path);
		}

		//contenuto di un url: about:blank, uno schema personalizzato, oppure http/https/file
		private byte[] Fetch(Request orequest, ref string smime, ref int istatus, ref string sdisposition)
		{
			if (orequest.Url == "about:blank") { return new byte[0]; }
			string ls_scheme = orequest.Url.Split(':')[0];
			CefCustomScheme o_scheme = Cef.Settings == null ? null : Cef.Settings.CefCustomSchemes.Find(s => s.SchemeName == ls_scheme);
			if (o_scheme != null) { return FetchScheme(o_scheme, orequest, ref smime, ref istatus); }

			// WebRequest follows redirects by itself and none is reported to the handlers, unlike
			// CEF, which reports each redirect.
			WebRequest o_webrequest = WebRequest.Create(orequest.Url);
			mo_request = o_webrequest;
			if (mb_stop) { return null; }
			WebResponse o_response;
			try
			{
				o_response = o_webrequest.GetResponse();
			}
			catch (WebException e) when (e.Response != null)
			{
				//un errore HTTP mostra comunque la sua pagina con il suo stato
				o_response = e.Response;
			}
			using (o_response)
			using (MemoryStream o_body = new MemoryStream())
			{
				o_response.GetResponseStream().CopyTo(o_body);
				if (o_response is HttpWebResponse)
				{
					istatus = (int)((HttpWebResponse)o_response).StatusCode;
					smime = (o_response.ContentType ?? "").Split(';')[0].Trim();
					sdisposition = o_response.Headers["Content-Disposition"] ?? "";
					if (smime == "") { smime = "text/html"; }
				}
				else
				{
					string ls_ext = Path.GetExtension(orequest.Url).ToLower();
					smime = ls_ext.StartsWith(".htm") ? "text/html" : ls_ext == ".txt" ? "text/plain" : "application/octet-stream";
				}
				return o_body.ToArray();
			}
		}

		//la risorsa viene chiesta all'handler dello schema, come fa CEF
		private byte[] FetchScheme(CefCustomScheme oscheme, Request orequest, ref string smime, ref int istatus)
		{
			IResourceHandler o_handler = oscheme.SchemeHandlerFactory.Create(mo_frame, mo_frame, oscheme.SchemeName, orequest);
			if (o_handler == null) { return null; }
			using (o_handler)
			{
				// Callback.Continue does nothing, so headers are read as soon as ProcessRequest
				// returns true, while CEF waits until the handler calls Continue.
				if (!o_handler.ProcessRequest(orequest, new Callback())) { return null; }
				Response o_response = new Response();
				long li_length;
				string ls_redirect;
				o_handler.GetResponseHeaders(o_response, out li_length, out ls_redirect);
				smime = o_response.MimeType;
				istatus = o_response.StatusCode;
				byte[] larr_chunk = new byte[4096];
				int li_read;
				MemoryStream o_body = new MemoryStream();
				while (o_handler.ReadResponse(new MemoryStream(larr_chunk), out li_read, null))
				{
					o_body.Write(larr_chunk, 0, li_read);
				}
				return o_body.ToArray();
			}
		}

		//una risposta che non e una pagina viene scaricata nel percorso scelto dal DownloadHandler
		private void Download(string surl, byte[] arrbody, string sdisposition)
		{
			Match o_name = Regex.Match(sdisposition, "filename=\"?([^\";]+)");
			DownloadItem o_item = new DownloadItem { OriginalUrl = surl, SuggestedFileName = o_name.Success ? o_name.Groups[1].Value : surl.Substring(surl.LastIndexOf('/') + 1) };
			DownloadCallback o_callback = new DownloadCallback();
			IDownloadHandler o_handler = DownloadHandler;
			if (o_handler != null)
			{
				// bshowdialog is ignored and no save dialog opens. OnDownloadUpdated is then
				// called once, with the completed item and no callback, whereas CEF reports
				// progress through several updates.
				o_handler.OnBeforeDownload(this, mo_frame, o_item, o_callback);
				if (o_callback.Path != null)
				{
					string ls_path = o_callback.Path.Replace('\\', Path.DirectorySeparatorChar);
					Directory.CreateDirectory(Path.GetDirectoryName(ls_path));
					File.WriteAllBytes(ls_path, arrbody);
					o_item.FullPath = o_callback.Path;
					o_item.IsComplete = true;
					o_handler.OnDownloadUpdated(this, mo_frame, o_item, null);
				}
			}
			IsLoading = false;
			Raise(LoadingStateChanged, new LoadingStateChangedEventArgs());
		}

		private void Fail(string surl, CefErrorCode ocode, string stext)
		{
			IsLoading = false;
			Raise(LoadError, new LoadErrorEventArgs(mo_frame, surl, ocode, stext));
			Raise(LoadingStateChanged, new LoadingStateChangedEventArgs());
		}

		//un'eccezione di chi gestisce l'evento non ferma il thread di lavoro
		private void Raise<T>(EventHandler<T> ohandler, T oargs)
		{
			try
			{
				if (ohandler != null) { ohandler(this, oargs); }
			}
			catch { }
		}
		#endregion

		#region Script della pagina
		private const string ms_scriptprelude =
			"var window = this;" +
			"var document = { _t: __t, _l: [], addEventListener: function (t, f) { this._l.push([t, f]); } };" +
			"Object.defineProperty(document, 'title', { get: function () { return this._t; }, set: function (v) { this._t = '' + v; __title(this._t); } });";

		private void NewScriptEngine()
		{
			Engine o_engine = new Engine();
			foreach (KeyValuePair<string, object> o_object in mo_jsobjects)
			{
				o_engine.SetValue(o_object.Key, o_object.Value);
			}
			o_engine.SetValue("__t", ms_title);
			o_engine.SetValue("__title", new Action<string>(SetTitle));
			o_engine.SetValue("open", new Action<string, string>(OpenWindow));
			o_engine.SetValue("close", new Action(CloseWindow));
			o_engine.Execute(ms_scriptprelude);
			mo_engine = o_engine;
		}

		//gli script girano sul thread di lavoro: da li subito, da un altro thread in coda
		private void RunOnWorker(Action oaction)
		{
			if (Thread.CurrentThread == mo_worker) { oaction(); } else { mo_queue.Add(oaction); }
		}

		private void RunScript(string scode)
		{
			try { mo_engine.Execute(scode); } catch { }
		}

		private void SetTitle(string stitle)
		{
			ms_title = stitle;
			Raise(TitleChanged, new TitleChangedEventArgs(stitle));
			Repaint();
		}

		//window.open: se il LifeSpanHandler non la blocca, la popup si apre in una finestra nuova con un suo browser
		private void OpenWindow(string surl, string sname)
		{
			bool lb_nojavascriptaccess = false;
			IWebBrowser o_newbrowser;
			// busergesture is always true, and the popup features, window info and settings are
			// null, unlike CEF, which passes the real gesture and values.
			if (LifeSpanHandler != null && LifeSpanHandler.OnBeforePopup(this, mo_frame, mo_frame, surl, sname ?? "", WindowOpenDisposition.NewPopup, true, null, null, null, ref lb_nojavascriptaccess, out o_newbrowser))
			{
				return;
			}
			BeginInvoke(new MethodInvoker(() => {
				Form o_form = new Form();
				o_form.Controls.Add(new ChromiumWebBrowser(surl) { Dock = DockStyle.Fill });
				o_form.Show();
			}));
		}

		//window.close: il browser si chiude solo se il LifeSpanHandler non lo impedisce
		private void CloseWindow()
		{
			if (LifeSpanHandler == null || !LifeSpanHandler.DoClose(this, mo_frame))
			{
				BeginInvoke(new MethodInvoker(Dispose));
			}
		}
		#endregion

		#region Finestra ed input
		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			if (!mb_started)
			{
				mb_started = true;
				Load(ms_startaddress);
			}
		}

		private void Repaint()
		{
			if (IsHandleCreated) { BeginInvoke(new MethodInvoker(Invalidate)); }
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			using (Font o_font = new Font(FontFamily.GenericSansSerif, (float)(10 * Math.Pow(1.2, ZoomLevel))))
			{
				e.Graphics.DrawString(ms_title + "\n\n" + ms_text, o_font, Brushes.Black, ClientRectangle);
			}
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			e.Handled = RaiseKey(KeyType.RawKeyDown, (int)e.KeyCode, e.Modifiers);
			base.OnKeyDown(e);
		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			e.Handled = RaiseKey(KeyType.KeyUp, (int)e.KeyCode, e.Modifiers);
			base.OnKeyUp(e);
		}

		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			e.Handled = RaiseKey(KeyType.Char, e.KeyChar, ModifierKeys);
			base.OnKeyPress(e);
		}

		//true dal KeyboardHandler segna il tasto come gestito; Alt lo rende un tasto di sistema
		private bool RaiseKey(KeyType otype, int ikeycode, Keys omodifiers)
		{
			CefEventFlags o_flags = ((omodifiers & Keys.Shift) != 0 ? CefEventFlags.ShiftDown : 0)
				| ((omodifiers & Keys.Control) != 0 ? CefEventFlags.ControlDown : 0)
				| ((omodifiers & Keys.Alt) != 0 ? CefEventFlags.AltDown : 0);
			// The native key code is always 0 here, while CEF passes the platform key code.
			return !mb_focusblocked && KeyboardHandler != null && KeyboardHandler.OnKeyEvent(this, mo_frame, otype, ikeycode, 0, o_flags, (omodifiers & Keys.Alt) != 0);
		}

		//false (o nessun MenuHandler) mostra il menu predefinito al mouse, true lo sopprime
		protected override void OnMouseUp(MouseEventArgs e)
		{
			// RunContextMenu gets null parameters, model and callback, and OnBeforeContextMenu is
			// never called. CefSharp calls that first and passes all three.
			if (e.Button == MouseButtons.Right && (MenuHandler == null || !MenuHandler.RunContextMenu(this, mo_frame, mo_frame, null, null, null)))
			{
				mo_menu.Items[0].Enabled = CanGoBack;
				mo_menu.Items[1].Enabled = CanGoForward;
				mo_menu.Show(this, e.Location);
			}
			base.OnMouseUp(e);
		}

		//true da OnSetFocus rifiuta il focus: passa al contenitore e i tasti non arrivano al browser finche un focus successivo non e concesso
		protected override void OnGotFocus(EventArgs e)
		{
			IFocusHandler o_handler = FocusHandler;
			// The source is always FocusSourceSystem, even after a navigation, for which CEF
			// reports FocusSourceNavigation.
			mb_focusblocked = o_handler != null && o_handler.OnSetFocus(this, mo_frame, CefFocusSource.FocusSourceSystem);
			if (mb_focusblocked)
			{
				if (Parent != null) { Parent.Focus(); }
				return;
			}
			if (o_handler != null) { o_handler.OnGotFocus(this, mo_frame); }
			base.OnGotFocus(e);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				Stop();
				mo_queue.CompleteAdding();
				mo_menu.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Oggetti passati agli handler
		//browser e frame principale insieme; come nel motore, un browser rilasciato non risponde piu
		private class BrowserFrame : IBrowser, IFrame
		{
			private readonly ChromiumWebBrowser mo_owner;
			private bool mb_disposed;
			public BrowserFrame(ChromiumWebBrowser oowner) { mo_owner = oowner; }
			private ChromiumWebBrowser Owner { get { if (mb_disposed) { throw new ObjectDisposedException("IBrowser"); } return mo_owner; } }
			public bool IsSame(IBrowser obrowser) { return obrowser == this; }
			public bool IsLoading { get { return Owner.IsLoading; } }
			public void StopLoad() { Owner.Stop(); }
			public bool HasDocument { get { return Owner.HasDocument; } }
			public IFrame MainFrame { get { return Owner.mo_frame; } }
			public bool IsMain { get { return true; } }
			public string Url { get { return mo_owner.Address; } }
			public void LoadStringForUrl(string shtml, string surl) { mo_owner.LoadString(shtml, surl); }
			public void ExecuteJavaScriptAsync(string scode, string sscripturl, int istartline) { mo_owner.ExecuteScriptAsync(scode); }
			public void Dispose() { mb_disposed = true; }
		}

		private class Request : IRequest
		{
			public Request(string surl, TransitionType otype) { Url = surl; TransitionType = otype; }
			public string Url { get; }
			public string Method { get { return "GET"; } }
			public ResourceType ResourceType { get { return ResourceType.MainFrame; } }
			public TransitionType TransitionType { get; }
			public IPostData PostData { get { return null; } }
		}

		private class Response : IResponse
		{
			public bool IsReadOnly { get { return false; } }
			public string MimeType { get; set; }
			public int StatusCode { get; set; }
			public string StatusText { get; set; }
		}

		private class Callback : ICallback
		{
			public void Continue() { }
		}

		private class DownloadCallback : IBeforeDownloadCallback
		{
			public string Path { get; private set; }
			public bool IsDisposed { get; private set; }
			public void Continue(string sdownloadpath, bool bshowdialog) { Path = sdownloadpath; }
			public void Dispose() { IsDisposed = true; }
		}
		#endregion
	}
}
