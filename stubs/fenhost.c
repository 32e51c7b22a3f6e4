/* Stand-in for the parts of user32, gdi32, kernel32, dwmapi and winmm that Fenteria calls, on the X display.
 * Mono reaches it through the <dllmap> entries of Fenteria.exe.config. Handles are plain pointers into this
 * library (DCs, bitmaps, hooks) or X window ids (HWND = Form.Handle, the X client window under Mono).
 * Messages to a window are posted as the ClientMessage "_SWF_PostMessageAtom" that Mono's X11 driver turns
 * into a WndProc call. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/shape.h>
#include <X11/extensions/Xfixes.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int BOOL;
typedef struct { int x, y; } POINT;
typedef struct { int w, h; uint32_t *bits; } Bitmap;
typedef struct { Bitmap *sel; } DC;
typedef struct {
	uint32_t size; int32_t width, height; uint16_t planes, bitcount;
	uint32_t compression, sizeimage; int32_t xppm, yppm; uint32_t clrused, clrimportant;
} BITMAPINFOHEADER;
typedef struct { int size, flags; void *cursor; POINT pt; } CURSORINFO;
typedef struct { BOOL icon; int xhot, yhot; void *mask, *color; } ICONINFO;
typedef struct { void *hwnd; unsigned msg; intptr_t wparam, lparam; unsigned time; POINT pt; } MSG;
typedef struct { POINT pt; uint32_t data, flags, time; uintptr_t extra; } MSLLHOOKSTRUCT;
typedef intptr_t (*HOOKPROC)(int code, intptr_t wparam, intptr_t lparam);

static Display *dpy;
static Window root;
static Atom post_atom;
static pthread_once_t once = PTHREAD_ONCE_INIT;

static void open_display(void)
{
	XInitThreads();
	dpy = XOpenDisplay(NULL);
	if (!dpy) return;
	root = DefaultRootWindow(dpy);
	post_atom = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
}

static Display *display(void)
{
	pthread_once(&once, open_display);
	return dpy;
}

static unsigned now_ms(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return (unsigned)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}

/* ---- messages and window helpers ---- */

static void post(Display *d, Window to, long hwnd, long msg, long w, long l)
{
	XEvent ev = {0};
	ev.xclient.type = ClientMessage;
	ev.xclient.window = to;
	ev.xclient.message_type = post_atom;
	ev.xclient.format = 32;
	ev.xclient.data.l[0] = hwnd;
	ev.xclient.data.l[1] = msg;
	ev.xclient.data.l[2] = w;
	ev.xclient.data.l[3] = l;
	XSendEvent(d, to, False, NoEventMask, &ev);
	XFlush(d);
}

BOOL PostMessage(void *hwnd, int msg, intptr_t w, intptr_t l)
{
	Window r, p, *top, *kids;
	unsigned ntop, nkids;
	if (!display()) return 0;
	if ((uintptr_t)hwnd != 0xFFFF) {
		post(dpy, (Window)hwnd, (long)hwnd, msg, w, l);
		return 1;
	}
	/* HWND_BROADCAST: every window one level below a top-level window, which is where Mono keeps a
	 * form's client window; other programs ignore the unknown message type. */
	if (!XQueryTree(dpy, root, &r, &p, &top, &ntop)) return 0;
	for (unsigned i = 0; i < ntop; i++)
		if (XQueryTree(dpy, top[i], &r, &p, &kids, &nkids)) {
			for (unsigned j = 0; j < nkids; j++) post(dpy, kids[j], (long)kids[j], msg, w, l);
			if (kids) XFree(kids);
		}
	if (top) XFree(top);
	return 1;
}

intptr_t SendMessage(void *hwnd, int msg, intptr_t w, intptr_t l)
{
	/* Only caller: WM_NCLBUTTONDOWN/HTCAPTION to drag the title bar, which needs a window manager. */
	return 0;
}

BOOL ReleaseCapture(void) { return 1; }

