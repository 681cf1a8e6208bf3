/*
 * Stand-in for user32.dll's MessageBoxW on Linux, where there is no window to show a box in.
 * It writes the caption and the text to standard error. A Yes/No/Cancel box reads one line from
 * standard input: "y" is IDYES, "n" is IDNO, anything else or the end of input is IDCANCEL.
 * Every other box returns IDOK. The build places it as user32.dll.so beside
 * ReleasePublisher.Services.dll.
 */
#include <stdint.h>
#include <stdio.h>

#define MB_TYPEMASK 0x0000000Fu
#define MB_YESNOCANCEL 0x00000003u
#define IDOK 1
#define IDCANCEL 2
#define IDYES 6
#define IDNO 7

/* Writes UTF-16 text as UTF-8. */
static void put_utf8(const uint16_t *text)
{
    for (; text && *text; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80) {
            fputc((int)c, stderr);
        } else if (c < 0x800) {
            fputc(0xC0 | (c >> 6), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        } else if (c < 0x10000) {
            fputc(0xE0 | (c >> 12), stderr);
            fputc(0x80 | ((c >> 6) & 0x3F), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        } else {
            fputc(0xF0 | (c >> 18), stderr);
            fputc(0x80 | ((c >> 12) & 0x3F), stderr);
            fputc(0x80 | ((c >> 6) & 0x3F), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        }
    }
}

int MessageBoxW(void *owner, const uint16_t *text, const uint16_t *caption, uint32_t type)
{
    (void)owner;
    fputs("[", stderr);
    put_utf8(caption);
    fputs("]\n", stderr);
    put_utf8(text);
    fputs("\n", stderr);
    if ((type & MB_TYPEMASK) != MB_YESNOCANCEL)
        return IDOK;
    fputs("Yes/No/Cancel [y/n/c]: ", stderr);
    fflush(stderr);
    char line[64];
    if (!fgets(line, sizeof line, stdin))
        return IDCANCEL;
    int single = line[1] == '\n' || line[1] == '\0';
    return single && line[0] == 'y' ? IDYES : single && line[0] == 'n' ? IDNO : IDCANCEL;
}
