/*
 * Stand-in for wevtapi.dll, the Windows Event Log, which is not on these machines. It holds only
 * what Eventing's helpers reach: a query over a file of events (<Event> XML elements one after
 * another), rendering an event as XML or as values picked by simple paths
 * (Event/System/Provider/@Name), and formatting an event's RenderingInfo/Message.
 * Failures set errno, which is where Mono reads the last error of a SetLastError call. Strings
 * come and go as Mono marshals the declarations: LPWStr as UTF-16, CharSet.Auto as UTF-8.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_EVT_CHANNEL_NOT_FOUND 15007
#define ERROR_EVT_MESSAGE_NOT_FOUND 15027

#define QUERY_FILE_PATH 0x2
#define RENDER_EVENT_VALUES 0
#define RENDER_EVENT_XML 1
#define FORMAT_MESSAGE_EVENT 1
#define VAR_NULL 0
#define VAR_STRING 1

enum kind { KIND_QUERY, KIND_EVENT, KIND_CONTEXT, KIND_PUBLISHER };

typedef struct handle {
    enum kind kind;
    char **items;   /* query: the events' XML; context: the value paths */
    int count;
    int next;       /* query: the next event to hand out */
    char *text;     /* event: its XML */
} handle;

typedef struct variant {
    union { char *string; uint64_t value; } u;
    uint32_t count;
    uint32_t type;
} variant;

static int fail(int error)
{
    errno = error;
    return 0;
}

static handle *new_handle(enum kind kind)
{
    handle *h = calloc(1, sizeof(handle));
    h->kind = kind;
    return h;
}

static char *copy(const char *start, size_t length)
{
    char *s = malloc(length + 1);
    memcpy(s, start, length);
    s[length] = 0;
    return s;
}

static char *utf16_to_utf8(const uint16_t *in)
{
    size_t n = 0;
    while (in[n])
        n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = in[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
            c = 0x10000 + ((c - 0xD800) << 10) + (in[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return out;
}

/* Writes s as UTF-16 into out when out is not NULL; returns the units it takes, terminator included. */
static size_t utf8_to_utf16(const char *s, uint16_t *out)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 0x07) << 18; c |= (*p++ & 0x3F) << 12; c |= (*p++ & 0x3F) << 6; c |= *p++ & 0x3F; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12; c |= (*p++ & 0x3F) << 6; c |= *p++ & 0x3F; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6; c |= *p++ & 0x3F; }
        if (c >= 0x10000) {
            if (out) { out[n] = 0xD800 + ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF); }
            n += 2;
        } else {
            if (out) out[n] = c;
            n++;
        }
    }
    if (out) out[n] = 0;
    return n + 1;
}

/* Replaces the five predefined XML entities in place. */
static char *unescape(char *s)
{
    static const char *names[] = { "&amp;", "&lt;", "&gt;", "&quot;", "&apos;" };
    static const char chars[] = "&<>\"'";
    char *r = s, *w = s;
    while (*r) {
        int k;
        for (k = 0; k < 5; k++)
            if (strncmp(r, names[k], strlen(names[k])) == 0)
                break;
        if (k < 5) { *w++ = chars[k]; r += strlen(names[k]); }
        else *w++ = *r++;
    }
    *w = 0;
    return s;
}

/* Finds the start tag <name ...> in [from, to); NULL when there is none. */
static const char *find_tag(const char *from, const char *to, const char *name, size_t length)
{
    for (const char *p = from; p && p < to; p = strchr(p + 1, '<')) {
        if (*p == '<' && (size_t)(to - p) > length && strncmp(p + 1, name, length) == 0
            && strchr(" \t\r\n/>", p[1 + length]))
            return p;
    }
    return NULL;
}

/* Evaluates a path of element names, ending in an element (its text) or @attribute. Returns a
 * new string, or NULL when the path finds nothing. */
static char *select_value(const char *xml, const char *path)
{
    const char *from = xml, *to = xml + strlen(xml), *tag = NULL;
    while (*path) {
        const char *end = strchr(path, '/');
        size_t length = end ? (size_t)(end - path) : strlen(path);
        if (*path == '@') {
            if (!tag)
                return NULL;
            const char *close = strchr(tag, '>');
            for (const char *a = strstr(tag, path + 1); a && a < close; a = strstr(a + 1, path + 1)) {
                const char *q = a + length - 1;
                while (*q == ' ') q++;
                if (strchr(" \t\r\n", a[-1]) && *q == '=') {
                    q++;
                    while (*q == ' ') q++;
                    const char *value_end = strchr(q + 1, *q);
                    return value_end ? unescape(copy(q + 1, value_end - q - 1)) : NULL;
                }
            }
            return NULL;
        }
        tag = find_tag(from, to, path, length);
        if (!tag)
            return NULL;
        const char *open_end = strchr(tag, '>');
        if (!open_end)
            return NULL;
        if (open_end[-1] == '/') {
            from = to = open_end;   /* an empty element */
        } else {
            char closing[300];
            snprintf(closing, sizeof closing, "</%.*s>", (int)length, path);
            const char *close = strstr(open_end, closing);
            from = open_end + 1;
            to = close ? close : to;
        }
        path += length;
        if (*path == '/')
            path++;
    }
    return tag ? unescape(copy(from, to - from)) : NULL;
}