/* Mono's HICONs belong to libgdiplus and are freed by Icon.Dispose. */
BOOL DestroyIcon(void *icon) { return 1; }

/* Rounded corners and dark title bars have no X equivalent; S_OK as for an attribute that applies. */
int DwmSetWindowAttribute(void *hwnd, int attr, void *value, int size) { return 0; }

int RegisterWindowMessage(const uint16_t *name)
{
	/* The same name gives the same id in every process, in the 0xC000..0xFFFF range. */
	uint32_t h = 2166136261u;
	for (; *name; name++) h = (h ^ *name) * 16777619u;
	return 0xC000 + (int)(h % 0x4000);
}

void *WindowFromPoint(POINT pt)
{
	Window w, child;
	int x, y;
	if (!display()) return 0;
	/* Deepest window under the point; windows with an empty input shape are passed through. */
	for (w = root; XTranslateCoordinates(dpy, root, w, pt.x, pt.y, &x, &y, &child) && child; w = child) ;
	return w == root ? 0 : (void *)w;
}

void *GetModuleHandle(const uint16_t *name) { return dlopen(NULL, RTLD_LAZY); }

/* ---- GDI: DCs, DIB sections and the screen ---- */

static uint32_t stock_pixel;
static Bitmap stock_bitmap = {1, 1, &stock_pixel};
static DC screen_dc;

void *GetDC(void *hwnd) { return display() ? &screen_dc : 0; }
int ReleaseDC(void *hwnd, void *hdc) { return 1; }

void *CreateCompatibleDC(void *hdc)
{
	DC *dc = calloc(1, sizeof *dc);
	dc->sel = &stock_bitmap;
	return dc;
}

BOOL DeleteDC(void *hdc)
{
	if (hdc && hdc != &screen_dc) free(hdc);
	return hdc != 0;
}

void *CreateDIBSection(void *hdc, const BITMAPINFOHEADER *bi, unsigned usage, void **bits, void *section, unsigned offset)
{
	/* 32 bpp BI_RGB only, laid out top-down as the callers ask with a negative height. */
	Bitmap *b;
	*bits = 0;
	if (bi->bitcount != 32 || bi->compression != 0 || bi->width <= 0 || bi->height == 0) return 0;
	b = malloc(sizeof *b);
	b->w = bi->width;
	b->h = abs(bi->height);
	b->bits = calloc((size_t)b->w * b->h, 4);
	*bits = b->bits;
	return b;
}

void *SelectObject(void *hdc, void *obj)
{
	DC *dc = hdc;
	Bitmap *old = dc->sel;
	dc->sel = obj;
	return old;
}

BOOL DeleteObject(void *obj)
{
	Bitmap *b = obj;
	if (!b || b == &stock_bitmap) return 0;
	free(b->bits);
	free(b);
	return 1;
}

BOOL GdiFlush(void) { return 1; }

int SetStretchBltMode(void *hdc, int mode) { return 3; /* COLORONCOLOR, the only mode drawn */ }

BOOL SetBrushOrgEx(void *hdc, int x, int y, POINT *prev)
{
	if (prev) prev->x = prev->y = 0;
	return 1;
}

BOOL PatBlt(void *hdc, int x, int y, int w, int h, uint32_t rop)
{
	Bitmap *b = ((DC *)hdc)->sel;
	if (rop != 0x42) return 0; /* BLACKNESS */
	for (int j = y < 0 ? 0 : y; j < y + h && j < b->h; j++)
		for (int i = x < 0 ? 0 : x; i < x + w && i < b->w; i++) b->bits[(size_t)j * b->w + i] = 0;
	return 1;
}

/* Screen → memory DC, nearest pixel. Only the part of the source on the X screen is read; the rest of the
 * destination is left as it is, as GDI does for areas outside every monitor. */
