/* Stand-in for the kernel32 functions the launcher declares, for Mono on Linux (loaded with LD_PRELOAD):
   the INI profile calls read and write the real file; strings arrive as UTF-16 and the file holds UTF-8. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>

static char *narrow(const uint16_t *s)
{
    size_t n = 0; while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0; return out;
}
static char *load(const char *path)
{
    FILE *file = fopen(path, "rb"); if (!file) return calloc(1, 1);
    fseek(file, 0, SEEK_END); long size = ftell(file); rewind(file);
    char *text = malloc(size + 1); text[fread(text, 1, size, file)] = 0; fclose(file);
    return text;
}
static int blank(char c) { return c == ' ' || c == '\t' || c == '\r'; }
/* Returns 1 with [*from, *to) the key's value, 0 with *from where a key line goes in the section, -1 without the section. */
static int find(const char *text, const char *section, const char *key, size_t *from, size_t *to)
{
    int result = -1, inside = 0;
    for (const char *line = text; *line; )
    {
        const char *end = strchr(line, '\n'), *next; if (!end) end = line + strlen(line);
        next = *end ? end + 1 : end;
        while (line < end && blank(*line)) line++;
        if (*line == '[')
        {
            const char *close = memchr(line, ']', end - line);
            inside = close && (size_t)(close - line - 1) == strlen(section) && !strncasecmp(line + 1, section, close - line - 1);
            if (inside) { result = 0; *from = next - text; }
        }
        else if (inside && line < end)
        {
            const char *equals = memchr(line, '=', end - line), *name = equals;
            while (name && name > line && blank(name[-1])) name--;
            if (equals && (size_t)(name - line) == strlen(key) && !strncasecmp(line, key, name - line))
            {
                const char *value = equals + 1, *stop = end;
                while (value < stop && blank(*value)) value++;
                while (stop > value && blank(stop[-1])) stop--;
                *from = value - text; *to = stop - text; return 1;
            }
            *from = next - text;
        }
        line = next;
    }
    return result;
}
unsigned GetPrivateProfileInt(const uint16_t *section, const uint16_t *key, int fallback, const uint16_t *path)
{
    char *s = narrow(section), *k = narrow(key), *p = narrow(path), *text = load(p);
    size_t from, to; unsigned result = fallback;
    if (find(text, s, k, &from, &to) == 1) result = strtoul(text + from, NULL, 10);
    free(s); free(k); free(p); free(text);
    return result;
}
int WritePrivateProfileString(const uint16_t *section, const uint16_t *key, const uint16_t *value, const uint16_t *path)
{
    char *s = narrow(section), *k = narrow(key), *v = narrow(value), *p = narrow(path), *text = load(p);
    size_t from = strlen(text), to; int found = find(text, s, k, &from, &to), written = 0;
    FILE *file = fopen(p, "wb");
    if (file)
    {
        if (found == 1) fprintf(file, "%.*s%s%s", (int)from, text, v, text + to);
        else
        {
            const char *newline = from > 0 && text[from - 1] != '\n' ? "\n" : "";
            if (found == 0) fprintf(file, "%.*s%s%s=%s\n%s", (int)from, text, newline, k, v, text + from);
            else fprintf(file, "%s%s[%s]\n%s=%s\n", text, newline, s, k, v);
        }
        written = fclose(file) == 0;
    }
    free(s); free(k); free(v); free(p); free(text);
    return written;
}
/* The pipe handle is the socket Mono's named pipe runs on, and its peer's credentials name the client process. */
int GetNamedPipeClientProcessId(intptr_t pipe, unsigned *process)
{
    struct ucred peer; socklen_t size = sizeof peer;
    if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &peer, &size) != 0) return 0;
    *process = peer.pid; return 1;
}
