/* La callback dell'host nativo, la parte che l'host scrive in C: riceve TAG_BRWCALLBACK per valore,
 * come il puntatore passato a NtlzCalviDex richiede, e lo inoltra alla funzione registrata dal
 * programma (l'esempio o i test) con SetHostForward. Compilata a 32 bit in libhostcallback.so. */
typedef struct { int browserid, cmd, param1, param2, param3; } TAG_BRWCALLBACK;
typedef int (*ForwardFn)(int, int, int, int, int);

static ForwardFn mo_forward;

void SetHostForward(ForwardFn oforward) { mo_forward = oforward; }

int HostCallback(TAG_BRWCALLBACK tag)
{
	return mo_forward ? mo_forward(tag.browserid, tag.cmd, tag.param1, tag.param2, tag.param3) : 0;
}

void *GetHostCallback(void) { return (void *)HostCallback; }
