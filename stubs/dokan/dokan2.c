/*
 * STAND-IN for the Dokany driver's user-mode library (native "dokan2"), which the DokanNet package calls
 * and which this machine lacks (Dokany is a Windows file-system driver). Only the entry points DokanNet
 * calls for what GarroliaVol's service does: initialise, create a file system, close it, shut down.
 * Creating a file system makes the requested mount point exist (a folder of that name) and reports the
 * volume mounted through the operations' Mounted; closing it calls Unmounted and removes the folder with
 * all that was put in it, as a RAM drive's contents go with it. Only a folder it made itself is removed: a
 * mount point that is already there is refused.
 * No file requests are routed: the volume's files stay with RamFs. Built by GarroliaVol.csproj with gcc.
 */
#define _GNU_SOURCE   /* nftw */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/stat.h>
#include <ftw.h>

typedef uint16_t wchar16;

/* DOKAN_OPTIONS as DokanNet lays it out (Pack = 4): only the mount point is read. */
#pragma pack(push, 4)
typedef struct { uint16_t Version; uint8_t SingleThread; uint32_t Options; uint64_t GlobalContext;
                 const wchar16 *MountPoint; } Options;
typedef struct { int64_t Context; uint64_t DokanContext; void *DokanOptions; void *ProcessingContext;
                 uint32_t ProcessId; uint8_t IsDirectory, DeleteOnClose, PagingIo, SynchronousIo, Nocache, WriteToEndOfFile; } FileInfo;
#pragma pack(pop)

typedef int32_t (*MountedFn)(const wchar16 *mountPoint, FileInfo *info);
typedef int32_t (*UnmountedFn)(FileInfo *info);
typedef void (*WaitFn)(void *context, uint8_t timedOut);
enum { OP_MOUNTED = 20, OP_UNMOUNTED = 21 };   /* slots in DOKAN_OPERATIONS */

typedef struct {
    void **ops; Options *options; wchar16 *mount; char path[1024];
    int running; WaitFn wait; void *waitContext;
} Instance;

static void to_utf8(const wchar16 *w, char *out, size_t n)
{
    size_t o = 0;
    for (; w && *w && o + 4 < n; w++) {
        uint32_t c = *w;
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else { out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | (c >> 6 & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[o] = 0;
}

void DokanInit(void) { }
void DokanShutdown(void) { }

int32_t DokanCreateFileSystem(Options *options, void **operations, Instance **instance)
{
    Instance *in = calloc(1, sizeof *in);
    size_t len = 0;
    while (options->MountPoint && options->MountPoint[len]) len++;
    in->mount = calloc(len + 1, sizeof(wchar16));
    memcpy(in->mount, options->MountPoint, len * sizeof(wchar16));
    in->ops = operations; in->options = options;
    to_utf8(in->mount, in->path, sizeof in->path);
    if (mkdir(in->path, 0700) != 0) { free(in->mount); free(in); return -5; }   /* DOKAN_MOUNT_ERROR */
    in->running = 1;
    FileInfo info = { .DokanOptions = options };
    if (in->ops[OP_MOUNTED]) ((MountedFn)in->ops[OP_MOUNTED])(in->mount, &info);
    *instance = in;
    return 0;
}

static int remove_one(const char *path, const struct stat *st, int flag, struct FTW *ftw) { return remove(path); }

int32_t DokanIsFileSystemRunning(Instance *in) { return in && in->running; }

int32_t DokanRegisterWaitForFileSystemClosed(Instance *in, void **handle, WaitFn callback, void *context, uint32_t ms)
{
    in->wait = callback; in->waitContext = context; *handle = in;
    return 1;
}

int32_t DokanUnregisterWaitForFileSystemClosed(Instance *in, int32_t waitForCallbacks) { in->wait = NULL; return 1; }

uint32_t DokanWaitForFileSystemClosed(Instance *in, uint32_t ms)
{
    for (uint32_t waited = 0; in->running; waited += 10) {
        if (ms != 0xFFFFFFFF && waited >= ms) return 0x102;   /* WAIT_TIMEOUT */
        usleep(10000);
    }
    return 0;
}

void DokanCloseHandle(Instance *in)
{
    if (!in) return;
    if (in->running) {
        in->running = 0;
        FileInfo info = { .DokanOptions = in->options };
        if (in->ops[OP_UNMOUNTED]) ((UnmountedFn)in->ops[OP_UNMOUNTED])(&info);
        nftw(in->path, remove_one, 16, FTW_DEPTH | FTW_PHYS);
        if (in->wait) in->wait(in->waitContext, 0);
    }
    /* The instance itself is kept: DokanNet may still ask about it after closing it. */
}
