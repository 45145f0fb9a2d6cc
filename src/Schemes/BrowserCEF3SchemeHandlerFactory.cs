using CefSharp;

namespace CalviDex.Schemes
{
	public class BrowserCEF3SchemeHandlerFactory : ISchemeHandlerFactory
	{
		//procedura di gestione dello scheme personalizzato
		public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
		{
			//verifica che lo scheme sia quello fornito dall'applicativo VtBrowser
			if (schemeName == "x-tlink-resource")
			{
				return new BrowserCEF3ResourceSchemeHandler();
			}
			return null;
		}
	}
}
