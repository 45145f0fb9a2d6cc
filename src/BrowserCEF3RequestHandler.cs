using System;
using CefSharp;

namespace CalviDex
{
	/// <summary>
	/// Forwards main-frame navigations to the host callback so the host can veto them; every other
	/// request hook returns the CefSharp default.
	/// </summary>
	internal class BrowserCEF3RequestHandler : IRequestHandler
	{
		#region Dichiarazioni globali
		//dichiarazioni di variabili e costanti globali di classe
		private BrowserCEF3 mo_reqhand_browser;
		#endregion

		#region Costruttori di classe
		//costruttore di classe
		public BrowserCEF3RequestHandler(BrowserCEF3 obrowser)
		{
			this.mo_reqhand_browser = obrowser;
		}
		#endregion

		#region Eventi del gestore
		//evento chiamato prima i consentire la raccolta dei cookies
		public bool CanGetCookies(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request)
		{
			return true;
		}

		//evento chiamato prima i consentire la creazione dei cookies
		public bool CanSetCookie(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, Cookie cookie)
		{
			return true;
		}

		//evento chiamato quando la pagina passata segnala che sono necessari credenziali
		public bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
		{
			return false;
		}

		//evento chiamato quando si seleziona una risorsa di risposta da inviare per un filtro
		public IResponseFilter GetResourceResponseFilter(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response)
		{
			return null;
		}

		//evento chiamato prima di richiedere una pagina web dalla risorsa
		public bool OnBeforeBrowse(IWebBrowser ochromiumWebBrowser, IBrowser obrowser, IFrame oframe, IRequest orequest, bool busergesture, bool bisredirect)
		{
			return false;
		}

		//evento chiamato prima di inizializzare l'azione di una richiesta dell url della risorsa
		public CefReturnValue OnBeforeResourceLoad(IWebBrowser ochromiumWebbrowser, IBrowser obrowser, IFrame oframe, IRequest orequest, IRequestCallback ocallback)
		{
			// Stays false when the browser or frame is missing, so the request then continues
			// unchanged.
			bool lb_return = false;

			if (this.mo_reqhand_browser != null && obrowser != null && oframe != null)
			{
				//lo scheme non deve riguardare un sotto frame
				if (!oframe.IsMain)
				{
					// Sub-frame loads are never reported to the host.
					return CefReturnValue.Continue;
				}

				//il tipo di risorsa richiesta deve essere 'Main frame'
				if (orequest.ResourceType != ResourceType.MainFrame)
				{
					// Only top-level document requests reach the host callback; images, scripts
					// and the like pass through.
					return CefReturnValue.Continue;
				}

				//estrae il tipo di transizione
				int          li_transtype    = this.GetTransitionType(oframe, orequest);
				// Stays empty for GET and for a POST without post data, so the host always gets
				// the separator even with no body.
				string       ls_requestbody  = "";
				// The comparison is exact and case-sensitive, so a method reported as "post" would
				// skip body collection.
				if (orequest.Method == "POST")
				{
					if (orequest.PostData != null)
					{
						foreach(IPostDataElement o_pdelement in orequest.PostData.Elements)
						{
							switch (o_pdelement.Type)
							{
								case PostDataElementType.File :
									// File and Bytes elements are appended in their order in the
									// post data into a single string.
									ls_requestbody += o_pdelement.GetBody();
									break;
								case PostDataElementType.Bytes:
									ls_requestbody += o_pdelement.GetBody();
									break;
							}
						}
					}
				}
				string ls_request        = orequest.Url + ((char)1).ToString() + ls_requestbody;
				// A true result from the host cancels the load; false lets it continue.
				lb_return                = this.mo_reqhand_browser.RunCallBack(BrowserIni.TCallBackCommand.cbckBeforeBrowserEvent, ls_request, li_transtype, 0, 0);
			}

			//controlla se la richiesta è falsa
			if (!lb_return)
			{
				return CefReturnValue.Continue;
			}

			//blocca ed effettua la procedura
			return CefReturnValue.Cancel;
		}

		//evento chiamato prima di visualizzare una pagina e c'è stato un errore del certificato
		public bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
		{
			return false;
		}

		//evento chiamato prima di porre la finestra per l'apertura di un url da tab
		public bool OnOpenUrlFromTab(IWebBrowser ochromiumWebBrowser, IBrowser obrowser, IFrame oframe, string stargeturl, WindowOpenDisposition otargetDisposition, bool busergesture)
		{
			return false;
		}

		//evento chiamato quando un plugin va in crash
		public void OnPluginCrashed(IWebBrowser chromiumWebBrowser, IBrowser browser, string pluginPath)
		{
		}

		//evento chiamato prima di eseguire un url
		public bool OnProtocolExecution(IWebBrowser chromiumWebBrowser, IBrowser browser, string url)
		{
			return false;
		}

		//evento chiamato prima di eseguire un request quata
		public bool OnQuotaRequest(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, long newSize, IRequestCallback callback)
		{
			return false;
		}

		//evento chiamato quando un processo di rendering termina
		public void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status)
		{
		}

		//evento chiamato quando la vista di rendering e pronta
		public void OnRenderViewReady(IWebBrowser chromiumWebBrowser, IBrowser browser)
		{
		}

		//evento chiamato quando viene completato il caricamento della risorsa
		public void OnResourceLoadComplete(IWebBrowser ochromiumWebBrowser, IBrowser browser, IFrame oframe, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength)
		{
		}

		//evento chiamato quando la richiesta rimanda ad un altra url
		public void OnResourceRedirect(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response, ref string newUrl)
		{
		}

		//evento chiamato quando si richiede una risorsa
		public bool OnResourceResponse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response)
		{
			return false;
		}

		//evento chiamato quando viene selezionato un certificato di un client che e fuori dalla lista dei certificati richiesti
		public bool OnSelectClientCertificate(IWebBrowser chromiumWebBrowser, IBrowser browser, bool isProxy, string host, int port, System.Security.Cryptography.X509Certificates.X509Certificate2Collection certificates, ISelectClientCertificateCallback callback)
		{
			return false;
		}
		#endregion

		#region Funzioni e procedure private di gestione
		//procedura che permette la ricerca del tipo di transizione
		private int GetTransitionType(IFrame oframe, IRequest orequest)
		{
			//dichiarazioni di variabili
			int li_rtransition = 0;

			if (this.mo_reqhand_browser != null)
			{
				//il tipo di origine sta nel byte basso, i qualificatori (avanti/indietro, catena di redirect) nei bit alti
				TransitionType lo_transition = orequest.TransitionType;
				switch (((lo_transition & TransitionType.ForwardBack) != 0) ? TransitionType.ForwardBack : (lo_transition & TransitionType.SourceMask)) //tipo di transizione da cef3
				{
					case TransitionType.AutoSubFrame: //transizione automatica da frame a frame
						li_rtransition = 0;
						break;

					case TransitionType.Explicit:     //transizione esplicita
					case TransitionType.ChainStart:   //inizio di una catena di redirect
					case TransitionType.ChainEnd:     //fine di una catena di redirect
						li_rtransition = 5;
						break;

					case TransitionType.FormSubmit:   //Transizione da un modulo(nuova richiesta)
						li_rtransition = 1;
						break;

					case TransitionType.Reload:       //ricaricamento della pagina
						li_rtransition = 3;
						break;

					case TransitionType.ForwardBack:  //navigazione avanti/indietro
						li_rtransition = 2;
						break;
				}
			}
			return li_rtransition;
		}
		#endregion
	}
}
