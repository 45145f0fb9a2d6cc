using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using CefSharp;
using CefSharp.WinForms;
using System.Collections.Generic;
using CalviDex.Schemes;

namespace CalviDex
{
	public class BrowserManager
	{
		#region Costanti di classe di controllo versione
		//path dove si trovano le risorse della lingua
		private const string ms_brwcef3_localespath = "Browserv2\\locales";

		//path cache del CEF3 control
		private const string ms_brwcef3_cachepath = "Browserv2\\cache";

		//path dove si trovano le risorse del CEF3 control
		private const string ms_brwcef3_resourcepath = "Browserv2";

		//file logs
		private const string ms_brwcef3_logfile = "LOGS\\Brwfile.log";

		//file subprocess
		private const string ms_brwcef3_subprocessname = "VTBrowserSubprocess";

		//path dove si trovano le informazioni di utente
		private const string ms_brwcef3_userdatapath = "Browserv2\\userdata";
		#endregion

		#region Dichiarazioni Globali
		//collection globale di browser
		private static Dictionary<int, Browser> obrowserlist                = new Dictionary<int, Browser>();

		//collection globale di risorse in memoria
		private static Dictionary<string, byte[]> oresourcelist             = new Dictionary<string, byte[]>();

		//variabile di classe che identifica l'handle assegnato alla istanza del browser
		private static int mi_brwcef3_handlebrowser                         = 0;
		#endregion

		#region Procedure e Funzioni Esterne
		//procedura che inizializza il browser
		public static int NtlzCalviDex(IntPtr pbrowserpath, int ilen, int ilogseverity, int icallbackfunc)
		{
			int li_return = -1;

			try
			{
				//1. individua il valore della stringa trasmesso dalla procedura esterna
				if (pbrowserpath != IntPtr.Zero && ilen > 0)
				{
					// The path is read as ANSI for exactly ilen bytes and is prefixed directly to
					// the subfolders, so it must end with a backslash.
					BrowserIni.ms_brwini_apppath = Marshal.PtrToStringAnsi(pbrowserpath, ilen);
				}

				//2. individua la log severity passata
				li_return = -2;
				// Only 0 to 4 or 99 are accepted; any other value leaves the previous severity.
				if ((ilogseverity > -1 && ilogseverity < 5) || ilogseverity == (int)LogSeverity.Disable)
				{
					BrowserIni.mi_brwini_browserlogseverity = ilogseverity;
				}

				//3. individua la funzione di callback esterna
				li_return = -3;
				// Zero leaves the existing callback in place rather than clearing it.
				if (icallbackfunc != 0)
				{
					BrowserIni.mi_brwini_callbackfunc = icallbackfunc;
				}

				//5. inizializza il controllo CEF3
				li_return = -5;
				// CEF can be initialized only once per process, so later calls skip all settings
				// and just return 0.
				if (!Cef.IsInitialized)
				{
					//forzatura per utilizzare la sola iniezione dei metodi per browser control
					CefSharpSettings.LegacyJavascriptBindingEnabled          = true;

					//dichiarazioni di variabili
					li_return = -6;
					CefSettings o_cef3browsersettings                        = new CefSettings();

					//settaggio del flag che disabilita l'utilizzo del direct3d/directwrite
					li_return = -7;
					// With no application path CEF starts on its default settings, without the
					// custom scheme.
					if (BrowserIni.ms_brwini_apppath != "")
					{
						//abilitazione se possibile delle ottimizzazioni durante il rendering
						o_cef3browsersettings.WindowlessRenderingEnabled     = true;
						o_cef3browsersettings.SetOffScreenRenderingBestPerformanceArgs();

						//setta la path globale delle cache del CEF3
						o_cef3browsersettings.CachePath                      = BrowserIni.ms_brwini_apppath + BrowserManager.ms_brwcef3_cachepath;

						//path dove sono salvate le risorse delle lingue
						o_cef3browsersettings.LocalesDirPath                 = BrowserIni.ms_brwini_apppath + BrowserManager.ms_brwcef3_localespath;

						//path di tutte le risorse
						o_cef3browsersettings.ResourcesDirPath               = BrowserIni.ms_brwini_apppath + BrowserManager.ms_brwcef3_resourcepath;

						//path dello sub process
						o_cef3browsersettings.BrowserSubprocessPath          = BrowserIni.ms_brwini_apppath + BrowserManager.ms_brwcef3_subprocessname;

						//path dei dati utente
						o_cef3browsersettings.UserDataPath                   = BrowserIni.ms_brwini_apppath + BrowserManager.ms_brwcef3_userdatapath;

						//lingua da utilizzare per l'interfaccia e il rendering del contenuto
						o_cef3browsersettings.Locale                         = "It";

						li_return = -9;

						//registra lo schema custom
						o_cef3browsersettings.RegisterScheme(new CefCustomScheme
						{
							//definisce il nome dello scheme
							SchemeName               = "x-tlink-resource",

							//definisce l'oggetto che gestisce lo schema handler
							SchemeHandlerFactory     = new BrowserCEF3SchemeHandlerFactory()
						});

						//definisce i comandi per il logging
						li_return = -10;
						try
						{
							// 99 is the switch that turns logging off; otherwise the stored
							// severity is cast straight to LogSeverity.
							if (ilogseverity == (int)LogSeverity.Disable)
							{
								o_cef3browsersettings.LogSeverity = LogSeverity.Disable;
							}
							else
							{
								o_cef3browsersettings.LogSeverity = (LogSeverity)BrowserIni.mi_brwini_browserlogseverity;
							}
						}
						catch
						{
							o_cef3browsersettings.LogSeverity = LogSeverity.Disable;
						}

						li_return = -11;
						o_cef3browsersettings.LogFile = BrowserIni.ms_brwini_apppath + BrowserManager.ms_brwcef3_logfile;

						//non consente di ignorare gli errori del certificato
						li_return = -12;
						o_cef3browsersettings.IgnoreCertificateErrors        = false;

						li_return = -13;
					}

					//inizialzza il controllo CEF3; se il motore non parte restituisce il codice del passo raggiunto
					if (!Cef.Initialize(o_cef3browsersettings))
					{
						return li_return;
					}
					li_return = -14;
				}
				li_return = 0;
			}
			catch
			{
			}
			return li_return;
		}

