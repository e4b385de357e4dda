/* Stand-in for the two kernel32.dll calls that SetupGate's RecoveryControl makes (CreateFile and
 * GetFinalPathNameByHandle), for running it under Mono on Linux. Mono looks the names up among the
 * process's own symbols, so the built library is loaded with LD_PRELOAD. A handle is the file
 * descriptor of the opened path; errors are reported as Windows error codes through errno, which
 * Mono hands to Marshal.GetLastWin32Error. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#define INVALID_HANDLE_VALUE ((intptr_t)-1)

static int WindowsError(int error) {
  switch (error) {
    case ENOENT: return 2;        /* ERROR_FILE_NOT_FOUND */
    case ENOTDIR: return 3;       /* ERROR_PATH_NOT_FOUND */
    case EACCES: case EPERM: return 5; /* ERROR_ACCESS_DENIED */
    case EBADF: return 6;         /* ERROR_INVALID_HANDLE */
    case ENAMETOOLONG: return 206; /* ERROR_FILENAME_EXCED_RANGE */
    default: return 31;           /* ERROR_GEN_FAILURE */
  }
}

/* Converts between UTF-16 (Mono's Unicode strings) and UTF-8 (Linux paths); returns the bytes
 * written, or -1 when the text does not fit or does not convert. */
static long Convert(const char *from, const char *to, const char *in, size_t length, char *out, size_t size) {
  iconv_t cd = iconv_open(to, from);
  if (cd == (iconv_t)-1) return -1;
  char *source = (char *)in, *target = out;
  size_t left = length, room = size;
  size_t done = iconv(cd, &source, &left, &target, &room);
  iconv_close(cd);
  return done == (size_t)-1 ? -1 : (long)(size - room);
}

intptr_t CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template_file) {
  (void)access; (void)share; (void)security; (void)flags; (void)template_file;
  size_t length = 0;
  while (name[length]) length++;
  char path[PATH_MAX];
  long bytes = Convert("UTF-16LE", "UTF-8", (const char *)name, length * 2, path, sizeof path - 1);
  if (bytes < 0) { errno = 123; return INVALID_HANDLE_VALUE; } /* ERROR_INVALID_NAME */
  path[bytes] = 0;
  if (disposition != 3) { errno = 87; return INVALID_HANDLE_VALUE; } /* only OPEN_EXISTING; ERROR_INVALID_PARAMETER */
  int fd = open(path, O_PATH | O_CLOEXEC);
  if (fd < 0) { errno = WindowsError(errno); return INVALID_HANDLE_VALUE; }
  return fd;
}

uint32_t GetFinalPathNameByHandle(intptr_t handle, uint16_t *buffer, uint32_t size, uint32_t flags) {
  (void)flags;
  char link[64], path[PATH_MAX + 4] = "\\\\?\\";
  snprintf(link, sizeof link, "/proc/self/fd/%ld", (long)handle);
  ssize_t n = readlink(link, path + 4, PATH_MAX - 1);
  if (n < 0) { errno = WindowsError(errno == ENOENT ? EBADF : errno); return 0; }
  n += 4;
  uint16_t wide[PATH_MAX + 4];
  long bytes = Convert("UTF-8", "UTF-16LE", path, (size_t)n, (char *)wide, sizeof wide);
  if (bytes < 0) { errno = 123; return 0; }
  uint32_t chars = (uint32_t)(bytes / 2);
  if (chars >= size) return chars + 1; /* too small: the size needed, terminator included */
  memcpy(buffer, wide, (size_t)bytes);
  buffer[chars] = 0;
  return chars;
}
