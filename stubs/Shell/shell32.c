/*
 * Stand-in for the Windows shell, shell32.dll: the three calls a plug-in makes to show files in
 * Explorer. An item ID list is the item's path; SHParseDisplayName gives one for a file or folder
 * that exists. SHOpenFolderAndSelectItems opens nothing: it reports the folder and the items it was
 * asked to select, one line, on standard error and at the end of the file SHELL_STANDIN_LOG names.
 * Built by the build (stubs/AutoCAD/AutoCAD.csproj) with the machine's C compiler as libshell32.so,
 * which Mono loads for DllImport("shell32.dll").
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define S_OK 0
#define E_INVALIDARG ((int)0x80070057)
#define E_FILE_NOT_FOUND ((int)0x80070002)

/* UTF-16 (as Mono passes a Unicode string) to a new UTF-8 string. */
static char *utf8_from_utf16(const uint16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *result = malloc(length * 3 + 1), *out = result;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *out++ = (char)c;
        else if (c < 0x800) { *out++ = (char)(0xC0 | c >> 6); *out++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *out++ = (char)(0xE0 | c >> 12); *out++ = (char)(0x80 | (c >> 6 & 0x3F)); *out++ = (char)(0x80 | (c & 0x3F)); }
        else { *out++ = (char)(0xF0 | c >> 18); *out++ = (char)(0x80 | (c >> 12 & 0x3F)); *out++ = (char)(0x80 | (c >> 6 & 0x3F)); *out++ = (char)(0x80 | (c & 0x3F)); }
    }
    *out = 0;
    return result;
}

int SHParseDisplayName(const uint16_t *name, void *bindingContext, void **itemIdList, uint32_t attributesIn, uint32_t *attributesOut)
{
    (void)bindingContext;
    (void)attributesIn;
    if (itemIdList) *itemIdList = NULL;
    if (attributesOut) *attributesOut = 0;
    if (!name || !itemIdList) return E_INVALIDARG;
    char *path = utf8_from_utf16(name);
    struct stat info;
    if (stat(path, &info) != 0) {
        free(path);
        return E_FILE_NOT_FOUND;
    }
    *itemIdList = path;
    return S_OK;
}

static void report(FILE *stream, const char *folder, uint32_t count, char **items)
{
    fprintf(stream, "Explorer stand-in: open \"%s\"", folder);
    for (uint32_t i = 0; i < count; i++) fprintf(stream, i == 0 ? ", select \"%s\"" : ", \"%s\"", items[i] ? items[i] : "");
    fprintf(stream, "\n");
}

int SHOpenFolderAndSelectItems(void *folder, uint32_t count, void **items, uint32_t flags)
{
    (void)flags;
    if (!folder || (count > 0 && !items)) return E_INVALIDARG;
    report(stderr, folder, count, (char **)items);
    const char *log = getenv("SHELL_STANDIN_LOG");
    if (log && *log) {
        FILE *file = fopen(log, "a");
        if (file) {
            report(file, folder, count, (char **)items);
            fclose(file);
        }
    }
    return S_OK;
}

void ILFree(void *itemIdList)
{
    free(itemIdList);
}
