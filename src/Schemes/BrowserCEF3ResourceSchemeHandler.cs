using System;
using System.IO;
using CefSharp;
using System.Runtime.InteropServices;

namespace CalviDex.Schemes
{
	//classe che implementa la gestione del recupero di una risorsa di tipo x-tlink-resource://nomerisorsa
	public class BrowserCEF3ResourceSchemeHandler : IResourceHandler
	{
		#region Dichiarazioni Globali
		//dichiarazioni di variabili di classe
		private byte[] moarr_ressheme_buffer = new byte[0];
		/// <summary>
		/// The MIME type is text/html unless the URL gives one after '|'.
		/// </summary>
		private string ms_ressheme_mimetype  = "text/html";
		private string ms_ressheme_resourcename = "";

		private int mi_ressheme_readoffset = 0;
		#endregion

		#region Procedure Esterne
		//procedura che restituisce il buffer della risorsa richiesta
		[DllImport("VtUility", EntryPoint = "GtRsrcBNmVtUtility", CallingConvention = CallingConvention.StdCall)]
		public static extern int GtRsrcBNmVtUtility(IntPtr presourcename, IntPtr pbuff, int ilenbuff);
		#endregion

		#region Procedure di Gestione Interna
		//procedura che permette l'estrazione del resource stream da un risorsa nascosta all'interno
		//del file eseguibile come risorsa
		private void GetResourceStreamByResourceName(string sresname)
		{
			//estrae la risorsa tramite la procedura globale
			moarr_ressheme_buffer = BrowserManager.GetResourceByteArrayByResourceName(sresname);
		}
		#endregion

		#region Implementazione IResourceHandler
		//procedura di cancellazione del processo in esecuzione
		public void Cancel()
		{
		}

		//!!!DEPRECATO DA CEF3/SHARP!!! procedura di abilitazione o meno della raccolta dei cookies
		public bool CanGetCookie(Cookie cookie)
		{
			return false;
		}

		//!!!DEPRECATO DA CEF3/SHARP!!! procedura di abilitazione o meno della creazione dei cookies
		public bool CanSetCookie(Cookie cookie)
		{
			return false;
		}

		//procedura di disposizione dell'oggetto all'interno del gestore
		public void Dispose()
		{
			//procedura di disposizione dell'array
			moarr_ressheme_buffer = null;
		}

		//procedura di ottenimento degli headers nel response
		public void GetResponseHeaders(IResponse oresponse, out long iresponselength, out string sredirecturl)
		{
			sredirecturl                         = null;

			// A read-only response gets 404 even when the buffer was loaded.
			if (!oresponse.IsReadOnly)
			{
				//setta il tipo mime data da segnalare alla conclusione del response
				oresponse.MimeType               = ms_ressheme_mimetype;

				//quando il buffer e nella forma corretta segnala la positività del response
				if (moarr_ressheme_buffer.Length > 0)
				{
					oresponse.StatusCode         = 200;
					oresponse.StatusText         = "OK";

					//restituisce la lunghezza della response alla procedura chiamante
					iresponselength              = moarr_ressheme_buffer.Length;
				}
				else
				{
					//segnala lo stato di risposta corretto
					oresponse.StatusCode         = 404;
					oresponse.StatusText         = "Not found";

					//restituisce la lunghezza della response alla procedura chiamante
					iresponselength              = -1;
				}
			}
			else
			{
				//segnala lo stato di risposta corretto
				oresponse.StatusCode             = 404;
				oresponse.StatusText             = "Read only";

				//restituisce la lunghezza della response alla procedura chiamante
				iresponselength                  = -1;
			}
		}

		//procedura di processamento della richiesta, che consente il caricamento della risorsa immediatamente
		public bool ProcessRequest(IRequest orequest, ICallback ocallback)
		{	
			//1. controlla se lo schema è quello dell'applicativo VtBrowser
			string           ls_schemename     = "x-tlink-resource";

			//decodifica lo unicode url
			string           ls_request        = System.Uri.UnescapeDataString(orequest.Url);
			// Substring throws if the URL is shorter than the scheme name.
			if (!ls_request.Substring(0, ls_schemename.Length).Equals(ls_schemename))
			{
				return false;
			}

			//2. recupero delle informazioni dalla coda dell'url
			string[] larr_tmp   = ls_request.Substring(ls_schemename.Length + 1).Split('|');
			int li_countitems   = 0;
			foreach (string s_tmp in larr_tmp)
			{
				switch (li_countitems)
				{
					case 0: //controlla se e stato trasmesso il nome della risorsa
						//controlla se la risorsa e trasmessa con doppio simbolo uguale
						if (s_tmp.StartsWith("//"))
						{
							ms_ressheme_resourcename = s_tmp.Substring(2);
						}
						else
						{
							ms_ressheme_resourcename = s_tmp;
						}
						break;
					case 1: //controlla si è sato trasmesso il mimetype della risorsa
						ms_ressheme_mimetype     = s_tmp;
						break;
				}
				li_countitems++;
			}

			//3. carica la risorsa
			if (ms_ressheme_resourcename.Length > 0)
			{
				try
				{
					GetResourceStreamByResourceName(ms_ressheme_resourcename);
				}
				catch (Exception)
				{
					moarr_ressheme_buffer = new byte[0];
				}
			}

			//5. processa le azioni esplicite di resource handler
			if(ocallback != null && moarr_ressheme_buffer.Length != 0)
			{
				ocallback.Continue();
			}

			//6. Restituisce il valore finale di processamento
			return (moarr_ressheme_buffer.Length != 0);
		}

		//procedura di processamento della richiesta
		public bool ReadResponse(Stream odataout, out int ibytesread, ICallback ocallback)
		{
			ibytesread                           = 0;

			try
			{
				//procedura di trasferimento del buffer nel Stream
				if (moarr_ressheme_buffer.Length != 0)
				{
					// The write size is bounded by the output stream's length and by the bytes
					// still unread.
					int li_length                = (int)odataout.Length;
					int li_leftbytes             = moarr_ressheme_buffer.Length - mi_ressheme_readoffset;

					if (li_length > li_leftbytes)
					{
						li_length                = li_leftbytes;
					}
					odataout.Write(moarr_ressheme_buffer, mi_ressheme_readoffset, li_length);

					//controlla l'offset di lettura
					mi_ressheme_readoffset      += li_length;

					ibytesread = li_length;
				}
			}
			catch
			{
				ibytesread = 0;
			}
			// Returning false once all bytes are sent tells CEF the response is finished.
			return ibytesread > 0;
		}
		#endregion
	}
}
