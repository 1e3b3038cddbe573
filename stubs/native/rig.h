/* Stand-in support: reads the camera rig ($CAMERA_RIG/cameras.txt, described in
   ../../shared/STANDINS.md) for the native SDK stand-ins. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    char model[128], serial[64], address[256], options[128];
} RigEntry;

static void rig_trim(char *s)
{
    size_t n = strlen(s), i = 0;
    while (n > 0 && strchr(" \t\r\n", s[n - 1])) s[--n] = 0;
    while (s[i] == ' ' || s[i] == '\t') i++;
    memmove(s, s + i, n - i + 1);
}

/* Copies the text up to the next '|' (or the end) into field and moves past it. */
static void rig_field(char **p, char *field, size_t size)
{
    size_t n = strcspn(*p, "|");
    snprintf(field, size, "%.*s", (int)n, *p);
    rig_trim(field);
    *p += n + ((*p)[n] == '|');
}

/* Fills at most max entries, in file order; none when the rig is unset or missing. */
static int rig_read(RigEntry *out, int max)
{
    const char *folder = getenv("CAMERA_RIG");
    char path[4096], line[1024];
    int n = 0;
    if (!folder || !*folder) return 0;
    snprintf(path, sizeof path, "%s/cameras.txt", folder);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    while (n < max && fgets(line, sizeof line, f)) {
        char *p = line;
        rig_trim(line);
        if (!*line || *line == '#' || !strchr(line, '|')) continue;
        rig_field(&p, out[n].model, sizeof out[n].model);
        rig_field(&p, out[n].serial, sizeof out[n].serial);
        rig_field(&p, out[n].address, sizeof out[n].address);
        rig_field(&p, out[n].options, sizeof out[n].options);
        n++;
    }
    fclose(f);
    return n;
}

/* The value after "name" in the comma-separated options ("" for a bare option), or NULL. */
static const char *rig_option(const RigEntry *e, const char *name)
{
    size_t len = strlen(name);
    for (const char *p = e->options; *p; p += strcspn(p, ",") + (p[strcspn(p, ",")] == ',')) {
        while (*p == ' ') p++;
        if (strncmp(p, name, len) == 0 && strchr(",= ", p[len])) return p[len] == '=' ? p + len + 1 : "";
    }
    return NULL;
}

static int rig_is(const RigEntry *e, const char *maker)
{
    return strncmp(e->model, maker, strlen(maker)) == 0;
}
