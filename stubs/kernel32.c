/*
 * Stand-in for the Windows volume device behind kernel32's CreateFile and DeviceIoControl, loaded
 * with LD_PRELOAD so that Usn.Read runs here. CreateFile("\\.\PATH") opens PATH read-only as the
 * volume's USN journal: an 8-byte journal id followed by USN records back to back. A record's USN
 * is its offset after the journal id, as a USN is an offset into the NTFS $J stream.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define FSCTL_QUERY_USN_JOURNAL 0x000900F4u
#define FSCTL_READ_USN_JOURNAL 0x000900BBu

void *CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *template_file)
{
    char path[4096];
    size_t n = 0;
    /* The name is UTF-16; the "\\.\" device prefix is skipped and the rest written as UTF-8. */
    for (const uint16_t *c = name + 4; *c && n + 3 < sizeof path; c++) {
        if (*c < 0x80) path[n++] = (char)*c;
        else if (*c < 0x800) { path[n++] = (char)(0xC0 | *c >> 6); path[n++] = (char)(0x80 | (*c & 0x3F)); }
        else { path[n++] = (char)(0xE0 | *c >> 12); path[n++] = (char)(0x80 | (*c >> 6 & 0x3F)); path[n++] = (char)(0x80 | (*c & 0x3F)); }
    }
    path[n] = 0;
    int fd = open(path, O_RDONLY);
    return (void *)(intptr_t)fd; /* -1, INVALID_HANDLE_VALUE, with errno set when the file is missing */
}

static int32_t read_int32(int fd, int64_t at)
{
    int32_t value = 0;
    return pread(fd, &value, 4, at) == 4 ? value : 0;
}

int DeviceIoControl(void *handle, uint32_t code, const uint8_t *input, int input_size, uint8_t *output, int output_size, int *returned, void *overlapped)
{
    int fd = (int)(intptr_t)handle;
    struct stat info;
    if (fstat(fd, &info) != 0) return 0;
    int64_t end = info.st_size - 8, first = 0; /* records run from USN 0 to the end of the file */
    if (code == FSCTL_QUERY_USN_JOURNAL) {
        if (output_size < 56) { errno = EINVAL; return 0; }
        memset(output, 0, 56);
        if (pread(fd, output, 8, 0) != 8) { errno = EIO; return 0; }
        memcpy(output + 8, &first, 8);   /* FirstUsn */
        memcpy(output + 16, &end, 8);    /* NextUsn */
        memcpy(output + 24, &first, 8);  /* LowestValidUsn */
        memcpy(output + 32, &end, 8);    /* MaxUsn */
        *returned = 56;
        return 1;
    }
    if (code != FSCTL_READ_USN_JOURNAL || input_size < 8 || output_size < 8) { errno = EINVAL; return 0; }
    int64_t usn, at;
    memcpy(&usn, input, 8);
    /* Whole records that fit are returned as they are; bytes that do not form a whole record go out
       as they are too, so the caller's own checks see them. */
    for (at = 8; usn < end;) {
        int32_t length = read_int32(fd, usn + 8);
        if (length < 8 || usn + length > end) {
            int64_t rest = end - usn < output_size - at ? end - usn : output_size - at;
            if (pread(fd, output + at, rest, usn + 8) != rest) { errno = EIO; return 0; }
            at += rest; usn += rest;
            break;
        }
        if (at + length > output_size) break;
        if (pread(fd, output + at, length, usn + 8) != length) { errno = EIO; return 0; }
        at += length; usn += length;
    }
    memcpy(output, &usn, 8);
    *returned = (int)at;
    return 1;
}