BOOL StretchBlt(void *hdst, int x, int y, int w, int h, void *hsrc, int sx, int sy, int sw, int sh, uint32_t rop)
{
	Bitmap *b = ((DC *)hdst)->sel;
	int x0, y0, x1, y1, *cols;
	XImage *img;
	if (hsrc != &screen_dc || rop != 0x00CC0020 || w <= 0 || h <= 0 || sw <= 0 || sh <= 0) return 0;
	x0 = sx < 0 ? 0 : sx;
	y0 = sy < 0 ? 0 : sy;
	x1 = sx + sw < DisplayWidth(dpy, DefaultScreen(dpy)) ? sx + sw : DisplayWidth(dpy, DefaultScreen(dpy));
	y1 = sy + sh < DisplayHeight(dpy, DefaultScreen(dpy)) ? sy + sh : DisplayHeight(dpy, DefaultScreen(dpy));
	if (x0 >= x1 || y0 >= y1) return 1;
	img = XGetImage(dpy, root, x0, y0, x1 - x0, y1 - y0, AllPlanes, ZPixmap);
	if (!img) return 0;
	if (img->bits_per_pixel != 32) { XDestroyImage(img); return 0; }
	cols = malloc(w * sizeof *cols);
	for (int i = 0; i < w; i++) cols[i] = sx + (int)(((2LL * i + 1) * sw) / (2LL * w)) - x0;
	for (int j = 0; j < h; j++) {
		int yy = sy + (int)(((2LL * j + 1) * sh) / (2LL * h)) - y0;
		if (y + j < 0 || y + j >= b->h || yy < 0 || yy >= y1 - y0) continue;
		uint32_t *src = (uint32_t *)(img->data + (size_t)yy * img->bytes_per_line);
		uint32_t *dst = b->bits + (size_t)(y + j) * b->w;
		for (int i = 0; i < w; i++)
			if (x + i >= 0 && x + i < b->w && cols[i] >= 0 && cols[i] < x1 - x0) dst[x + i] = src[cols[i]] & 0xFFFFFF;
	}
	free(cols);
	XDestroyImage(img);
	return 1;
}

BOOL BitBlt(void *hdst, int x, int y, int w, int h, void *hsrc, int sx, int sy, uint32_t rop)
{
	return StretchBlt(hdst, x, y, w, h, hsrc, sx, sy, w, h, rop);
}

unsigned timeBeginPeriod(unsigned period) { return 0; }
unsigned timeEndPeriod(unsigned period) { return 0; }

/* ---- the cursor, from XFixes ---- */

BOOL GetCursorInfo(CURSORINFO *ci)
{
	Window r, c;
	int wx, wy;
	unsigned mask;
	if (!display() || !XQueryPointer(dpy, root, &r, &c, &ci->pt.x, &ci->pt.y, &wx, &wy, &mask)) return 0;
	ci->flags = 1; /* CURSOR_SHOWING */
	ci->cursor = (void *)1; /* the current X cursor; DrawIconEx reads its image */
	return 1;
}

BOOL GetIconInfo(void *cursor, ICONINFO *ii)
{
	XFixesCursorImage *img = XFixesGetCursorImage(display());
	if (!img) return 0;
	ii->icon = 0;
	ii->xhot = img->xhot;
	ii->yhot = img->yhot;
	ii->mask = ii->color = 0;
	XFree(img);
	return 1;
}

int GetSystemMetrics(int index)
{
	XFixesCursorImage *img;
	int v;
	if ((index != 13 && index != 14) || !(img = XFixesGetCursorImage(display()))) return 0;
	v = index == 13 ? img->width : img->height; /* SM_CXCURSOR, SM_CYCURSOR */
	XFree(img);
	return v;
}

