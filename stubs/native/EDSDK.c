/* Stand-in for the Canon SDK (EDSDK.dll): the rig's Canons (not the ones seen only through Windows
   Portable Devices), each with 4-byte properties, a lens driven by commands and a live view whose
   frames are drawn here, blurred by the lens's distance from the camera's "focus" position, and
   compressed with libjpeg. See ../../shared/STANDINS.md. */
#include <stdint.h>
#include "rig.h"
#include <jpeglib.h>

#define ERR_OK 0
#define ERR_NOT_SUPPORTED 0x7
#define ERR_PROPERTIES_UNAVAILABLE 0x50
#define ERR_INVALID_PARAMETER 0x60
#define ERR_OBJECT_NOTREADY 0xA102
#define PROP_EVF_OUTPUT 0x500
#define CMD_DO_EVF_AF 0x102
#define CMD_DRIVE_LENS 0x103
#define MAX_CAMERAS 16
#define MAX_PROPS 64
#define W 320
#define H 240

enum { KIND_LIST = 1, KIND_CAMERA, KIND_STREAM, KIND_EVF };

typedef struct { int kind; } Ref;
typedef struct {
    int kind, focus, lens, nprops;
    uint32_t ids[MAX_PROPS], values[MAX_PROPS];
} Camera;
typedef struct { int kind; unsigned char *data; unsigned long length; } Stream;
typedef struct { int kind; Stream *stream; } EvfImage;

static Ref camera_list = { KIND_LIST };
static Camera cameras[MAX_CAMERAS];
static int ncameras = -1;

static void load_rig(void)
{
    RigEntry all[64];
    if (ncameras >= 0) return;
    int n = rig_read(all, 64);
    ncameras = 0;
    for (int i = 0; i < n && ncameras < MAX_CAMERAS; i++) {
        if (!rig_is(&all[i], "Canon") || rig_option(&all[i], "wpd")) continue;
        const char *focus = rig_option(&all[i], "focus");
        cameras[ncameras] = (Camera){ .kind = KIND_CAMERA, .focus = focus ? atoi(focus) : 0 };
        ncameras++;
    }
}

static int is(const void *ref, int kind) { return ref && ((const Ref *)ref)->kind == kind; }

uint32_t EdsInitializeSDK(void) { load_rig(); return ERR_OK; }

uint32_t EdsTerminateSDK(void) { return ERR_OK; }

uint32_t EdsGetCameraList(void **list)
{
    load_rig();
    *list = &camera_list;
    return ERR_OK;
}

uint32_t EdsGetChildCount(void *ref, uint32_t *count)
{
    if (!is(ref, KIND_LIST)) return ERR_INVALID_PARAMETER;
    *count = ncameras;
    return ERR_OK;
}

uint32_t EdsGetChildAtIndex(void *ref, int32_t index, void **child)
{
    if (!is(ref, KIND_LIST) || index < 0 || index >= ncameras) return ERR_INVALID_PARAMETER;
    *child = &cameras[index];
    return ERR_OK;
}

/* The list and the cameras live as long as the library; streams and images are freed. */
uint32_t EdsRelease(void *ref)
{
    if (is(ref, KIND_STREAM)) { free(((Stream *)ref)->data); free(ref); }
    else if (is(ref, KIND_EVF)) free(ref);
    return ERR_OK;
}

static uint32_t *property(Camera *c, uint32_t id, int create)
{
    for (int i = 0; i < c->nprops; i++)
        if (c->ids[i] == id) return &c->values[i];
    if (!create || c->nprops == MAX_PROPS) return NULL;
    c->ids[c->nprops] = id;
    return &c->values[c->nprops++];
}

uint32_t EdsSetPropertyData(void *ref, uint32_t id, int32_t param, int32_t size, const void *data)
{
    uint32_t *value;
    if (!is(ref, KIND_CAMERA) || size != 4 || !(value = property(ref, id, 1))) return ERR_INVALID_PARAMETER;
    memcpy(value, data, 4);
    return ERR_OK;
}

uint32_t EdsGetPropertyData(void *ref, uint32_t id, int32_t param, int32_t size, void *data)
{
    uint32_t *value;
    if (!is(ref, KIND_CAMERA) || size != 4) return ERR_INVALID_PARAMETER;
    if (!(value = property(ref, id, 0))) return ERR_PROPERTIES_UNAVAILABLE;
    memcpy(data, value, 4);
    return ERR_OK;
}

/* 0x103 drives the lens 1, 3 or 9 positions nearer (0x8000 set: farther); 0x102 with 1 runs the
   camera's own AF, which brings the lens to its focus position, and with 0 ends it. */
