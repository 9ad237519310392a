/*
 * Stand-in for the Windows host on machines without it: the seven user32.dll and
 * gdi32.dll calls that Form1 and MessageDialog use to put a layered window on
 * screen (GetDC, ReleaseDC, UpdateLayeredWindow, CreateCompatibleDC, SelectObject,
 * DeleteObject, DeleteDC). App.config maps both DLLs here with dllmap (os="!windows").
 *
 * Under Mono, Bitmap.GetHbitmap hands out a libgdiplus GpBitmap (a copy), and a
 * form's Handle is its X11 window id. UpdateLayeredWindow reads the bitmap selected
 * into the source DC, weights each pixel's alpha by SourceConstantAlpha, lays it
 * over black (plain X has no compositor) and puts it on the window with XPutImage.
 */
#include <stdint.h>
#include <stdlib.h>
#include <pthread.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

typedef struct { int x, y; } POINT;
typedef struct { int cx, cy; } SIZE;
typedef struct { uint8_t BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; } BLENDFUNCTION;

/* A DC remembers the object selected into it. */
typedef struct { void *object; } DC;

/* libgdiplus */
typedef struct { int X, Y, Width, Height; } GpRect;
/* libgdiplus's BitmapData has more fields after these than the Windows struct. */
typedef struct {
    unsigned int Width, Height;
    int Stride;
    int PixelFormat;
    uint8_t *Scan0;
    uintptr_t Reserved;
    uint8_t rest[256];
} BitmapData;
#define ImageLockModeRead 1
#define PixelFormat32bppARGB 0x26200A
int GdipBitmapLockBits(void *bitmap, const GpRect *rect, unsigned int flags, int format, BitmapData *data);
int GdipBitmapUnlockBits(void *bitmap, BitmapData *data);
int GdipGetImageWidth(void *image, unsigned int *width);
int GdipGetImageHeight(void *image, unsigned int *height);
int GdipDisposeImage(void *image);

static Display *display;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int (*previousHandler)(Display *, XErrorEvent *);

/* An X error on this connection (a window already gone) must not end the process. */
static int onXError(Display *d, XErrorEvent *e)
{
    if (d == display) return 0;
    return previousHandler ? previousHandler(d, e) : 0;
}

void *GetDC(void *hwnd)
{
    return calloc(1, sizeof(DC));
}

void *CreateCompatibleDC(void *hdc)
{
    return calloc(1, sizeof(DC));
}

int ReleaseDC(void *hwnd, void *hdc)
{
    free(hdc);
    return 1;
}

int DeleteDC(void *hdc)
{
    free(hdc);
    return 1;
}

void *SelectObject(void *hdc, void *object)
{
    DC *dc = hdc;
    void *old;
    if (dc == NULL) return NULL;
    old = dc->object;
    dc->object = object;
    return old;
}

int DeleteObject(void *object)
{
    return object != NULL && GdipDisposeImage(object) == 0;
}

int UpdateLayeredWindow(void *hwnd, void *hdcDst, POINT *pptDst, SIZE *psize, void *hdcSrc,
    POINT *pptSrc, int crKey, BLENDFUNCTION *pblend, int dwFlags)
{
    DC *src = hdcSrc;
    BitmapData data;
    GpRect rect = { 0, 0, 0, 0 };
    unsigned int width, height;
    unsigned int alpha = pblend ? pblend->SourceConstantAlpha : 255;
    XImage *image;
    XWindowAttributes attributes;
    Window root, parent, *children;
    unsigned int count;
    GC gc;
    int x, y, ok = 0;

    if (src == NULL || src->object == NULL || psize == NULL || hwnd == NULL) return 0;
    if (GdipGetImageWidth(src->object, &width) != 0 || GdipGetImageHeight(src->object, &height) != 0) return 0;
    rect.Width = psize->cx < (int)width ? psize->cx : (int)width;
    rect.Height = psize->cy < (int)height ? psize->cy : (int)height;
    if (rect.Width <= 0 || rect.Height <= 0) return 0;

    pthread_mutex_lock(&lock);
    if (display == NULL) {
        display = XOpenDisplay(NULL);
        if (display != NULL) previousHandler = XSetErrorHandler(onXError);
    }
    if (display != NULL && GdipBitmapLockBits(src->object, &rect, ImageLockModeRead, PixelFormat32bppARGB, &data) == 0) {
        image = XCreateImage(display, DefaultVisual(display, DefaultScreen(display)),
            DefaultDepth(display, DefaultScreen(display)), ZPixmap, 0, NULL, rect.Width, rect.Height, 32, 0);
        if (image != NULL) {
            image->data = malloc((size_t)image->bytes_per_line * rect.Height);
            for (y = 0; y < rect.Height; y++) {
                uint8_t *p = data.Scan0 + (size_t)y * data.Stride;
                for (x = 0; x < rect.Width; x++, p += 4) {
                    /* 32bppARGB is B, G, R, A in memory; over black each channel is weighted by alpha. */
                    unsigned int a = p[3] * alpha / 255;
                    XPutPixel(image, x, y, ((p[2] * a / 255) << 16) | ((p[1] * a / 255) << 8) | (p[0] * a / 255));
                }
            }
            /* Mono keeps a form at least its minimum window size, in a frame window around the
               handle: what lies outside the bitmap shows as its transparent pixels do, black. */
            if (XQueryTree(display, (Window)(uintptr_t)hwnd, &root, &parent, &children, &count)) {
                if (children) XFree(children);
                if (parent != root) {
                    XSetWindowBackground(display, parent, BlackPixel(display, DefaultScreen(display)));
                    XClearWindow(display, parent);
                }
            }
            gc = XCreateGC(display, (Window)(uintptr_t)hwnd, 0, NULL);
            XPutImage(display, (Window)(uintptr_t)hwnd, gc, image, 0, 0, 0, 0, rect.Width, rect.Height);
            if (XGetWindowAttributes(display, (Window)(uintptr_t)hwnd, &attributes)) {
                XSetForeground(display, gc, BlackPixel(display, DefaultScreen(display)));
                if (attributes.width > rect.Width)
                    XFillRectangle(display, (Window)(uintptr_t)hwnd, gc, rect.Width, 0, attributes.width - rect.Width, attributes.height);
                if (attributes.height > rect.Height)
                    XFillRectangle(display, (Window)(uintptr_t)hwnd, gc, 0, rect.Height, rect.Width, attributes.height - rect.Height);
            }
            XFreeGC(display, gc);
            XSync(display, False);
            XDestroyImage(image);
            ok = 1;
        }
        GdipBitmapUnlockBits(src->object, &data);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}
