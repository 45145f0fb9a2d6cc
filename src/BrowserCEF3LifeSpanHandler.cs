using CefSharp;

namespace CalviDex
{
	//classe che gestisce il ciclo di vita del web browser
	internal class BrowserCEF3LifeSpanHandler : ILifeSpanHandler
	{
		#region Dichiarazioni globali
		//dichiarazioni di variabili e costanti globali di classe
		private BrowserCEF3 mo_lifespan_browser;
		#endregion

		#region Costruttori di classe
		//costruttore di classe
		public BrowserCEF3LifeSpanHandler(BrowserCEF3 obrowser)
		{
			// The browser may be null; OnBeforePopup checks it, DoClose does not.
			this.mo_lifespan_browser = obrowser;
		}
		#endregion

		#region Eventi del gestore
		//evento chiamato quando viene chiuso il browser
		public bool DoClose(IWebBrowser ochromiumWebBrowser, IBrowser obrowser)
		{
			// Reports the close request to the host before the window closes.
			this.mo_lifespan_browser.RunCallBack(BrowserIni.TCallBackCommand.cbckClose, "", 0, 0, 0);

			// Returning true stops the default close of the window.
			return true;
		}

		//evento chiamato quando viene creato un browser
		public void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser)
		{
		}

		//evento chiamato prima della chiusura del browser(fase di chiusura del browser)
		public void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
		{
		}

		//evento chiamato prima della creazione di una finestra popup
		public bool OnBeforePopup(IWebBrowser ochromiumWebBrowser, IBrowser obrowser, IFrame oframe, string stargeturl, string stargetframename, WindowOpenDisposition otargetdisposition, bool busergesture, IPopupFeatures opopupfeatures, IWindowInfo owindowinfo, IBrowserSettings obrowsersettings, ref bool bnojavascriptaccess, out IWebBrowser onewBrowser)
		{
			bool lb_return = false;

			onewBrowser = null;
			
			//esegue la callback di apertura della popup
			if (this.mo_lifespan_browser != null)
			{
				// The popup target URL and frame name are joined by the character with code 1, as
				// the navigation callback does.
				string ls_popup = stargeturl + ((char)1).ToString() + stargetframename;
				// A true result from the host blocks the popup; false lets CEF open it as usual.
				lb_return = this.mo_lifespan_browser.RunCallBack(BrowserIni.TCallBackCommand.cbckBeforeBrowserPopupEvent, ls_popup, 0, 0, 0);
			}
			return lb_return;
		}
		#endregion	
	}
}
