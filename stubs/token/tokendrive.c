/*
 * Stand-in for the USB token's drive (a device): preloaded into the program (LD_PRELOAD), it reports the
 * mount point named by TOKEN_DRIVE as an ISO 9660 file system, the read-only CD-ROM drive a token shows,
 * so that Mono's DriveInfo sees a ready CD-ROM drive there. Every other path is answered by the system.
 * Build: gcc -shared -fPIC -o tokendrive.so tokendrive.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <sys/vfs.h>

#define ISO9660_SUPER_MAGIC 0x9660

static int is_token_drive(const char *path)
{
    const char *drive = getenv("TOKEN_DRIVE");
    return drive != NULL && path != NULL && strcmp(path, drive) == 0;
}

int statfs(const char *path, struct statfs *buf)
{
    int (*real_statfs)(const char *, struct statfs *) = dlsym(RTLD_NEXT, "statfs");
    int result = real_statfs(path, buf);
    if (result == 0 && is_token_drive(path))
        buf->f_type = ISO9660_SUPER_MAGIC;
    return result;
}

int statfs64(const char *path, struct statfs64 *buf)
{
    int (*real_statfs64)(const char *, struct statfs64 *) = dlsym(RTLD_NEXT, "statfs64");
    int result = real_statfs64(path, buf);
    if (result == 0 && is_token_drive(path))
        buf->f_type = ISO9660_SUPER_MAGIC;
    return result;
}