uint32_t EdsSendCommand(void *ref, uint32_t command, int32_t param)
{
    static const int positions[] = { 0, 1, 3, 9 };
    Camera *c = ref;
    if (!is(ref, KIND_CAMERA)) return ERR_INVALID_PARAMETER;
    if (command == CMD_DRIVE_LENS) {
        int size = param & 0x7FFF;
        if (size < 1 || size > 3) return ERR_INVALID_PARAMETER;
        c->lens += (param & 0x8000) ? -positions[size] : positions[size];
        return ERR_OK;
    }
    if (command == CMD_DO_EVF_AF) {
        if (param == 1) c->lens = c->focus;
        return param == 0 || param == 1 ? ERR_OK : ERR_INVALID_PARAMETER;
    }
    return ERR_NOT_SUPPORTED;
}

uint32_t EdsCreateMemoryStream(uint64_t size, void **stream)
{
    Stream *s = calloc(1, sizeof *s);
    s->kind = KIND_STREAM;
    *stream = s;
    return ERR_OK;
}

uint32_t EdsCreateEvfImageRef(void *stream, void **image)
{
    if (!is(stream, KIND_STREAM)) return ERR_INVALID_PARAMETER;
    EvfImage *e = malloc(sizeof *e);
    *e = (EvfImage){ KIND_EVF, stream };
    *image = e;
    return ERR_OK;
}

uint32_t EdsGetPointer(void *stream, void **pointer)
{
    if (!is(stream, KIND_STREAM)) return ERR_INVALID_PARAMETER;
    *pointer = ((Stream *)stream)->data;
    return ERR_OK;
}

uint32_t EdsGetLength(void *stream, uint64_t *length)
{
    if (!is(stream, KIND_STREAM)) return ERR_INVALID_PARAMETER;
    *length = ((Stream *)stream)->length;
    return ERR_OK;
}

/* Box blur of radius r along n pixels, step apart, of each of lines lines, linestep apart. */
static void blur(unsigned char *img, int n, int step, int lines, int linestep, int r)
{
    int out[W > H ? W : H];
    for (int l = 0; l < lines; l++) {
        unsigned char *p = img + l * linestep;
        int sum = 0;
#define AT(i) p[((i) < 0 ? 0 : (i) >= n ? n - 1 : (i)) * step]
        for (int k = -r; k <= r; k++) sum += AT(k);
        for (int i = 0; i < n; i++) {
            out[i] = sum / (2 * r + 1);
            sum += AT(i + r + 1) - AT(i - r);
        }
#undef AT
        for (int i = 0; i < n; i++) p[i * step] = out[i];
    }
}

/* The scene: flat grey, with a pattern of 32-pixel blocks over the middle half of the frame,
   blurred by one pixel for each position between the lens and the focus position. */
static void draw(const Camera *c, unsigned char *grey)
{
    int r = abs(c->lens - c->focus);
    for (int y = 0; y < H; y++)
        for (int x = 0; x < W; x++) {
            int inside = x >= W / 4 && x < 3 * W / 4 && y >= H / 4 && y < 3 * H / 4;
            unsigned hash = (unsigned)(x / 32) * 73856093u ^ (unsigned)(y / 32) * 19349663u;
            grey[y * W + x] = !inside ? 128 : (hash >> 7) & 1 ? 200 : 56;
        }
    if (r > 0) {
        blur(grey, W, 1, H, W, r);
        blur(grey, H, W, W, 1, r);
    }
}

uint32_t EdsDownloadEvfImage(void *camera, void *image)
{
    uint32_t *output;
    if (!is(camera, KIND_CAMERA) || !is(image, KIND_EVF)) return ERR_INVALID_PARAMETER;
    if (!(output = property(camera, PROP_EVF_OUTPUT, 0)) || *output != 2) return ERR_OBJECT_NOTREADY;

    static unsigned char grey[W * H], row[W * 3];
    draw(camera, grey);
    Stream *s = ((EvfImage *)image)->stream;
    free(s->data);
    s->data = NULL;
    s->length = 0;

    struct jpeg_compress_struct cinfo;
    struct jpeg_error_mgr jerr;
    cinfo.err = jpeg_std_error(&jerr);
    jpeg_create_compress(&cinfo);
    jpeg_mem_dest(&cinfo, &s->data, &s->length);
    cinfo.image_width = W;
    cinfo.image_height = H;
    cinfo.input_components = 3;
    cinfo.in_color_space = JCS_RGB;
    jpeg_set_defaults(&cinfo);
    jpeg_set_quality(&cinfo, 90, TRUE);
    jpeg_start_compress(&cinfo, TRUE);
    while (cinfo.next_scanline < H) {
        for (int x = 0; x < W; x++) memset(row + 3 * x, grey[cinfo.next_scanline * W + x], 3);
        JSAMPROW rows[1] = { row };
        jpeg_write_scanlines(&cinfo, rows, 1);
    }
    jpeg_finish_compress(&cinfo);
    jpeg_destroy_compress(&cinfo);
    return ERR_OK;
}
