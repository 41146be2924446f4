/*
 * Stand-in for the engine's native tool library RageToolInterop.dll, which is part of the
 * engine and can't be had. Built as libRageToolInterop.so beside RpfChecker.exe.
 *
 * A resource starts with the ASCII magic "RSC7", an int32 version and uint32 flags, both
 * little-endian; flags bit 0 set means its data needs a BVH. A pack is a ZIP archive.
 * The versions each type is checked against are fixed here.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <zip.h>

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* A loaded resource, keyed by its path, or by pack and entry for one inside a pack. */
struct resource
{
    char *key;
    unsigned flags;
    struct resource *next;
};

struct pack
{
    char *path;
    zip_t *zip;
    struct pack *next;
};

static struct resource *resources;
static struct pack *packs;

void init_dll(void) {}
void shutdown_dll(void) {}
void set_allocator(void) {}

int get_drawable_version(void) { return 165; }
int get_fragment_version(void) { return 162; }
int get_drawdict_version(void) { return 165; }
int get_bvh_version(void) { return 1; }
int get_txd_version(void) { return 13; }
int get_anim_version(void) { return 46; }
int get_bound_version(void) { return 43; }
int get_boundsdictionary_version(void) { return 43; }
int get_blendshape_version(void) { return 1; }
int get_cloth_version(void) { return 1; }
int get_pmdictionary_version(void) { return 1; }
int get_expressionsdictionary_version(void) { return 1; }
int get_fxlist_version(void) { return 1; }
int get_meta_version(void) { return 1; }
int get_mapdata_version(void) { return 1; }
int get_maptypes_version(void) { return 1; }
int get_network_def_version(void) { return 1; }
int get_posematcher_version(void) { return 1; }
int get_navmesh_version(void) { return 1; }
int get_navnodes_version(void) { return 1; }
int get_script_version(void) { return 1; }
int get_audmesh_version(void) { return 1; }
int get_placements_version(void) { return 1; }
int get_paths_version(void) { return 1; }
int get_vehiclerecording_version(void) { return 1; }
int get_waypointrecording_version(void) { return 1; }
int get_manifest_version(void) { return 1; }
int get_heightmesh_version(void) { return 1; }
int get_framefilterdictionary_version(void) { return 1; }
int get_text_database_version(void) { return 1; }

/* The flags of a header read into h, 0 when it has no magic. */
static unsigned header_flags(const unsigned char *h, long n)
{
    if (n < 12 || memcmp(h, "RSC7", 4) != 0)
        return 0;
    return h[8] | h[9] << 8 | h[10] << 16 | (unsigned)h[11] << 24;
}

static struct resource **find_resource(const char *key)
{
    struct resource **r = &resources;
    while (*r && strcmp((*r)->key, key) != 0)
        r = &(*r)->next;
    return r;
}

static void add_resource(const char *key, unsigned flags)
{
    struct resource **r = find_resource(key);
    if (!*r)
    {
        *r = calloc(1, sizeof **r);
        (*r)->key = strdup(key);
    }
    (*r)->flags = flags;
}

static int resource_has_bvh(const char *key)
{
    struct resource **r = find_resource(key);
    return *r && ((*r)->flags & 1);
}

static struct pack **find_pack(const char *path)
{
    struct pack **p = &packs;
    while (*p && strcmp((*p)->path, path) != 0)
        p = &(*p)->next;
    return p;
}

/* The key of an entry of a pack: the pack's path, a newline, then the entry as written. */
static char *entry_key(const char *pack, const char *entry)
{
    char *key = malloc(strlen(pack) + strlen(entry) + 2);
    sprintf(key, "%s\n%s", pack, entry);
    return key;
}

int load_resource(const char *path)
{
    unsigned char h[12];
    FILE *f = fopen(path, "rb");
    if (!f)
        return 0;
    long n = fread(h, 1, sizeof h, f);
    fclose(f);
    pthread_mutex_lock(&lock);
    add_resource(path, header_flags(h, n));
    pthread_mutex_unlock(&lock);
    return 1;
}

int has_bvh(const char *path)
{
    pthread_mutex_lock(&lock);
    int ret = resource_has_bvh(path);
    pthread_mutex_unlock(&lock);
    return ret;
}

int unload_resource(const char *path)
{
    pthread_mutex_lock(&lock);
    struct resource **r = find_resource(path), *found = *r;
    if (found)
    {
        *r = found->next;
        free(found->key);
        free(found);
    }
    pthread_mutex_unlock(&lock);
    return found != NULL;
}

int load_pack(const char *path)
{
    pthread_mutex_lock(&lock);
    struct pack **p = find_pack(path);
    if (!*p)
    {
        zip_t *zip = zip_open(path, ZIP_RDONLY, NULL);
        if (zip)
        {
            *p = calloc(1, sizeof **p);
            (*p)->path = strdup(path);
            (*p)->zip = zip;
        }
    }
    int ret = *p != NULL;
    pthread_mutex_unlock(&lock);
    return ret;
}

int is_pack_loaded(const char *path)
{
    pthread_mutex_lock(&lock);
    int ret = *find_pack(path) != NULL;
    pthread_mutex_unlock(&lock);
    return ret;
}

int num_packs_loaded(void)
{
    pthread_mutex_lock(&lock);
    int n = 0;
    for (struct pack *p = packs; p; p = p->next)
        ++n;
    pthread_mutex_unlock(&lock);
    return n;
}

int unload_pack(const char *path)
{
    pthread_mutex_lock(&lock);
    struct pack **p = find_pack(path), *found = *p;
    if (found)
    {
        *p = found->next;
        zip_discard(found->zip);
        free(found->path);
        free(found);
    }
    pthread_mutex_unlock(&lock);
    return found != NULL;
}

/* The entry is written path\name, with '\' or '/' between parts; a leading one is dropped. */
int load_pack_resource(const char *pack, const char *entry)
{
    char *name = strdup(entry + (entry[0] == '\\' || entry[0] == '/'));
    for (char *c = name; *c; ++c)
        if (*c == '\\')
            *c = '/';
    int ret = 0;
    pthread_mutex_lock(&lock);
    struct pack *p = *find_pack(pack);
    zip_file_t *f = p ? zip_fopen(p->zip, name, 0) : NULL;
    if (f)
    {
        unsigned char h[12];
        zip_int64_t n = zip_fread(f, h, sizeof h);
        zip_fclose(f);
        char *key = entry_key(pack, entry);
        add_resource(key, header_flags(h, n));
        free(key);
        ret = 1;
    }
    pthread_mutex_unlock(&lock);
    free(name);
    return ret;
}

int entry_has_bvh(const char *pack, const char *entry)
{
    char *key = entry_key(pack, entry);
    pthread_mutex_lock(&lock);
    int ret = resource_has_bvh(key);
    pthread_mutex_unlock(&lock);
    free(key);
    return ret;
}