void *EvtQuery(void *session, const uint16_t *path, const uint16_t *query, uint32_t flags)
{
    if (!(flags & QUERY_FILE_PATH) || !path) {
        fail(ERROR_EVT_CHANNEL_NOT_FOUND);
        return NULL;
    }
    char *file_name = utf16_to_utf8(path);
    FILE *f = fopen(file_name, "rb");
    free(file_name);
    if (!f) {
        fail(ERROR_FILE_NOT_FOUND);
        return NULL;
    }
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *text = malloc(size + 1);
    text[fread(text, 1, size, f)] = 0;
    fclose(f);

    handle *h = new_handle(KIND_QUERY);
    const char *end = text + size;
    for (const char *start = find_tag(text, end, "Event", 5); start; start = find_tag(start + 1, end, "Event", 5)) {
        const char *close = strstr(start, "</Event>");
        if (!close)
            break;
        h->items = realloc(h->items, (h->count + 1) * sizeof(char *));
        h->items[h->count++] = copy(start, close + 8 - start);
        start = close;
    }
    free(text);
    return h;
}

int EvtNext(handle *results, int batch_size, void **events, int timeout, int flags, int *returned)
{
    *returned = 0;
    if (!results || results->kind != KIND_QUERY)
        return fail(ERROR_INVALID_PARAMETER);
    while (*returned < batch_size && results->next < results->count) {
        handle *event = new_handle(KIND_EVENT);
        event->text = strdup(results->items[results->next++]);
        events[(*returned)++] = event;
    }
    return *returned > 0 ? 1 : fail(ERROR_NO_MORE_ITEMS);
}

int EvtClose(handle *h)
{
    if (!h)
        return fail(ERROR_INVALID_PARAMETER);
    for (int i = 0; i < h->count; i++)
        free(h->items[i]);
    free(h->items);
    free(h->text);
    free(h);
    return 1;
}

void *EvtCreateRenderContext(uint32_t count, const char **paths, uint32_t flags)
{
    handle *h = new_handle(KIND_CONTEXT);
    h->items = calloc(count ? count : 1, sizeof(char *));
    for (h->count = 0; h->count < (int)count; h->count++)
        h->items[h->count] = strdup(paths[h->count]);
    return h;
}

int EvtRender(handle *context, handle *event, uint32_t flags, uint32_t size, void *buffer,
              uint32_t *used, uint32_t *property_count)
{
    *property_count = 0;
    if (!event || event->kind != KIND_EVENT)
        return fail(ERROR_INVALID_PARAMETER);
    if (flags == RENDER_EVENT_XML) {
        *used = utf8_to_utf16(event->text, NULL) * 2;
        if (size < *used || !buffer)
            return fail(ERROR_INSUFFICIENT_BUFFER);
        utf8_to_utf16(event->text, buffer);
        return 1;
    }
    if (flags != RENDER_EVENT_VALUES || !context || context->kind != KIND_CONTEXT)
        return fail(ERROR_INVALID_PARAMETER);

    /* The variants come first; the strings they point to follow them in the same buffer. */
    char **values = calloc(context->count ? context->count : 1, sizeof(char *));
    uint32_t needed = context->count * sizeof(variant);
    for (int i = 0; i < context->count; i++) {
        values[i] = select_value(event->text, context->items[i]);
        if (values[i])
            needed += strlen(values[i]) + 1;
    }
    int ok = needed <= size && buffer;
    if (ok) {
        variant *v = buffer;
        char *strings = (char *)buffer + context->count * sizeof(variant);
        for (int i = 0; i < context->count; i++) {
            memset(&v[i], 0, sizeof(variant));
            v[i].type = values[i] ? VAR_STRING : VAR_NULL;
            if (values[i]) {
                v[i].u.string = strcpy(strings, values[i]);
                strings += strlen(values[i]) + 1;
            }
        }
        *property_count = context->count;
    }
    for (int i = 0; i < context->count; i++)
        free(values[i]);
    free(values);
    *used = needed;
    return ok ? 1 : fail(ERROR_INSUFFICIENT_BUFFER);
}

void *EvtOpenPublisherMetadata(void *session, const uint16_t *publisher, const uint16_t *log_file,
                               int locale, uint32_t flags)
{
    if (!publisher) {
        fail(ERROR_INVALID_PARAMETER);
        return NULL;
    }
    handle *h = new_handle(KIND_PUBLISHER);
    h->text = utf16_to_utf8(publisher);
    return h;
}

int EvtFormatMessage(handle *publisher, handle *event, uint32_t message_id, uint32_t value_count,
                     void *values, uint32_t flags, uint32_t size, uint16_t *buffer, uint32_t *used)
{
    *used = 0;
    if (!event || event->kind != KIND_EVENT || flags != FORMAT_MESSAGE_EVENT)
        return fail(ERROR_INVALID_PARAMETER);
    char *message = select_value(event->text, "Event/RenderingInfo/Message");
    if (!message)
        return fail(ERROR_EVT_MESSAGE_NOT_FOUND);
    *used = utf8_to_utf16(message, NULL);
    int ok = *used <= size && buffer;
    if (ok)
        utf8_to_utf16(message, buffer);
    free(message);
    return ok ? 1 : fail(ERROR_INSUFFICIENT_BUFFER);
}