BOOL DrawIconEx(void *hdc, int x, int y, void *icon, int cw, int ch, unsigned step, void *brush, unsigned flags)
{
	Bitmap *b = ((DC *)hdc)->sel;
	XFixesCursorImage *img = XFixesGetCursorImage(display());
	if (!img) return 0;
	if (cw <= 0) cw = img->width;
	if (ch <= 0) ch = img->height;
	for (int j = 0; j < ch; j++) {
		if (y + j < 0 || y + j >= b->h) continue;
		for (int i = 0; i < cw; i++) {
			if (x + i < 0 || x + i >= b->w) continue;
			/* premultiplied ARGB over the frame */
			uint32_t s = (uint32_t)img->pixels[(j * img->height / ch) * img->width + i * img->width / cw];
			uint32_t *d = &b->bits[(size_t)(y + j) * b->w + x + i], a = s >> 24, out = 0;
			for (int sh = 0; sh < 24; sh += 8)
				out |= ((((s >> sh) & 255) + ((*d >> sh) & 255) * (255 - a) / 255) & 255) << sh;
			*d = out | (*d & 0xFF000000);
		}
	}
	XFree(img);
	return 1;
}

/* ---- overlay windows: extended styles and layered windows as X shapes ---- */

#define WS_EX_TRANSPARENT 0x20
static struct { Window w; int exstyle; } styles[64];

static int *style_slot(Window w)
{
	for (int i = 0; i < 64; i++)
		if (styles[i].w == w || !styles[i].w) { styles[i].w = w; return &styles[i].exstyle; }
	return &styles[63].exstyle;
}

/* The same shape on the window and on its parent, which is Mono's outer window of a form. */
static void set_shape(Window w, int kind, XRectangle *r, int n)
{
	Window rt, parent, *kids;
	unsigned nk;
	XShapeCombineRectangles(dpy, w, kind, 0, 0, r, n, ShapeSet, Unsorted);
	if (XQueryTree(dpy, w, &rt, &parent, &kids, &nk)) {
		if (kids) XFree(kids);
		if (parent != rt) XShapeCombineRectangles(dpy, parent, kind, 0, 0, r, n, ShapeSet, Unsorted);
	}
	XFlush(dpy);
}

int GetWindowLong(void *hwnd, int index)
{
	return index == -20 ? *style_slot((Window)hwnd) : 0;
}

int SetWindowLong(void *hwnd, int index, int value)
{
	int *slot, old;
	if (index != -20 || !display()) return 0;
	slot = style_slot((Window)hwnd);
	old = *slot;
	*slot = value;
	/* Click-through: no input region, so the pointer reaches the windows below. */
	if (value & WS_EX_TRANSPARENT) set_shape((Window)hwnd, ShapeInput, NULL, 0);
	return old;
}

BOOL SetLayeredWindowAttributes(void *hwnd, uint32_t key, uint8_t alpha, uint32_t flags) { return 1; }

/* X has no capture exclusion; the frame windows lie outside the captured area anyway. */
BOOL SetWindowDisplayAffinity(void *hwnd, uint32_t affinity) { return 1; }

/* Without a compositor the per-pixel alpha cannot be blended: the window shows black (a child window the X server
 * fills, which Mono does not paint over) through a shape of lines, an ordered dither over 16 rows that keeps a pixel of
 * alpha a on a share a/255 of the rows: 50 % dim blackens every second line, and the hole (alpha 0) shows the screen.
 * Whole lines keep the shape to a few rectangles, so the windows below get few Expose events. */
