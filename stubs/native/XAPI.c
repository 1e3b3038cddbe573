/* Stand-in for the Fujifilm SDK (XAPI.dll): finds the rig's Fujifilms (not webcams, not the ones
   seen only through Windows Portable Devices), over USB or, for a "net" camera, the network, and
   opens them by product name or serial. See ../../shared/STANDINS.md. */
#include <stdint.h>
#include "rig.h"

#define XSDK_OK 0
#define XSDK_ERROR (-1)
#define IF_USB 1
#define IF_NET 2

#pragma pack(push, 1)
typedef struct {
    char product[256], serial[256], ip_address[256], framework[256];
    unsigned char valid;
} CameraListEntry;
#pragma pack(pop)

static int fujifilms(RigEntry *cams)
{
    RigEntry all[64];
    int n = rig_read(all, 64), k = 0;
    for (int i = 0; i < n; i++)
        if (rig_is(&all[i], "Fujifilm") && !rig_option(&all[i], "webcam") && !rig_option(&all[i], "wpd"))
            cams[k++] = all[i];
    return k;
}

/* The model name less its first word: "Fujifilm X-H2S" is "X-H2S". */
static const char *product(const RigEntry *e)
{
    const char *space = strchr(e->model, ' ');
    return space ? space + 1 : e->model;
}

int XSDK_Init(void *context) { return XSDK_OK; }

int XSDK_Exit(void) { return XSDK_OK; }

int XSDK_Append(int iface, const char *context, const char *dummy, int *count, CameraListEntry *list)
{
    RigEntry cams[64];
    int n = fujifilms(cams), filled = 0;
    for (int i = 0; i < n && filled < *count; i++) {
        int net = rig_option(&cams[i], "net") != NULL;
        if ((iface == IF_NET) != net) continue;
        CameraListEntry *e = &list[filled++];
        memset(e, 0, sizeof *e);
        snprintf(e->product, sizeof e->product, "%s", product(&cams[i]));
        snprintf(e->serial, sizeof e->serial, "%s", cams[i].serial);
        snprintf(e->ip_address, sizeof e->ip_address, "%s", net ? cams[i].address : "");
        snprintf(e->framework, sizeof e->framework, "%s", net ? "NET" : "USB");
        e->valid = 1;
    }
    *count = filled;
    return XSDK_OK;
}

int XSDK_Open(const char *name, void **camera)
{
    RigEntry cams[64];
    int n = fujifilms(cams);
    if (!name) return XSDK_ERROR;
    for (int i = 0; i < n; i++)
        if (strcmp(name, product(&cams[i])) == 0 || strcmp(name, cams[i].serial) == 0) {
            *camera = (void *)(intptr_t)(i + 1);
            return XSDK_OK;
        }
    return XSDK_ERROR;
}

int XSDK_OpenEx(const char *name, void **camera, int *mode, void *context)
{
    int r = XSDK_Open(name, camera);
    if (r == XSDK_OK) *mode = 1; /* tether */
    return r;
}

int XSDK_Close(void *camera) { return XSDK_OK; }