		//funzione che determina l'istanza di un nuovo browser
		public static int NwBrwsrCalviDex()
		{
			//dichiarazioni di variabili
			Browser o_newbrwcef3browser = null;
			
			//determina un nuovo handle interno per il browser
			BrowserManager.mi_brwcef3_handlebrowser++;
			int li_handlebrowser        = BrowserManager.mi_brwcef3_handlebrowser;

			try
			{
				//crea una nuova istanza del browser
				o_newbrwcef3browser = new Browser(BrowserIni.ms_brwini_apppath, li_handlebrowser);
			}
			catch
			{
				o_newbrwcef3browser = null;
			}
			if (o_newbrwcef3browser != null && li_handlebrowser != 0)
			{
				//inserisce il nuovo handle all'interno della collection
				BrowserManager.obrowserlist.Add(li_handlebrowser, o_newbrwcef3browser);

				//restituisce il nuovo handle ottenuto dal browser
				return li_handlebrowser;
			}
			return 0;
		}

		//procedura che aggancia l'url alla instanza del browser
		public static void NvgtCalviDex(int ibrowserhandle, IntPtr purl, int ilen)
		{
			if(!BrowserManager.obrowserlist.ContainsKey(ibrowserhandle))
			{
				return;
			}
			try
			{
				BrowserManager.obrowserlist[ibrowserhandle].StartNavigate(purl, ilen);
			}
			catch
			{
			}
		}

		//procedura che mostra o nasconde il controllo browser
		public static void StVsblCalviDex(int ibrowserhandle, int ivisible)
		{
			if(!BrowserManager.obrowserlist.ContainsKey(ibrowserhandle))
			{
				return;
			}
			try
			{
				//ridisegna la form
				BrowserManager.obrowserlist[ibrowserhandle].SetBrowserVisible(ivisible != 0);
			}
			catch
			{
			}
		}

		//procedura che setta il livello di zoom del browser
		public static void StZmLvlCalviDex(int ibrowserhandle, double fzoomlevel)
		{
			if(!BrowserManager.obrowserlist.ContainsKey(ibrowserhandle))
			{
				return;
			}
			try
			{
				BrowserManager.obrowserlist[ibrowserhandle].SetBrowserZoomLevel(fzoomlevel);
			}
			catch
			{
			}
		}
		
		//procedura che determina il passaggio di focus al controllo browser
		public static void StFcsCalviDex(int ibrowserhandle)
		{
			if(!BrowserManager.obrowserlist.ContainsKey(ibrowserhandle))
			{
				return;
			}
			try
			{
				BrowserManager.obrowserlist[ibrowserhandle].SetBrowserFocus();
			}
			catch
			{
			}
		}

		//funzione che determina se il controllo browser puo ricevere il focus
		public static int CnFcsCalviDex(int ibrowserhandle)
		{
			if(!BrowserManager.obrowserlist.ContainsKey(ibrowserhandle))
			{
				return 0;
			}
			try
			{
				return BrowserManager.obrowserlist[ibrowserhandle].CanBrowserFocus();
			}
			catch
			{
				return 0;
			}
		}

