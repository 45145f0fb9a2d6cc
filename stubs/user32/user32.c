/* Stand-in per user32.dll di Windows (Linux non l'ha): le sole funzioni che Browser.cs importa.
 * GetWindowLong/SetWindowLong tengono uno stile per handle di finestra; SetParent sposta davvero
 * la finestra X11 (l'handle di un Control in Mono) con XReparentWindow e restituisce il parent
 * che aveva. Compilato a 32 bit in libuser32.so, che Mono carica per "user32.dll". */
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

uintptr_t SetParent(uintptr_t child, uintptr_t parent)
{
	static void *lib, *dpy;
	if (!lib && !(lib = dlopen("libX11.so.6", RTLD_NOW))) return 0;
	if (!dpy && !(dpy = ((XOpenDisplayFn)dlsym(lib, "XOpenDisplay"))(0))) return 0;
	unsigned long root = 0, old = 0, *children = 0;
	unsigned int n = 0;
	if (!((XQueryTreeFn)dlsym(lib, "XQueryTree"))(dpy, child, &root, &old, &children, &n)) return 0;
	if (children) ((XFn)dlsym(lib, "XFree"))(children);
	((XReparentWindowFn)dlsym(lib, "XReparentWindow"))(dpy, child, parent, 0, 0);
	((XFn)dlsym(lib, "XFlush"))(dpy);
	return old;
}
