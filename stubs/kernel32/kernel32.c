/* Stand-in for Windows' kernel32.dll INI reader, for running Setup under Mono on Linux (not Microsoft's code).
 * Exports GetPrivateProfileStringW, the one kernel32 function that Setup runs (MultiLanguage, MainControl).
 * Strings are UTF-16; the file is read as UTF-8 and backslashes of its path as '/'; [section] and key match
 * without case; the value is trimmed; the default is copied where the file, section or key is missing.
 * Build: gcc -shared -fPIC -o libkernel32.so kernel32.c; preload it with LD_PRELOAD=<absolute path>. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

typedef uint16_t WCHAR;

/* UTF-16 to a new UTF-8 string */
static char *to_utf8(const WCHAR *w)
{
    size_t n = 0, o = 0;
    while (w[n]) n++;
    char *s = malloc(4 * n + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) s[o++] = c;
        else if (c < 0x800) { s[o++] = 0xC0 | c >> 6; s[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { s[o++] = 0xE0 | c >> 12; s[o++] = 0x80 | (c >> 6 & 0x3F); s[o++] = 0x80 | (c & 0x3F); }
        else { s[o++] = 0xF0 | c >> 18; s[o++] = 0x80 | (c >> 12 & 0x3F); s[o++] = 0x80 | (c >> 6 & 0x3F); s[o++] = 0x80 | (c & 0x3F); }
    }
    s[o] = 0;
    return s;
}

/* Copies UTF-8 s into out as UTF-16, at most size-1 chars and a NUL; returns the chars copied */
static uint32_t copy_utf16(const unsigned char *s, WCHAR *out, uint32_t size)
{
    uint32_t o = 0;
    if (size == 0) return 0;
    while (*s) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*s & 0xC0) == 0x80; more--) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (o + 2 > size - 1) break;
            out[o++] = 0xD800 + ((c - 0x10000) >> 10);
            out[o++] = 0xDC00 + ((c - 0x10000) & 0x3FF);
        } else {
            if (o + 1 > size - 1) break;
            out[o++] = c;
        }
    }
    out[o] = 0;
    return o;
}

static char *trim(char *s)
{
    char *e = s + strlen(s);
    while (isspace((unsigned char)*s)) s++;
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

uint32_t GetPrivateProfileStringW(const WCHAR *app, const WCHAR *key, const WCHAR *def,
                                  WCHAR *ret, uint32_t size, const WCHAR *file)
{
    char *section = to_utf8(app), *name = to_utf8(key), *path = to_utf8(file);
    char *value = NULL, line[4096];
    for (char *p = path; *p; p++)
        if (*p == '\\') *p = '/';

    FILE *f = fopen(path, "r");
    int in_section = 0, first = 1;
    while (f && !value && fgets(line, sizeof line, f)) {
        char *l = line;
        if (first && strncmp(l, "\xEF\xBB\xBF", 3) == 0) l += 3;
        first = 0;
        l = trim(l);
        char *eq = strchr(l, '=');
        if (*l == '[') {
            char *end = strchr(l, ']');
            if (end) *end = 0;
            in_section = strcasecmp(trim(l + 1), section) == 0;
        } else if (in_section && eq) {
            *eq = 0;
            if (strcasecmp(trim(l), name) == 0)
                value = strdup(trim(eq + 1));
        }
    }
    if (f) fclose(f);

    char *def8 = def ? to_utf8(def) : strdup("");
    uint32_t n = copy_utf16((const unsigned char *)(value ? value : def8), ret, size);
    free(section); free(name); free(path); free(value); free(def8);
    return n;
}
