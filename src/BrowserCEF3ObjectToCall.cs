/*
 * Exposes domReady to page JavaScript through the cef3browser object; calling it sends the owning
 * panel a cbckDocumentReady callback with no payload.
 */
namespace CalviDex {
    public class BrowserCEF3ObjectToCall {
        private BrowserCEF3 mo_objcaller_browser = null;
        public BrowserCEF3ObjectToCall(BrowserCEF3 obrowser) {
            mo_objcaller_browser = obrowser;
        }
        // this function name must be lowercase
        public void domReady() {
            if (mo_objcaller_browser != null) {
                mo_objcaller_browser.RunCallBack(BrowserIni.TCallBackCommand.cbckDocumentReady, "", 0, 0, 0);
            }
        }
    }
}
