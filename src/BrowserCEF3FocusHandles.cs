using CefSharp;

namespace CalviDex
{
	//classe helper che gestisce la callback del controllo CEF3 completamente personalizzata
	public class BrowserCEF3FocusHandles : IFocusHandler
	{
		private BrowserCEF3 mo_focushand_browser;

		public BrowserCEF3FocusHandles(BrowserCEF3 obrowser)
		{
			this.mo_focushand_browser = obrowser;
		}

		//procedura scatenata al ricevimento del focus da parte del browser
		public void OnGotFocus(IWebBrowser chromiumWebBrowser, IBrowser browser)
		{
		}

		//procedura scatenata del browser che vuole recuperare il focus
		public bool OnSetFocus(IWebBrowser chromiumWebBrowser, IBrowser browser, CefFocusSource source)
		{
			bool lb_return = false;


			// Without a browser the method returns false, which lets the focus change go ahead.
			if (this.mo_focushand_browser != null)
			{
				// A true result from the host blocks the browser taking focus.
				lb_return = this.mo_focushand_browser.RunCallBack(BrowserIni.TCallBackCommand.cbckSetFocusEvent, "", 0, 0, 0);
			}

			return lb_return;
		}

		//procedura scatenata dal tab quando il browser deve passare il focus
		public void OnTakeFocus(IWebBrowser chromiumWebBrowser, IBrowser browser, bool next)
		{
		}
	}
}
