/* Stand-in for the Windows API (kernel32) on Linux under Mono: only the two INI
   calls that ConEncDec and AIODVFileList import, with the Windows behaviour they use.
   Built by stubs/kernel32.targets to libkernel32.so beside the programs. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Paths arrive in Windows form: a backslash is a folder separator. */
static char *unix_path(const char *path)
{
    char *p = strdup(path), *c;
    for (c = p; *c; c++)
        if (*c == '\\')
            *c = '/';
    return p;
}

static char *read_file(const char *path)
{
    char *p = unix_path(path), *data = NULL;
    FILE *f = fopen(p, "rb");
    long n;
    free(p);
    if (f == NULL)
        return NULL;
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    fseek(f, 0, SEEK_SET);
    data = calloc(n + 1, 1);
    if (fread(data, 1, n, f) != (size_t)n)
        n = 0;
    data[n] = '\0';
    fclose(f);
    return data;
}

/* The [name] of a section line, or the name of a key=value line, without blanks. */
static int name_is(const char *start, const char *end, const char *name)
{
    while (start < end && isspace((unsigned char)*start))
        start++;
    while (end > start && isspace((unsigned char)end[-1]))
        end--;
    return (size_t)(end - start) == strlen(name) && strncasecmp(start, name, end - start) == 0;
}

/* Finds key in section: *line is where its line starts (NULL when it isn't there),
   *next where the line after it starts, *insert where a new key of the section goes
   (NULL when the section isn't there). */
static void find_key(char *data, const char *section, const char *key, char **line, char **next, char **insert)
{
    char *p = data, *end, *eq;
    int in_section = 0;
    *line = *insert = NULL;
    while (*p) {
        char *s = p;
        end = p + strcspn(p, "\r\n");
        p = end + strspn(end, "\r\n");
        while (s < end && isspace((unsigned char)*s))
            s++;
        if (*s == '[') {
            char *close = memchr(s, ']', end - s);
            in_section = close != NULL && name_is(s + 1, close, section);
            if (in_section)
                *insert = p;
            continue;
        }
        if (!in_section || s == end)
            continue;
        *insert = p;
        eq = memchr(s, '=', end - s);
        if (eq != NULL && name_is(s, eq, key)) {
            *line = s;
            *next = p;
            return;
        }
    }
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *path)
{
    char *data = read_file(path), *line = NULL, *next, *insert;
    const char *value = def ? def : "";
    size_t n;
    if (data != NULL)
        find_key(data, section, key, &line, &next, &insert);
    if (line != NULL) {
        char *end = line + strcspn(line, "\r\n");
        value = strchr(line, '=') + 1;
        while (value < end && isspace((unsigned char)*value))
            value++;
        while (end > value && isspace((unsigned char)end[-1]))
            end--;
        *end = '\0';
    }
    n = strlen(value);
    if (size <= 0)
        n = 0;
    else if (n > (size_t)size - 1)
        n = size - 1;
    if (size > 0) {
        memcpy(ret, value, n);
        ret[n] = '\0';
    }
    free(data);
    return (int)n;
}

long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *path)
{
    char *data = read_file(path), *line, *next, *insert, *p;
    FILE *f;
    if (val == NULL)
        val = "";
    if (data == NULL)
        data = calloc(1, 1);
    find_key(data, section, key, &line, &next, &insert);
    p = unix_path(path);
    f = fopen(p, "wb");
    free(p);
    if (f == NULL) {
        free(data);
        return 0;
    }
    if (line != NULL) {
        fwrite(data, 1, line - data, f);
        fprintf(f, "%s=%s\r\n", key, val);
        fputs(next, f);
    } else if (insert != NULL) {
        fwrite(data, 1, insert - data, f);
        if (insert > data && insert[-1] != '\n')
            fputs("\r\n", f);
        fprintf(f, "%s=%s\r\n", key, val);
        fputs(insert, f);
    } else {
        fputs(data, f);
        if (*data && data[strlen(data) - 1] != '\n')
            fputs("\r\n", f);
        fprintf(f, "[%s]\r\n%s=%s\r\n", section, key, val);
    }
    fclose(f);
    free(data);
    return 1;
}
