/* Stands in for the two INI functions of Windows' kernel32: GetPrivateProfileString, WritePrivateProfileString. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static char *load(const char *f, char *path, long *n)
{
    int i;
    for (i = 0; f[i] && i < 4095; i++) path[i] = f[i] == '\\' ? '/' : f[i];
    path[i] = 0;
    *n = 0;
    FILE *p = fopen(path, "rb");
    if (!p) return calloc(1, 1);
    fseek(p, 0, SEEK_END); *n = ftell(p); rewind(p);
    char *b = malloc(*n + 1);
    *n = fread(b, 1, *n, p); b[*n] = 0;
    fclose(p);
    return b;
}

static void trim(char **s, char **e)
{
    while (*s < *e && isspace((unsigned char)**s)) (*s)++;
    while (*e > *s && isspace((unsigned char)(*e)[-1])) (*e)--;
}

static int eq(const char *s, const char *e, const char *w)
{
    size_t n = strlen(w);
    return (size_t)(e - s) == n && !strncasecmp(s, w, n);
}

/* Finds key in section app: value [*vs,*ve), its line [*ls,*le); *ins = end of the section's last line (NULL: no section). */
static int find(char *b, const char *app, const char *key, char **vs, char **ve, char **ls, char **le, char **ins)
{
    int in = 0;
    char *p = b;
    *ins = NULL;
    while (*p) {
        char *l = p, *e = strchr(p, '\n'), *s, *t, *q;
        if (!e) e = p + strlen(p);
        p = *e ? e + 1 : e;
        s = l; t = e; trim(&s, &t);
        if (s == t) continue;
        if (*s == '[') {
            if (!(q = memchr(s, ']', t - s))) q = t;
            s++; trim(&s, &q);
            if ((in = eq(s, q, app))) *ins = p;
            continue;
        }
        if (!in) continue;
        *ins = p;
        if (!(q = memchr(s, '=', t - s))) q = t;
        char *k = q;
        trim(&s, &k);
        if (eq(s, k, key)) {
            *vs = q < t ? q + 1 : t; *ve = t; trim(vs, ve);
            *ls = l; *le = p;
            return 1;
        }
    }
    return 0;
}

unsigned GetPrivateProfileString(const char *app, const char *key, const char *def, char *out, unsigned n, const char *file)
{
    char path[4096], *vs, *ve, *ls, *le, *ins;
    long len;
    unsigned c = 0;
    char *b = load(file, path, &len);
    if (!find(b, app, key, &vs, &ve, &ls, &le, &ins)) {
        vs = (char *)(def ? def : "");
        for (ve = vs + strlen(vs); ve > vs && ve[-1] == ' '; ve--);
    }
    if (n) {
        c = ve - vs < n - 1 ? ve - vs : n - 1;
        memcpy(out, vs, c);
        out[c] = 0;
    }
    free(b);
    return c;
}

int WritePrivateProfileString(const char *app, const char *key, const char *val, const char *file)
{
    char path[4096], *vs, *ve, *ls, *le, *ins;
    long len;
    char *b = load(file, path, &len);
    const char *nl = strstr(b, "\r\n") ? "\r\n" : "\n";
    FILE *f;
    if (!find(b, app, key, &vs, &ve, &ls, &le, &ins)) ls = le = ins ? ins : b + len;
    if (!(f = fopen(path, "wb"))) { free(b); return 0; }
    fwrite(b, 1, ls - b, f);
    if (ls > b && ls[-1] != '\n') fputs(nl, f);
    if (!ins) fprintf(f, "[%s]%s", app, nl);
    fprintf(f, "%s=%s%s%s", key, val, nl, le);
    fclose(f);
    free(b);
    return 1;
}
