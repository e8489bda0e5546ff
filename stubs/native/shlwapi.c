/* Stand-in for shlwapi's AssocQueryString on Linux, as DefaultBrowser.Executable asks it for the
 * program of the https "open" association (ASSOCSTR_EXECUTABLE, type 2). The default browser is the
 * file that $LORVITOR_BROWSER names (a browser stand-in such as stubs/windows/bin/chrome.exe); its
 * path goes into the caller's buffer as UTF-16 with S_OK. Unset, or asked anything else, it answers
 * "no association", and the caller goes on to the registry. */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define S_OK 0
#define E_POINTER ((int32_t)0x80004003)
#define NO_ASSOCIATION ((int32_t)0x80070483)

static int same(const uint16_t *text, const char *ascii) {
    for (; *ascii; text++, ascii++) if (*text != (uint16_t)*ascii) return 0;
    return *text == 0;
}

int32_t AssocQueryStringW(uint32_t flags, uint32_t type, const uint16_t *association,
                          const uint16_t *verb, uint16_t *out, uint32_t *length) {
    const char *browser = getenv("LORVITOR_BROWSER");
    uint16_t path[4096];
    char *from, *to = (char *)path;
    size_t left, room = sizeof path - sizeof *path;
    (void)flags;
    if (type != 2 || !association || !same(association, "https") || (verb && !same(verb, "open")) ||
        !browser || !*browser || !length) return NO_ASSOCIATION;
    iconv_t utf16 = iconv_open("UTF-16LE", "UTF-8");
    from = (char *)browser; left = strlen(browser);
    size_t done = iconv(utf16, &from, &left, &to, &room);
    iconv_close(utf16);
    if (done == (size_t)-1) return NO_ASSOCIATION;
    uint32_t count = (uint32_t)((uint16_t *)to - path);
    path[count++] = 0;
    if (!out || *length < count) { *length = count; return E_POINTER; }
    memcpy(out, path, count * sizeof *path);
    *length = count;
    return S_OK;
}

int32_t AssocQueryString(uint32_t flags, uint32_t type, const uint16_t *association,
                         const uint16_t *verb, uint16_t *out, uint32_t *length) {
    return AssocQueryStringW(flags, type, association, verb, out, length);
}
