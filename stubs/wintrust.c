/* Stand-in for Windows' catalog database (wintrust.dll) behind CatalogFileUtil, built into libwintrust.so
 * beside AddinInstaller.exe, where Mono finds it. The store of a subsystem is the folder
 * $SystemRoot/System32/CatRoot/{GUID}/, and a catalog added under a name is a copy of the file by that name.
 * Strings arrive as UTF-16; a backslash in a path is a separator. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct
{
    uint32_t data1;
    uint16_t data2, data3;
    uint8_t data4[8];
} GUID;

typedef struct
{
    char store[4096];
} CatAdmin;

static void to_utf8(const uint16_t *text, char *out, size_t size)
{
    size_t n = 0;
    for (; *text && n + 5 < size; text++)
    {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[1] - 0xDC00);
            text++;
        }
        if (c == '\\')
        {
            c = '/';
        }
        if (c < 0x80)
        {
            out[n++] = (char)c;
        }
        else if (c < 0x800)
        {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[n++] = (char)(0xF0 | c >> 18);
            out[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

static void make_folders(char *path)
{
    for (char *p = path + 1; *p; p++)
    {
        if (*p == '/')
        {
            *p = 0;
            mkdir(path, 0755);
            *p = '/';
        }
    }
    mkdir(path, 0755);
}

int CryptCATAdminAcquireContext(CatAdmin **admin, const GUID *subsystem, uint32_t flags)
{
    const char *root = getenv("SystemRoot");
    if (!root)
    {
        return 0;
    }
    *admin = malloc(sizeof(CatAdmin));
    snprintf((*admin)->store, sizeof((*admin)->store),
             "%s/System32/CatRoot/{%08X-%04X-%04X-%02X%02X-%02X%02X%02X%02X%02X%02X}", root,
             subsystem->data1, subsystem->data2, subsystem->data3, subsystem->data4[0], subsystem->data4[1],
             subsystem->data4[2], subsystem->data4[3], subsystem->data4[4], subsystem->data4[5],
             subsystem->data4[6], subsystem->data4[7]);
    for (char *p = (*admin)->store; *p; p++)
    {
        if (*p == '\\')
        {
            *p = '/';
        }
    }
    return 1;
}

int CryptCATAdminReleaseContext(CatAdmin *admin, uint32_t flags)
{
    free(admin);
    return 1;
}

void *CryptCATAdminAddCatalog(CatAdmin *admin, const uint16_t *file, const uint16_t *name, uint32_t flags)
{
    char source[4096], base[1024], dest[8192];
    to_utf8(file, source, sizeof(source));
    to_utf8(name, base, sizeof(base));
    make_folders(admin->store);
    snprintf(dest, sizeof(dest), "%s/%s", admin->store, base);

    FILE *in = fopen(source, "rb");
    FILE *out = in ? fopen(dest, "wb") : NULL;
    char buffer[65536];
    size_t count;
    int ok = out != NULL;
    while (ok && (count = fread(buffer, 1, sizeof(buffer), in)) > 0)
    {
        ok = fwrite(buffer, 1, count, out) == count;
    }
    ok = ok && !ferror(in);
    if (in)
    {
        fclose(in);
    }
    if (out && fclose(out) != 0)
    {
        ok = 0;
    }
    if (!ok)
    {
        if (out)
        {
            unlink(dest);
        }
        return NULL;
    }
    return strdup(dest);
}

int CryptCATAdminReleaseCatalogContext(CatAdmin *admin, void *catalog, uint32_t flags)
{
    free(catalog);
    return 1;
}

int CryptCATAdminRemoveCatalog(CatAdmin *admin, const uint16_t *name, uint32_t flags)
{
    char base[1024], path[8192];
    to_utf8(name, base, sizeof(base));
    snprintf(path, sizeof(path), "%s/%s", admin->store, base);
    return unlink(path) == 0;
}
