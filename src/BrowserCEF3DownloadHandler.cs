using System;
using System.IO;
using CefSharp;

namespace CalviDex
{
	//classe helper che gestisce la callback del controllo CEF3 completamente personalizzata
	internal class BrowserCEF3DownloadHandler : IDownloadHandler
	{
		#region Dichiarazioni globali
		private BrowserCEF3 mo_dwnhand_browser;
		#endregion

		#region Costruttori di classe
		public BrowserCEF3DownloadHandler(BrowserCEF3 obrowser)
		{
			this.mo_dwnhand_browser = obrowser;
		}
		#endregion

		#region Evento che definisce il Before Download
		public void OnBeforeDownload(IWebBrowser ochromiumWebBrowser, IBrowser obrowser, DownloadItem odownloadItem, IBeforeDownloadCallback ocallback)
		{
			//1. setta la path nel contenitore predefinito di CEF3
			if(this.mo_dwnhand_browser != null)
			{
				// Builds "<application path>CACHE\<yyyyMMddHHmmss>_<name>", e.g.
				// "CACHE\20240101120000_report.pdf"; the timestamp keeps repeated downloads of one
				// name apart, but two in the same second can collide.
				odownloadItem.FullPath = string.Format("{0}CACHE\\{1}_{2}", this.mo_dwnhand_browser.ms_frm_applicationpath, DateTime.Now.ToString("yyyyMMddHHmmss"), BrowserCEF3DownloadHandler.GetDownloadFileName(odownloadItem.SuggestedFileName));
			}

			//2. se la callback di CEF3 non e nulla esegue la modifica della callback segnalando che deve continuare con lo scaricamento
			if (!ocallback.IsDisposed)
			{
				// Disposing the callback after Continue releases it once the path is handed to
				// CEF.
				using (ocallback)
				{
					//esegue la callback sul contenitore di CEF3
					ocallback.Continue(odownloadItem.FullPath, false);
				}
				
				//scatena la callback del file scaricato
				this.mo_dwnhand_browser.RunCallBack(BrowserIni.TCallBackCommand.cbckFileDownloadedEvent, odownloadItem.OriginalUrl, 0, 0, 0);
			}
		}
		#endregion

		#region Funzioni private di gestione
		//funzione che riduce il nome suggerito ad un semplice nome di file
		private static string GetDownloadFileName(string sname)
		{
			// A null suggested name becomes empty, giving a path that ends with the underscore.
			string ls_name = sname ?? "";
			foreach (char c_invalid in Path.GetInvalidFileNameChars())
			{
				// Each invalid character becomes '_', so a path separator in the suggested name
				// cannot leave the CACHE folder.
				ls_name = ls_name.Replace(c_invalid, '_');
			}
			return ls_name;
		}
		#endregion

		#region Evento che definisce il After Download
		public void OnDownloadUpdated(IWebBrowser ochromiumWebBrowser, IBrowser obrowser, DownloadItem odownloadItem, IDownloadItemCallback ocallback)
		{
			//controlla se il download e stato completato, e se lo è scatena la callback di download finito
			if (odownloadItem.IsComplete && this.mo_dwnhand_browser != null)
			{
				//scatena la callback di file scaricato
				this.mo_dwnhand_browser.RunCallBack(BrowserIni.TCallBackCommand.cbckFileDownloadedEvent, odownloadItem.FullPath, 1, 0, 0);
			}
		}
		#endregion
	}
}