		//procedura che determina lo stop del caricamento dell'url
		public static void StpLdCalviDex(int ibrowserhandle)
		{
			if(!BrowserManager.obrowserlist.ContainsKey(ibrowserhandle))
			{
				return;
			}
			try
			{
				BrowserManager.obrowserlist[ibrowserhandle].BrowserStopLoad();
			}
			catch
			{
			}
		}
		//procedura che determina il reload dell'url
		public static void RLdCalviDex(int ibrowserhandle)
		{	
			if(!BrowserManager.obrowserlist.ContainsKey(ibrowserhandle))
			{
				return;
			}
			try
			{
				BrowserManager.obrowserlist[ibrowserhandle].BrowserReLoad();
			}
			catch
			{
			}
		}

		//procedura che determina il go back del browser
		public static void GBckCalviDex(int ibrowserhandle)
		{	
			if(!BrowserManager.obrowserlist.ContainsKey(ibrowserhandle))
			{
				return;
			}
			try
			{
				BrowserManager.obrowserlist[ibrowserhandle].BrowserGoBack();
			}
			catch
			{
			}
		}

		//procedura che determina il go fwd del browser
		public static void GFrwrdCalviDex(int ibrowserhandle)
		{	
			if(!BrowserManager.obrowserlist.ContainsKey(ibrowserhandle))
			{
				return;
			}
			try
			{
				BrowserManager.obrowserlist[ibrowserhandle].BrowserGoForward();
			}
			catch
			{
			}
		}

		//procedura che determina la stampa della pagina
		public static void PrntCalviDex(int ibrowserhandle)
		{	
			if(!BrowserManager.obrowserlist.ContainsKey(ibrowserhandle))
			{
				return;
			}
			try
			{
				BrowserManager.obrowserlist[ibrowserhandle].BrowserPrint();
			}
			catch
			{
			}
		}

		//procedura che determina l'esistenza di una pagina aperta correntemente
		public static int HsDcmntCalviDex(int ibrowserhandle)
		{
			if(!BrowserManager.obrowserlist.ContainsKey(ibrowserhandle))
			{
				return 0;
			}
			try
			{
				return BrowserManager.obrowserlist[ibrowserhandle].BrowserHasDocument();
			}
			catch
			{
				return 0;
			}
		}

		//procedura che estrae l'url della jpagina correntemente aperta se esiste
		public static int GtMnRlCalviDex(int ibrowserhandle, IntPtr purl, int ilen)
		{
			if(!BrowserManager.obrowserlist.ContainsKey(ibrowserhandle))
			{
				return 0;
			}
			
			//dichiarazioni di variabili
			string ls_temp      = BrowserManager.obrowserlist[ibrowserhandle].BrowserGetMainFrameUrl();
			// ilen must leave room for the terminating zero; an empty URL also returns 0.
			if (ls_temp.Length + 1 > ilen || ls_temp.Length == 0)
			{
				return 0;
			}
			int    li_lengthreal = 0;
			IntPtr p_tempzero    = IntPtr.Zero;
			try
			{
				//alloca la memoria nello spazio non gestito
				p_tempzero        = Marshal.StringToHGlobalAnsi(ls_temp);

				//copia la stringa dall'area non gestita ad una array di appoggio
				byte[] larr_url   = new byte[ls_temp.Length + 1];
				// Only the characters are copied, so the last array byte stays zero and serves as
				// the terminator written to the caller.
				Marshal.Copy(p_tempzero, larr_url, 0, ls_temp.Length);

				//copia la stringa all'interno dello spazio trasmesso dal chiamante
				Marshal.Copy(larr_url, 0, purl, larr_url.Length);
				li_lengthreal        = ls_temp.Length;
			}
			catch
			{
				return 0;
			}
			finally
			{
				// FreeHGlobal on IntPtr.Zero does nothing, so this is fine when allocation failed.
				Marshal.FreeHGlobal(p_tempzero);
			}
			//restituisce il valore
			return li_lengthreal;
		}

		//procedura che visualizza in mondo modale le Dev Tools
		public static void ShwDvTlsCalviDex(int ibrowserhandle)
		{
			if(!BrowserManager.obrowserlist.ContainsKey(ibrowserhandle))
			{
				return;
			}
			try
			{
				BrowserManager.obrowserlist[ibrowserhandle].BrowserShowDevTools();
			}
			catch
			{
			}
		}

		//procedura che estrae il sorgente dalla frame main source
		public static void GtMnFrmSrcCalviDex(int ibrowserhandle)
		{
			if (BrowserManager.obrowserlist.ContainsKey(ibrowserhandle))
			{
				try
				{
					BrowserManager.obrowserlist[ibrowserhandle].BrowserGetMainFrameSource();
				}
				catch
				{
				}
			}
		}

		//procedura che esegue lo javascript dentro il browser
		public static void XctJvscrptCalviDex(int ibrowserhandle, IntPtr pjavascript, int ijslen)
		{
			if(!BrowserManager.obrowserlist.ContainsKey(ibrowserhandle))
			{
				return;
			}
			try
			{
				BrowserManager.obrowserlist[ibrowserhandle].BrowserExecuteJavaScript(pjavascript, ijslen);
			}
			catch
			{
			}
		}

