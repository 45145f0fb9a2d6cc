/*
 * Adds, each time a JavaScript context is created for the main frame, a DOMContentLoaded listener
 * that calls cef3browser.domReady(); every other render-process notification is left empty.
 */
using CefSharp;

namespace CalviDex
{
	//classe helper che gestisce la callback del controllo CEF3 completamente personalizzata
	internal class BrowserCEF3RenderProcessMessageHandler : IRenderProcessMessageHandler
	{
		#region Dichiarazioni globali
		private BrowserCEF3 mo_rendhand_browser;
		#endregion

		#region Costruttori di classe
		public BrowserCEF3RenderProcessMessageHandler(BrowserCEF3 obrowser)
		{
			this.mo_rendhand_browser = obrowser;
		}
		#endregion

		#region Evento che definisce il processo di creazione del context
		public void OnContextCreated(IWebBrowser browserControl, IBrowser browser, IFrame oframe)
		{
			// Any exception from the frame or the injection is swallowed, so a failed injection
			// never leaves this callback.
			try
			{
				if (oframe != null)
				{
					// Subframes are skipped, so only the main document's load triggers domReady.
					if (oframe.IsMain)
					{
						// The listener registers before the DOM finishes loading; "about:blank"
						// and 1 are the script URL and start line used in error reports.
						oframe.ExecuteJavaScriptAsync("document.addEventListener('DOMContentLoaded', function(){ cef3browser.domReady(); });", "about:blank", 1);
					}
				}
			}
			catch
			{
			}
		}
		#endregion

		#region Evento che definisce il processo di cancellazione del context
		public void OnContextReleased(IWebBrowser browserControl, IBrowser browser, IFrame frame)
		{
		}
		#endregion

		#region Evento che definisce il processo di variazione del centro del focus
		public void OnFocusedNodeChanged(IWebBrowser browserControl, IBrowser browser, IFrame frame, IDomNode node)
		{
		}
		#endregion

		#region Evento che definisce il processo di eccezzione non cacciata
		public void OnUncaughtException(IWebBrowser browserControl, IBrowser browser, IFrame frame, JavascriptException exception)
		{
		}
		#endregion
	}
}