BOOL UpdateLayeredWindow(void *hwnd, void *hdst, POINT *pdst, void *psize, void *hsrc, POINT *psrc,
                         uint32_t key, void *blend, uint32_t flags)
{
	static const int order[16] = {0, 8, 4, 12, 2, 10, 6, 14, 1, 9, 5, 13, 3, 11, 7, 15};
	static struct { Window w, black; } blacks[8];
	Bitmap *b = hsrc ? ((DC *)hsrc)->sel : 0;
	Window w = (Window)hwnd, rt, parent, *kids;
	unsigned nk;
	int stride, k = 0;
	if (!b || !display()) return 0;
	stride = (b->w + 7) / 8;
	char *mask = calloc((size_t)stride * b->h, 1);
	for (int j = 0; j < b->h; j++)
		for (int i = 0; i < b->w; i++)
			if ((b->bits[(size_t)j * b->w + i] >> 24) * 32 > (2u * order[j & 15] + 1) * 255)
				mask[(size_t)j * stride + i / 8] |= 1 << (i % 8);
	Pixmap pm = XCreateBitmapFromData(dpy, w, mask, b->w, b->h);
	free(mask);
	while (k < 7 && blacks[k].w && blacks[k].w != w) k++;
	if (blacks[k].w != w) {
		blacks[k].w = w;
		blacks[k].black = XCreateSimpleWindow(dpy, w, 0, 0, b->w, b->h, 0, 0, BlackPixel(dpy, DefaultScreen(dpy)));
		XShapeCombineRectangles(dpy, blacks[k].black, ShapeInput, 0, 0, NULL, 0, ShapeSet, Unsorted);
		XMapWindow(dpy, blacks[k].black);
	}
	/* The same shape on the window and on its parent, which is Mono's outer window of a form. */
	XShapeCombineMask(dpy, w, ShapeBounding, 0, 0, pm, ShapeSet);
	if (!(*style_slot(w) & WS_EX_TRANSPARENT)) XShapeCombineMask(dpy, w, ShapeInput, 0, 0, pm, ShapeSet);
	if (XQueryTree(dpy, w, &rt, &parent, &kids, &nk)) {
		if (kids) XFree(kids);
		if (parent != rt) XShapeCombineMask(dpy, parent, ShapeBounding, 0, 0, pm, ShapeSet);
	}
	XFreePixmap(dpy, pm);
	XFlush(dpy);
	return 1;
}

/* A rounded-rectangle region: its box [x0, x1) x [y0, y1) and the corner ellipse's width and height. */
typedef struct { int x0, y0, x1, y1, ew, eh; } RoundRgn;

void *CreateRoundRectRgn(int x0, int y0, int x1, int y1, int ew, int eh)
{
	RoundRgn *g = malloc(sizeof *g);
	*g = (RoundRgn){x0, y0, x1, y1, ew, eh};
	return g;
}

/* The window is shaped to the region, one rectangle per row, and the region is then owned (freed) here. */
int SetWindowRgn(void *hwnd, void *rgn, BOOL redraw)
{
	RoundRgn *g = rgn;
	if (!display()) return 0;
	if (!g) {
		XShapeCombineMask(dpy, (Window)hwnd, ShapeBounding, 0, 0, None, ShapeSet);
		return 1;
	}
	int h = g->y1 - g->y0, n = 0;
	long a = g->ew / 2, b = g->eh / 2;
	XRectangle *r = malloc(sizeof *r * (h > 0 ? h : 1));
	for (int j = 0; j < h; j++) {
		/* Doubled units, so the row's centre j + 1/2 stays whole: inside the corner ellipse when
		 * (dx/a)^2 + (dy/b)^2 <= 1. */
		long dy = j < b ? 2 * b - (2 * j + 1) : j >= h - b ? 2 * j + 1 - 2 * (h - b) : 0, inset = 0;
		if (dy > 0 && a > 0)
			while (inset < a && (2 * (a - inset) - 1) * (2 * (a - inset) - 1) * b * b + dy * dy * a * a > 4 * a * a * b * b) inset++;
		if (g->x1 - g->x0 - 2 * inset > 0)
			r[n++] = (XRectangle){g->x0 + inset, g->y0 + j, g->x1 - g->x0 - 2 * inset, 1};
	}
	set_shape((Window)hwnd, ShapeBounding, r, n);
	free(r);
	free(g);
	return 1;
}

/* ---- keyboard: global hotkeys and key state ---- */

static KeySym vk_keysym(unsigned vk)
{
	if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
	if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
	if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
	if (vk == 16) return XK_Shift_L;
	if (vk == 17) return XK_Control_L;
	if (vk == 18) return XK_Alt_L;
	return NoSymbol;
}

static unsigned mod_mask(unsigned mods)
{
	return (mods & 1 ? Mod1Mask : 0) | (mods & 2 ? ControlMask : 0) | (mods & 4 ? ShiftMask : 0) | (mods & 8 ? Mod4Mask : 0);
}