		//procedura che esegue il caricamento di una stringa
		public static void LdStrngCalviDex(int ibrowserhandle, IntPtr phtml, int ilen)
		{
			if(!BrowserManager.obrowserlist.ContainsKey(ibrowserhandle))
			{
				return;
			}
			try
			{
				BrowserManager.obrowserlist[ibrowserhandle].BrowserLoadString(phtml, ilen);
			}
			catch
			{
			}
		}

		//procedura che imposta la modalita modale del browser
		public static void StShwMdlMdCalviDex(int ibrowserhandle)
		{
			if(!BrowserManager.obrowserlist.ContainsKey(ibrowserhandle))
			{
				return;
			}
			try
			{
				BrowserManager.obrowserlist[ibrowserhandle].BrowserSetShowModalMode();
			}
			catch
			{
			}
		}

		//procedura che esegue il ridimensionamento del browser
		public static void StFrmBndsCalviDex(int ibrowserhandle, int ileft, int itop, int iwidth, int iheight)
		{
			if(!BrowserManager.obrowserlist.ContainsKey(ibrowserhandle))
			{
				return;
			}
			try
			{
				BrowserManager.obrowserlist[ibrowserhandle].BrowserResizeForm(ileft, itop, iwidth, iheight);
			}
			catch
			{
			}
		}

		//procedura che esegue il setup del controllo parent del browser
		public static void StFrmPrntCalviDex(int ibrowserhandle, IntPtr icontrolhandle)
		{
			if (icontrolhandle == IntPtr.Zero)
			{
				return;
			}
			if(!BrowserManager.obrowserlist.ContainsKey(ibrowserhandle))
			{
				return;
			}
			try
			{
				BrowserManager.obrowserlist[ibrowserhandle].BrowserSetParent(icontrolhandle);
			}
			catch
			{
			}
		}

		//procedura che esegue il reset del controllo browser
		public static void RstFrmPrntCalviDex(int ibrowserhandle)
		{
			if(!BrowserManager.obrowserlist.ContainsKey(ibrowserhandle))
			{
				return;
			}
			try
			{
				BrowserManager.obrowserlist[ibrowserhandle].BrowserResetParent();
			}
			catch
			{
			}
		}

		//procedura che esegue la procedura di chiusura del browser
		public static void DstryCalviDex(int ibrowserhandle)
		{
			if(!BrowserManager.obrowserlist.ContainsKey(ibrowserhandle))
			{
				return;
			}
			try
			{
				// The entry is removed only if closing did not throw.
				BrowserManager.obrowserlist[ibrowserhandle].BrowserCloseBrowser();
				BrowserManager.obrowserlist.Remove(ibrowserhandle);
			}
			catch
			{
			}
		}

		//procedura che permette il caricamento delle risorse interne al browser
		public static void DdRsrcCalviDex(IntPtr presname, int ilenresname, IntPtr pbuff, int ilenbuff)
		{
			//converte il nome della risorsa in una stringa ANSI
			string ls_resourcename = Marshal.PtrToStringAnsi(presname, ilenresname).ToLower();

			//controlla se la risorsa è gia stata caricata in locale
			if (BrowserManager.oresourcelist.ContainsKey(ls_resourcename))
			{
				// The first buffer loaded under a name is kept; a later one with the same name is
				// ignored.
				return;
			}
			try
			{
				//dichiarazioni di variabili
				byte[] larr_buff = new byte[ilenbuff];

				//copia la stringa all'interno del buffer di appoggio
				Marshal.Copy(pbuff, larr_buff, 0, ilenbuff);

				//aggiunge la risorsa alla collection temporanea
				BrowserManager.oresourcelist.Add(ls_resourcename, larr_buff);
			}
			catch
			{
			}
		}

		//funzione richiamata dalla request handle del tipo x-tlink-resource
		public static byte[] GetResourceByteArrayByResourceName(string sresname)
		{
			if (!BrowserManager.oresourcelist.ContainsKey(sresname))
			{
				// An unknown name yields an empty array, which the scheme handler turns into a
				// 404.
				return new byte[0];
			}
			try
			{
				return BrowserManager.oresourcelist[sresname];
			}
			catch
			{
				return new byte[0];
			}
		}

		//procedura di chiusura del cef3 control
		public static void NNtlzCalviDex()
		{
			try
			{
				//azzera la funzione di callback esterna
				BrowserIni.mi_brwini_callbackfunc    = 0;

				//procedura di chiusura
				if (Cef.IsInitialized)
				{
					Cef.Shutdown();
				}
			}
			catch
			{
			}
		}
		#endregion
	}
}
