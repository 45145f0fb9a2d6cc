/* Stand-in per user32.dll di Windows (Linux non l'ha): le sole funzioni che Browser.cs importa.
 * GetWindowLong/SetWindowLong tengono uno stile per handle di finestra; SetParent sposta davvero,
 * con XReparentWindow, il parent X11 dell'handle (in Mono l'handle di un Control e la finestra
 * interna, dentro una finestra esterna che Mono muove e ridimensiona) nel nuovo parent, e
 * restituisce il parent che quella finestra esterna aveva. Compilato a 32 bit in libuser32.so,
 * che Mono carica per "user32.dll". */
#include <dlfcn.h>
#include <stdint.h>

#define MAX_WINDOWS 256

static uintptr_t ma_hwnd[MAX_WINDOWS];
static uint32_t ma_style[MAX_WINDOWS];
static int mi_count = 0;

static int FindWindowSlot(uintptr_t hwnd, int add)
{
	for (int i = 0; i < mi_count; i++)
		if (ma_hwnd[i] == hwnd) return i;
	if (!add || mi_count == MAX_WINDOWS) return -1;
	ma_hwnd[mi_count] = hwnd;
	ma_style[mi_count] = 0;
	return mi_count++;
}

uint32_t GetWindowLong(uintptr_t hwnd, int index)
{
	int i = FindWindowSlot(hwnd, 0);
	return i < 0 ? 0 : ma_style[i];
}

uint32_t SetWindowLong(uintptr_t hwnd, int index, uint32_t value)
{
	int i = FindWindowSlot(hwnd, 1);
	if (i < 0) return 0;
	uint32_t old = ma_style[i];
	ma_style[i] = value;
	return old;
}

/* funzioni di libX11, aperta a runtime: nessun header richiesto */
typedef void *(*XOpenDisplayFn)(const char *);
typedef int (*XReparentWindowFn)(void *, unsigned long, unsigned long, int, int);
typedef int (*XQueryTreeFn)(void *, unsigned long, unsigned long *, unsigned long *, unsigned long **, unsigned int *);
typedef int (*XFn)(void *);

static void *mo_lib, *mo_dpy;

/* il parent X11 di una finestra, 0 se non si puo leggere */
static unsigned long ParentOf(unsigned long window)
{
	unsigned long root = 0, parent = 0, *children = 0;
	unsigned int n = 0;
	if (!((XQueryTreeFn)dlsym(mo_lib, "XQueryTree"))(mo_dpy, window, &root, &parent, &children, &n)) return 0;
	if (children) ((XFn)dlsym(mo_lib, "XFree"))(children);
	return parent;
}

uintptr_t SetParent(uintptr_t child, uintptr_t parent)
{
	if (!mo_lib && !(mo_lib = dlopen("libX11.so.6", RTLD_NOW))) return 0;
	if (!mo_dpy && !(mo_dpy = ((XOpenDisplayFn)dlsym(mo_lib, "XOpenDisplay"))(0))) return 0;
	unsigned long outer = ParentOf(child), old = outer ? ParentOf(outer) : 0;
	if (!old) return 0;
	((XReparentWindowFn)dlsym(mo_lib, "XReparentWindow"))(mo_dpy, outer, parent, 0, 0);
	((XFn)dlsym(mo_lib, "XFlush"))(mo_dpy);
	return old;
}
