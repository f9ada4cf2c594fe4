/* Thay cho GetPrivateProfileStringW / WritePrivateProfileStringW của kernel32.dll (Windows):
 * Mono trên Linux nạp libkernel32.so cạnh exe cho [DllImport("kernel32")] của NoticeSeen.
 * Chuỗi vào là UTF-16 (wchar_t 2 byte của Windows); file INI đọc/ghi UTF-8, xuống dòng CRLF.
 * Tên section và key so không phân biệt hoa thường (chữ ASCII). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t WCHAR;

/* UTF-16 → UTF-8 (malloc). */
static char *utf8(const WCHAR *s)
{
    size_t n = 0;
    while (s[n]) n++;
    unsigned char *o = malloc(n * 3 + 1), *p = o;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return (char *)o;
}

/* Chép s[0..n) (UTF-8) sang buf kiểu Windows: cắt còn size-1 ký tự + NUL, trả số ký tự đã chép. */
static uint32_t copy_out(const char *s, size_t n, WCHAR *buf, uint32_t size)
{
    const unsigned char *u = (const unsigned char *)s, *e = u + n;
    uint32_t k = 0;
    if (size == 0) return 0;
    while (u < e && k < size - 1) {
        uint32_t c = *u++;
        if (c >= 0xF0) { c = (c & 7) << 18; c |= (*u++ & 63) << 12; c |= (*u++ & 63) << 6; c |= *u++ & 63; }
        else if (c >= 0xE0) { c = (c & 15) << 12; c |= (*u++ & 63) << 6; c |= *u++ & 63; }
        else if (c >= 0xC0) { c = (c & 31) << 6; c |= *u++ & 63; }
        if (c >= 0x10000) {
            if (k + 2 > size - 1) break;
            c -= 0x10000;
            buf[k++] = 0xD800 + (c >> 10);
            c = 0xDC00 + (c & 0x3FF);
        }
        buf[k++] = c;
    }
    buf[k] = 0;
    return k;
}

static char *load(const char *path, size_t *n)
{
    char *t = NULL;
    *n = 0;
    FILE *f = fopen(path, "rb");
    if (!f) return calloc(1, 1);
    fseek(f, 0, SEEK_END);
    long len = ftell(f);
    fseek(f, 0, SEEK_SET);
    t = malloc(len + 1);
    *n = fread(t, 1, len, f);
    t[*n] = 0;
    fclose(f);
    return t;
}

static int blank(char c) { return c == ' ' || c == '\t'; }

/* Tìm key trong section (lần đầu gặp). Vị trí trong t, -1 là không có:
 * sec  — đã gặp section; ins — chỗ chèn key mới (sau dòng cuối không trống của section);
 * k0..k1 — tên key (k0 < 0: không có key); v0..v1 — giá trị, đã bỏ khoảng trắng hai đầu; eol — cuối dòng. */
struct hit { long sec, ins, k0, k1, v0, v1, eol; };

static struct hit scan(const char *t, size_t n, const char *sec, const char *key)
{
    struct hit h = { -1, -1, -1, -1, -1, -1, -1 };
    size_t sl = strlen(sec), kl = strlen(key), i, bom = n >= 3 && !memcmp(t, "\xEF\xBB\xBF", 3) ? 3 : 0;
    int in = 0;
    for (i = bom; i < n; ) {
        size_t a = i, e, nx;
        const char *nl = memchr(t + i, '\n', n - i);
        nx = nl ? (size_t)(nl - t) + 1 : n;
        e = nl ? (size_t)(nl - t) : n;
        if (e > a && t[e - 1] == '\r') e--;
        i = nx;
        while (a < e && blank(t[a])) a++;
        size_t z = e;
        while (z > a && blank(t[z - 1])) z--;
        if (a == z) continue;
        if (t[a] == '[') {
            size_t b = a + 1, c;
            const char *r = memchr(t + b, ']', z - b);
            c = r ? (size_t)(r - t) : z;
            while (b < c && blank(t[b])) b++;
            while (c > b && blank(t[c - 1])) c--;
            in = c - b == sl && !strncasecmp(t + b, sec, sl);
            if (in && h.sec < 0) h.sec = h.ins = nx;
            continue;
        }
        if (!in) continue;
        h.ins = nx;
        const char *q = memchr(t + a, '=', z - a);
        size_t k1 = q ? (size_t)(q - t) : z, v0 = q ? k1 + 1 : z;
        while (k1 > a && blank(t[k1 - 1])) k1--;
        while (v0 < z && blank(t[v0])) v0++;
        if (k1 - a == kl && !strncasecmp(t + a, key, kl)) {
            h.k0 = a; h.k1 = k1; h.v0 = v0; h.v1 = z; h.eol = e;
            return h;
        }
    }
    return h;
}

uint32_t GetPrivateProfileStringW(const WCHAR *section, const WCHAR *key, const WCHAR *def,
                                  WCHAR *buf, uint32_t size, const WCHAR *file)
{
    char *sec = utf8(section), *k = utf8(key), *path = utf8(file), *d = utf8(def ? def : (const WCHAR[]){ 0 });
    size_t n;
    char *t = load(path, &n);
    struct hit h = scan(t, n, sec, k);
    uint32_t r;
    if (h.k0 >= 0) {
        const char *v = t + h.v0;
        size_t vl = h.v1 - h.v0;
        /* Giá trị nằm trong cặp nháy đơn hoặc kép thì bỏ nháy, như Windows. */
        if (vl >= 2 && (v[0] == '"' || v[0] == '\'') && v[vl - 1] == v[0]) { v++; vl -= 2; }
        r = copy_out(v, vl, buf, size);
    } else {
        /* Không có key: trả giá trị mặc định, bỏ khoảng trắng cuối. */
        size_t dl = strlen(d);
        while (dl && blank(d[dl - 1])) dl--;
        r = copy_out(d, dl, buf, size);
    }
    free(sec); free(k); free(path); free(d); free(t);
    return r;
}

int WritePrivateProfileStringW(const WCHAR *section, const WCHAR *key, const WCHAR *value, const WCHAR *file)
{
    char *sec = utf8(section), *k = utf8(key), *v = utf8(value), *path = utf8(file);
    size_t n;
    char *t = load(path, &n);
    struct hit h = scan(t, n, sec, k);
    int ok = 0;
    FILE *f = fopen(path, "wb");
    if (f) {
        const char *nl = n && t[n - 1] != '\n' ? "\r\n" : "";
        if (h.k0 >= 0)                      /* có key: thay giá trị, giữ tên key như trong file */
            ok = fwrite(t, 1, h.k0, f) == (size_t)h.k0
                && fprintf(f, "%.*s=%s", (int)(h.k1 - h.k0), t + h.k0, v) >= 0
                && fwrite(t + h.eol, 1, n - h.eol, f) == n - h.eol;
        else if (h.sec >= 0)                /* có section: thêm key sau dòng cuối của section */
            ok = fwrite(t, 1, h.ins, f) == (size_t)h.ins
                && fprintf(f, "%s%s=%s\r\n", h.ins == (long)n ? nl : "", k, v) >= 0
                && fwrite(t + h.ins, 1, n - h.ins, f) == n - h.ins;
        else                                /* chưa có section (hay chưa có file): thêm vào cuối */
            ok = fwrite(t, 1, n, f) == n
                && fprintf(f, "%s[%s]\r\n%s=%s\r\n", nl, sec, k, v) >= 0;
        ok = fclose(f) == 0 && ok;
    }
    free(sec); free(k); free(v); free(path); free(t);
    return ok;
}
