/* Stand-in for the Viewer's native file dialogs plugin (PCNativeDialogs, called by NativeDialogs.cs): no window
   is shown; each dialog answers at once from a setting, as if the user had chosen there:
     EVVIREL_DIALOG_OPEN    the file(s) an open dialog selects (several separated by ';')
     EVVIREL_DIALOG_SAVE    the file a save dialog (also video, export to exe) names
     EVVIREL_DIALOG_FOLDER  the folder a folder dialog selects
     EVVIREL_DIALOG_COLOR   the colour a colour picker picks (0xAARRGGBB)
   An unset or empty setting is a cancelled dialog. Strings are UTF-16 both ways (CharSet.Unicode).
   Mapped to libPCNativeDialogs.so for Mono by Viewer.dll.config (stubs/Win32). */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar16;
typedef void (*files_cb)(int32_t count, wchar16 **paths, int32_t state);
typedef void (*item_cb)(int32_t state, const wchar16 *path);
typedef void (*file_index_cb)(int32_t state, const wchar16 *path, uint32_t index);
typedef void (*video_cb)(int32_t state, const wchar16 *path, const wchar16 *quality);
typedef void (*exe_cb)(int32_t state, const wchar16 *path, int32_t exportIssues);
typedef void (*color_cb)(int32_t state, int32_t color);
typedef void (*log_cb)(const wchar16 *message);

/* UTF-8 of [s, s+n) as a new UTF-16 string. */
static wchar16 *widen(const char *s, size_t n)
{
    wchar16 *w = malloc((n + 1) * 2 * sizeof(wchar16)), *o = w;
    const unsigned char *p = (const unsigned char *)s, *end = p + n;
    while (p < end) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && p < end) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; *o++ = 0xD800 | (c >> 10); *o++ = 0xDC00 | (c & 0x3FF); }
        else *o++ = (wchar16)c;
    }
    *o = 0;
    return w;
}

/* The setting's value, or NULL when unset or empty (the dialog is cancelled). */
static const char *setting(const char *name)
{
    const char *v = getenv(name);
    return v && *v ? v : NULL;
}

static void answer_item(item_cb cb, const char *name)
{
    const char *v = setting(name);
    wchar16 *w = widen(v ? v : "", v ? strlen(v) : 0);
    cb(v != NULL, w);
    free(w);
}

void SetLogCallback(log_cb callback) { }

void _openSelectFileDialog(files_cb cb, wchar16 **filterNames, wchar16 **filterValues, int32_t filterCount,
                           int32_t allowMultiSelect, const wchar16 *parentWindowName)
{
    const char *v = setting("EVVIREL_DIALOG_OPEN");
    wchar16 *paths[64];
    int32_t n = 0;
    while (v && n < 64 && (allowMultiSelect || n == 0)) {
        const char *sep = strchr(v, ';');
        size_t len = sep ? (size_t)(sep - v) : strlen(v);
        if (len) paths[n++] = widen(v, len);
        v = sep ? sep + 1 : NULL;
    }
    cb(n, paths, n > 0);
    while (n > 0) free(paths[--n]);
}

void _openSaveFileDialog(item_cb cb, const wchar16 *tempName, const wchar16 *filter, const wchar16 *defaultExtension,
                         const wchar16 *parentWindowName)
{
    answer_item(cb, "EVVIREL_DIALOG_SAVE");
}

/* The filter the dialog opened on stays the chosen one. */
void PC_ShowSaveFileDialog(file_index_cb cb, const wchar16 *title, const wchar16 *defaultFileName, const wchar16 *filter,
                           uint32_t defaultFilterIndex, void *parentWindow)
{
    const char *v = setting("EVVIREL_DIALOG_SAVE");
    wchar16 *w = widen(v ? v : "", v ? strlen(v) : 0);
    cb(v != NULL, w, defaultFilterIndex);
    free(w);
}

/* The quality the dialog preselected stays the chosen one. */
void _openSaveVideoDialog(video_cb cb, const wchar16 *tempName, const wchar16 *filter, int32_t selectedQualityID,
                          const wchar16 *parentWindowName, const wchar16 *selectedExtension, wchar16 **quality, int32_t qualityCount)
{
    static const wchar16 none[1] = { 0 };
    const char *v = setting("EVVIREL_DIALOG_SAVE");
    wchar16 *w = widen(v ? v : "", v ? strlen(v) : 0);
    cb(v != NULL, w, selectedQualityID >= 0 && selectedQualityID < qualityCount ? quality[selectedQualityID] : none);
    free(w);
}

void _openExportToExeDialog(exe_cb cb, const wchar16 *tempName, const wchar16 *filter, int32_t exportIssuesPicked,
                            const wchar16 *parentWindowName, const wchar16 *selectedExtension)
{
    const char *v = setting("EVVIREL_DIALOG_SAVE");
    wchar16 *w = widen(v ? v : "", v ? strlen(v) : 0);
    cb(v != NULL, w, exportIssuesPicked);
    free(w);
}

void _openSelectFolderDialog(item_cb cb, const wchar16 *parentWindowName, const wchar16 *defaultFolder)
{
    answer_item(cb, "EVVIREL_DIALOG_FOLDER");
}

void _openSelectMacAppFolderDialog(exe_cb cb, const wchar16 *parentWindowName, const wchar16 *defaultFolder, int32_t exportIssues)
{
    const char *v = setting("EVVIREL_DIALOG_FOLDER");
    wchar16 *w = widen(v ? v : "", v ? strlen(v) : 0);
    cb(v != NULL, w, exportIssues);
    free(w);
}

void _openSystemColorPicker(color_cb cb, const wchar16 *parentWindowName)
{
    const char *v = setting("EVVIREL_DIALOG_COLOR");
    cb(v != NULL, v ? (int32_t)strtoul(v, NULL, 16) : 0);
}