/* A grab must also match with Caps Lock and Num Lock on. */
static const unsigned lock_masks[4] = {0, LockMask, Mod2Mask, LockMask | Mod2Mask};
static struct { Window hwnd; int id; KeyCode code; unsigned mask, mods, vk; } hotkeys[64];
static int nhotkeys;
static Display *hk_dpy;
static pthread_mutex_t hk_lock = PTHREAD_MUTEX_INITIALIZER;
static int (*prev_handler)(Display *, XErrorEvent *);
static int grab_failed;

static void *hotkey_thread(void *arg)
{
	XEvent ev;
	for (;;) {
		XNextEvent(hk_dpy, &ev);
		if (ev.type != KeyPress) continue;
		unsigned state = ev.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
		pthread_mutex_lock(&hk_lock);
		for (int i = 0; i < nhotkeys; i++)
			if (hotkeys[i].code == ev.xkey.keycode && hotkeys[i].mask == state)
				post(hk_dpy, hotkeys[i].hwnd, (long)hotkeys[i].hwnd, 786, hotkeys[i].id, (long)(hotkeys[i].vk << 16 | hotkeys[i].mods));
		pthread_mutex_unlock(&hk_lock);
	}
	return 0;
}

static int grab_error(Display *d, XErrorEvent *e)
{
	if (d != hk_dpy) return prev_handler(d, e);
	grab_failed = 1;
	return 0;
}

BOOL RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk)
{
	KeySym ks = vk_keysym(vk);
	KeyCode code;
	pthread_t t;
	if (!display() || ks == NoSymbol) return 0;
	pthread_mutex_lock(&hk_lock);
	if (!hk_dpy && (hk_dpy = XOpenDisplay(NULL))) pthread_create(&t, NULL, hotkey_thread, NULL);
	if (!hk_dpy || nhotkeys == 64 || !(code = XKeysymToKeycode(hk_dpy, ks))) { pthread_mutex_unlock(&hk_lock); return 0; }
	/* A key that is taken fails: by this process, or by another client (BadAccess). */
	grab_failed = 0;
	for (int i = 0; i < nhotkeys; i++)
		if (hotkeys[i].code == code && hotkeys[i].mask == mod_mask(mods)) grab_failed = 1;
	if (grab_failed) { pthread_mutex_unlock(&hk_lock); return 0; }
	prev_handler = XSetErrorHandler(grab_error);
	for (int i = 0; i < 4; i++)
		XGrabKey(hk_dpy, code, mod_mask(mods) | lock_masks[i], DefaultRootWindow(hk_dpy), False, GrabModeAsync, GrabModeAsync);
	XSync(hk_dpy, False);
	XSetErrorHandler(prev_handler);
	if (grab_failed) {
		for (int i = 0; i < 4; i++) XUngrabKey(hk_dpy, code, mod_mask(mods) | lock_masks[i], DefaultRootWindow(hk_dpy));
		XFlush(hk_dpy);
	} else {
		hotkeys[nhotkeys].hwnd = (Window)hwnd;
		hotkeys[nhotkeys].id = id;
		hotkeys[nhotkeys].code = code;
		hotkeys[nhotkeys].mask = mod_mask(mods);
		hotkeys[nhotkeys].mods = mods & 0xF;
		hotkeys[nhotkeys++].vk = vk;
	}
	pthread_mutex_unlock(&hk_lock);
	return !grab_failed;
}

BOOL UnregisterHotKey(void *hwnd, int id)
{
	int found = 0;
	pthread_mutex_lock(&hk_lock);
	for (int i = 0; i < nhotkeys; i++)
		if (hotkeys[i].hwnd == (Window)hwnd && hotkeys[i].id == id) {
			for (int k = 0; k < 4; k++)
				XUngrabKey(hk_dpy, hotkeys[i].code, hotkeys[i].mask | lock_masks[k], DefaultRootWindow(hk_dpy));
			XFlush(hk_dpy);
			hotkeys[i--] = hotkeys[--nhotkeys];
			found = 1;
		}
	pthread_mutex_unlock(&hk_lock);
	return found;
}

