/*
 * Stand-in for Windows' user32.dll, for Mono on Linux: only DestroyIcon, which MainForm calls on
 * every refresh to release the handle from Bitmap.GetHicon. Under Mono that handle is a
 * libgdiplus image, so it is released with GdipDisposeImage. The build compiles this file into
 * libuser32.so, where Mono looks for user32.dll.
 */
extern int GdipDisposeImage(void *image);

/* Nonzero on success, as Windows' DestroyIcon returns; GDI+'s Ok status is 0. */
int DestroyIcon(void *handle)
{
    return GdipDisposeImage(handle) == 0;
}
