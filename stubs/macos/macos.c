/* Stand-in for the macOS C functions that Velvaro.Mac's Interop binds: CoreGraphics event
 * taps and keyboard events, CoreFoundation run loop, arrays and strings, and the Carbon
 * input sources (US English and Hebrew). It is not macOS: a plain replacement so the app
 * runs on Linux. Host.cs in this folder presses the keys (stub_press) and delivers the
 * events the app posts (stub_next_posted) to its text field. */
#include <stdbool.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

enum { STRING = 1, ARRAY, EVENT, TAP, SOURCE, INPUT_SOURCE, RUN_LOOP };
typedef struct { int kind; bool owned; } Obj;
typedef struct { Obj obj; const char *text; } Str;
typedef struct { Obj obj; long count; const void *items[1]; } Arr;
typedef struct { Obj obj; uint32_t type; int64_t keycode; uint64_t flags; long length; uint16_t text[64]; } Event;
typedef Event *(*TapCallback)(void *proxy, uint32_t type, Event *event, void *info);
typedef struct { Obj obj; TapCallback callback; void *info; uint64_t mask; bool enabled, valid, installed; } Tap;
typedef struct { Obj obj; Tap *tap; } Source;
typedef struct { Obj obj; Arr *languages; } InputSource;

static Str langs_key = { { STRING }, "TISPropertyInputSourceLanguages" };
static Str common_modes = { { STRING }, "kCFRunLoopCommonModes" };
const void *kTISPropertyInputSourceLanguages = &langs_key;
const void *kCFRunLoopCommonModes = &common_modes;

static Str en = { { STRING }, "en" }, he = { { STRING }, "he" };
static Arr en_list = { { ARRAY }, 1, { &en } }, he_list = { { ARRAY }, 1, { &he } };
static InputSource us_source = { { INPUT_SOURCE }, &en_list }, hebrew_source = { { INPUT_SOURCE }, &he_list };
static InputSource *current = &us_source;
static Obj main_loop = { RUN_LOOP };
static Tap *the_tap;
static Event *posted[1024];
static int posted_head, posted_tail;

static bool access_granted(void) { return getenv("MACOS_STUB_NO_ACCESS") == NULL; }
bool CGPreflightListenEventAccess(void) { return access_granted(); }
bool CGRequestListenEventAccess(void) { return access_granted(); }

void CFRelease(const void *cf)
{
    Obj *o = (Obj *)cf;
    if (o && o->owned) { if (o->kind == STRING) free((void *)((Str *)o)->text); free(o); }
}

void *CFStringCreateWithCString(void *alloc, const char *text, uint32_t encoding)
{
    Str *s = calloc(1, sizeof *s);
    *s = (Str){ { STRING, true }, strdup(text) };
    return s;
}

bool CFStringGetCString(const Str *s, char *buffer, long size, uint32_t encoding)
{
    if (!s || (long)strlen(s->text) >= size) return false;
    strcpy(buffer, s->text);
    return true;
}

long CFArrayGetCount(const Arr *a) { return a->count; }
const void *CFArrayGetValueAtIndex(const Arr *a, long i) { return a->items[i]; }

void *TISCopyCurrentKeyboardInputSource(void) { return current; }
const void *TISGetInputSourceProperty(const InputSource *src, const void *key)
{
    return key == &langs_key ? src->languages : NULL;
}
void *TISCopyInputSourceForLanguage(const Str *language)
{
    return !strcmp(language->text, "he") ? &hebrew_source : !strcmp(language->text, "en") ? &us_source : NULL;
}
int32_t TISSelectInputSource(InputSource *src) { current = src; return 0; }

void *CGEventTapCreate(uint32_t location, uint32_t place, uint32_t options, uint64_t mask, TapCallback callback, void *info)
{
    if (!access_granted()) return NULL;
    Tap *t = calloc(1, sizeof *t);
    *t = (Tap){ { TAP, true }, callback, info, mask, false, true, false };
    return the_tap = t;
}
void CGEventTapEnable(Tap *t, bool enable) { t->enabled = enable; }
void CFMachPortInvalidate(Tap *t) { t->valid = false; if (the_tap == t) the_tap = NULL; }
void *CFMachPortCreateRunLoopSource(void *alloc, Tap *t, long order)
{
    Source *s = calloc(1, sizeof *s);
    *s = (Source){ { SOURCE, true }, t };
    return s;
}
void *CFRunLoopGetMain(void) { return &main_loop; }
void CFRunLoopAddSource(void *loop, Source *s, const void *mode) { s->tap->installed = true; }

Event *CGEventCreateKeyboardEvent(void *source, uint16_t keycode, bool down)
{
    Event *e = calloc(1, sizeof *e);
    e->obj = (Obj){ EVENT, true };
    e->type = down ? 10 : 11;
    e->keycode = keycode;
    return e;
}
uint32_t CGEventGetType(const Event *e) { return e->type; }
int64_t CGEventGetIntegerValueField(const Event *e, uint32_t field) { return field == 9 ? e->keycode : 0; }
uint64_t CGEventGetFlags(const Event *e) { return e->flags; }
void CGEventSetFlags(Event *e, uint64_t flags) { e->flags = flags; }
void CGEventKeyboardSetUnicodeString(Event *e, unsigned long length, const uint16_t *text)
{
    e->length = length < 64 ? length : 64;
    memcpy(e->text, text, e->length * sizeof *text);
}
void CGEventKeyboardGetUnicodeString(const Event *e, unsigned long max, unsigned long *length, uint16_t *text)
{
    *length = (unsigned long)e->length < max ? (unsigned long)e->length : max;
    memcpy(text, e->text, *length * sizeof *text);
}

/* Posted events reach the focused app after the session's taps; the host delivers them. */
void CGEventPost(uint32_t location, const Event *e)
{
    Event *copy = malloc(sizeof *copy);
    *copy = *e;
    posted[posted_tail++ % 1024] = copy;
}

/* Stand-in only: the user presses a key. The key passes the tap, which may change or take
 * it; the event that comes out (NULL when taken) goes on to the focused app. */
Event *stub_press(uint16_t keycode, uint64_t flags)
{
    Event *e = CGEventCreateKeyboardEvent(NULL, keycode, true);
    e->flags = flags;
    Tap *t = the_tap;
    if (!t || !t->installed || !t->enabled || !t->valid || !(t->mask & (1ull << 10))) return e;
    Event *out = t->callback(NULL, 10, e, t->info);
    if (!out) CFRelease(e);
    return out;
}
Event *stub_next_posted(void) { return posted_head == posted_tail ? NULL : posted[posted_head++ % 1024]; }
const char *stub_language(void) { return current->languages->items[0] == &he ? "he" : "en"; }
void stub_select_language(const char *language) { current = language[0] == 'h' ? &hebrew_source : &us_source; }
