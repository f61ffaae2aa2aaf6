/* Stand-in of the macOS device layer of TalneNex for Linux (not the product's library): permissions are
   reported as granted, the identity is a random secret and fingerprint kept in $HOME/.talnenex-identity,
   capture sends JPEGs of the X display's root window, input commands are printed to stderr.
   Built by src/TalneNex.Mac/TalneNex.Mac.csproj: gcc -shared -fPIC -o libTalneNexNative.so talnenex_native.c -ljpeg -lX11 -lpthread */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <fcntl.h>
#include <pthread.h>
#include <jpeglib.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

typedef void (*frame_cb)(const unsigned char *bytes, int length, int width, int height, long long epoch);
typedef void (*status_cb)(int result, long long epoch);
static pthread_t worker;
static volatile int running, started;
static frame_cb on_frame;
static status_cb on_status;
static long long capture_epoch;

int tn_permissions(int request) { (void)request; return 3; }

static int hex64(const char *s) { for (int i = 0; i < 64; i++) if (!strchr("0123456789abcdefABCDEF", s[i]) || !s[i]) return 0; return 1; }

int tn_identity(char *secret, char *fingerprint)
{
    char path[4096], line[160] = "";
    const char *home = getenv("HOME");
    snprintf(path, sizeof path, "%s/.talnenex-identity", home && *home ? home : "/tmp");
    FILE *f = fopen(path, "r");
    if (f) { size_t n = fread(line, 1, 129, f); line[n] = 0; fclose(f); }
    if (strlen(line) < 129 || !hex64(line) || line[64] != '\n' || !hex64(line + 65)) {
        unsigned char raw[64];
        FILE *r = fopen("/dev/urandom", "rb");
        if (!r || fread(raw, 1, 64, r) != 64) { if (r) fclose(r); return -1; }
        fclose(r);
        for (int i = 0; i < 64; i++) sprintf(line + i * 2 + (i >= 32), "%02x", raw[i]);
        line[64] = '\n'; line[129] = '\n'; line[130] = 0;
        int fd = open(path, O_WRONLY | O_CREAT | O_TRUNC, 0600);
        if (fd < 0 || write(fd, line, 130) != 130 || close(fd)) return -1;
    }
    memcpy(secret, line, 64); memcpy(fingerprint, line + 65, 64);
    return 0;
}

static void *capture(void *arg)
{
    long long epoch = capture_epoch; (void)arg;
    Display *d = XOpenDisplay(NULL);
    if (!d) { on_status(-2, epoch); return NULL; }
    Window root = DefaultRootWindow(d);
    XWindowAttributes a; XGetWindowAttributes(d, root, &a);
    on_status(1, epoch);
    unsigned char *row = malloc(a.width * 3);
    while (running) {
        XImage *img = XGetImage(d, root, 0, 0, a.width, a.height, AllPlanes, ZPixmap);
        if (img) {
            struct jpeg_compress_struct c; struct jpeg_error_mgr e;
            unsigned char *out = NULL; unsigned long size = 0;
            c.err = jpeg_std_error(&e); jpeg_create_compress(&c); jpeg_mem_dest(&c, &out, &size);
            c.image_width = a.width; c.image_height = a.height; c.input_components = 3; c.in_color_space = JCS_RGB;
            jpeg_set_defaults(&c); jpeg_set_quality(&c, 70, TRUE); jpeg_start_compress(&c, TRUE);
            for (int y = 0; y < a.height; y++) {
                for (int x = 0; x < a.width; x++) {
                    unsigned long p = XGetPixel(img, x, y);
                    row[x * 3] = (p & img->red_mask) >> 16; row[x * 3 + 1] = (p & img->green_mask) >> 8; row[x * 3 + 2] = p & img->blue_mask;
                }
                JSAMPROW r = row; jpeg_write_scanlines(&c, &r, 1);
            }
            jpeg_finish_compress(&c); jpeg_destroy_compress(&c); XDestroyImage(img);
            if (running) on_frame(out, (int)size, a.width, a.height, epoch);
            free(out);
        }
        for (int i = 0; i < 5 && running; i++) usleep(50000);
    }
    free(row); XCloseDisplay(d);
    return NULL;
}

void tn_stop(void) { if (started) { running = 0; pthread_join(worker, NULL); started = 0; } }

void tn_start(frame_cb frame, status_cb status, long long epoch)
{
    tn_stop();
    on_frame = frame; on_status = status; capture_epoch = epoch; running = 1;
    if (pthread_create(&worker, NULL, capture, NULL)) { running = 0; status(0, epoch); } else started = 1;
}

void tn_apply(const char *type, int x, int y, const char *button, int key, int down)
{
    fprintf(stderr, "TalneNexNative: %s x=%d y=%d button=%s key=%d down=%d\n", type, x, y, button ? button : "", key, down);
}

void tn_release_input(void) { fprintf(stderr, "TalneNexNative: release all keys and buttons\n"); }