short GetAsyncKeyState(int vk)
{
	char keys[32];
	KeySym ks = vk_keysym(vk);
	if (ks == NoSymbol || !display()) return 0;
	XQueryKeymap(dpy, keys);
	/* The modifier VKs stand for both the left and the right key. */
	for (int k = 0; k < (vk >= 16 && vk <= 18 ? 2 : 1); k++) {
		KeyCode code = XKeysymToKeycode(dpy, ks + k);
		if (code && (keys[code / 8] >> (code % 8) & 1)) return (short)0x8000;
	}
	return 0;
}

/* The only input sent is the unassigned VK 0xE8, which has no X key: nothing to type. */
unsigned SendInput(unsigned n, void *inputs, int size) { return n; }

/* ---- low-level mouse hook: button presses grabbed on the root, fed to the hook on its own thread by PeekMessage ---- */

static Display *hook_dpy;
static HOOKPROC hook_proc;
static int last_x = -1, last_y = -1;

void *SetWindowsHookEx(int id, HOOKPROC proc, void *module, unsigned thread)
{
	if (id != 14 || hook_proc || !(hook_dpy = XOpenDisplay(NULL))) return 0;
	/* Every press comes here first and the pointer waits (GrabModeSync) until the hook has said whether it swallows it. */
	XGrabButton(hook_dpy, AnyButton, AnyModifier, DefaultRootWindow(hook_dpy), False, ButtonPressMask | ButtonReleaseMask,
	            GrabModeSync, GrabModeAsync, None, None);
	XFlush(hook_dpy);
	hook_proc = proc;
	last_x = last_y = -1;
	return &hook_proc;
}

BOOL UnhookWindowsHookEx(void *hook)
{
	if (hook != &hook_proc || !hook_proc) return 0;
	hook_proc = 0;
	XCloseDisplay(hook_dpy);
	return 1;
}

intptr_t CallNextHookEx(void *hook, int code, intptr_t w, intptr_t l) { return 0; }

static intptr_t call_hook(int msg, int x, int y, int wheel)
{
	MSLLHOOKSTRUCT s = {{x, y}, (uint32_t)wheel << 16, 0, now_ms(), 0};
	return hook_proc(0, msg, (intptr_t)&s);
}

BOOL PeekMessage(MSG *m, void *hwnd, unsigned min, unsigned max, unsigned remove)
{
	Window r, c;
	int x, y, wx, wy;
	unsigned mask;
	XEvent ev;
	memset(m, 0, sizeof *m);
	if (!hook_proc || !XQueryPointer(hook_dpy, DefaultRootWindow(hook_dpy), &r, &c, &x, &y, &wx, &wy, &mask)) return 0;
	if (x != last_x || y != last_y) {
		last_x = x;
		last_y = y;
		call_hook(512, x, y, 0); /* WM_MOUSEMOVE */
	}
	while (hook_proc && XPending(hook_dpy)) {
		XNextEvent(hook_dpy, &ev);
		if (ev.type != ButtonPress && ev.type != ButtonRelease) continue;
		int press = ev.type == ButtonPress, button = ev.xbutton.button, bx = ev.xbutton.x_root, by = ev.xbutton.y_root;
		intptr_t swallow = 0;
		if (button == 1) swallow = call_hook(press ? 513 : 514, bx, by, 0); /* WM_LBUTTONDOWN / UP */
		else if (press && button >= 4 && button <= 7) /* WM_MOUSEWHEEL up/down, WM_MOUSEHWHEEL left/right */
			swallow = call_hook(button <= 5 ? 522 : 526, bx, by, button == 4 || button == 7 ? 120 : -120);
		/* A swallowed press keeps the pointer grabbed until its release, which comes here too; any other press goes
		 * on to the window under the pointer as if there were no grab. */
		if (press) XAllowEvents(hook_dpy, swallow ? AsyncPointer : ReplayPointer, CurrentTime);
	}
	return 0;
}
