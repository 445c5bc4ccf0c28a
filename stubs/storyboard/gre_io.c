/*
 * Stand-in for the Storyboard UI engine's IO library
 * (TallelorLib/Tallelor.Storyboard.Linux.ST.so, used by Storyboard/STStoryboardApi.cs).
 * Written from the C# callers only. Exports the seven gre_io_* functions.
 *
 * Channels are named queues kept in this process: every gre_io_open of the same name
 * (read or write) shares one queue, created on first open and dropped with its pending
 * events when the last handle on it is closed. A writer never blocks; a reader blocks in
 * gre_io_receive until an event arrives or its handle is closed (then it returns -1).
 *
 * Buffers are opaque: gre_io_serialize packs (target, name, format, data) into one,
 * gre_io_send copies it into the queue, gre_io_receive hands out a new one, and
 * gre_io_unserialize points into it. Every buffer is released with gre_io_free_buffer.
 *
 * Build: gcc -shared -fPIC -O2 -pthread -o Tallelor.Storyboard.Linux.ST.so gre_io.c
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define GRE_IO_TYPE_RDONLY 0
#define GRE_IO_TYPE_XRDONLY 1
#define GRE_IO_TYPE_WRONLY 2
#define GRE_IO_TYPE_MASK 0xf
#define GRE_IO_MAX_NAME_LEN 25

#define EXPORT __attribute__((visibility("default")))

/* Packed event: header, then target, name and format each NUL-terminated (absent when
 * their length is -1, i.e. the caller passed NULL), then the data bytes. */
#define BUFFER_MAGIC 0x42455247u /* "GREB" */
typedef struct
{
    uint32_t magic;
    int32_t lengths[3]; /* target, name, format; -1 = NULL */
    uint32_t nbytes;
} packed_header;

typedef struct
{
    unsigned char *bytes;
    size_t size;
} gre_buffer;

typedef struct message
{
    struct message *next;
    size_t size;
    unsigned char bytes[];
} message;

typedef struct channel
{
    struct channel *next;
    char name[GRE_IO_MAX_NAME_LEN + 1];
    int handles;
    message *head, *tail;
    pthread_cond_t arrived;
} channel;

typedef struct handle
{
    struct handle *next;
    channel *chan;
    int type;
    int closed;
    int receiving;
} handle;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static channel *channels;
static handle *handles;

/* Caller holds lock. Only pointers handed out by gre_io_open and not yet closed count. */
static handle *find_handle(void *h)
{
    for (handle *it = handles; it; it = it->next)
        if (it == h && !it->closed)
            return it;
    return NULL;
}

/* Caller holds lock. Lets go of the handle's channel, and frees the channel when no handle is
 * left on it. The handle itself stays allocated (marked closed) so that its address is never
 * handed out again: a stale handle keeps failing instead of reaching a newer channel. */
static void release_handle(handle *h)
{
    channel *c = h->chan;
    h->chan = NULL;
    if (--c->handles > 0)
        return;

    for (channel **it = &channels; *it; it = &(*it)->next)
        if (*it == c)
        {
            *it = c->next;
            break;
        }
    while (c->head)
    {
        message *m = c->head;
        c->head = m->next;
        free(m);
    }
    pthread_cond_destroy(&c->arrived);
    free(c);
}

EXPORT void *gre_io_open(const char *name, int flag)
{
    int type = flag & GRE_IO_TYPE_MASK;
    if (!name || !*name || strlen(name) > GRE_IO_MAX_NAME_LEN)
        return NULL;
    if (type != GRE_IO_TYPE_RDONLY && type != GRE_IO_TYPE_XRDONLY && type != GRE_IO_TYPE_WRONLY)
        return NULL;

    handle *h = calloc(1, sizeof(*h));
    if (!h)
        return NULL;
    h->type = type;

    pthread_mutex_lock(&lock);
    channel *c = channels;
    while (c && strcmp(c->name, name) != 0)
        c = c->next;
    if (!c)
    {
        c = calloc(1, sizeof(*c));
        if (!c)
        {
            pthread_mutex_unlock(&lock);
            free(h);
            return NULL;
        }
        strcpy(c->name, name);
        pthread_cond_init(&c->arrived, NULL);
        c->next = channels;
        channels = c;
    }
    c->handles++;
    h->chan = c;
    h->next = handles;
    handles = h;
    pthread_mutex_unlock(&lock);
    return h;
}

/* A receive blocked on this handle wakes up and returns -1. */
EXPORT void gre_io_close(void *handle_ptr)
{
    pthread_mutex_lock(&lock);
    handle *h = find_handle(handle_ptr);
    if (h)
    {
        h->closed = 1;
        if (h->receiving)
            pthread_cond_broadcast(&h->chan->arrived);
        else
            release_handle(h);
    }
    pthread_mutex_unlock(&lock);
}

EXPORT int gre_io_send(void *handle_ptr, void *buffer)
{
    gre_buffer *b = buffer;
    if (!b || !b->bytes)
        return -1;

    message *m = malloc(sizeof(*m) + b->size);
    if (!m)
        return -1;
    m->next = NULL;
    m->size = b->size;
    memcpy(m->bytes, b->bytes, b->size);

    pthread_mutex_lock(&lock);
    handle *h = find_handle(handle_ptr);
    if (!h || h->type != GRE_IO_TYPE_WRONLY)
    {
        pthread_mutex_unlock(&lock);
        free(m);
        return -1;
    }
    channel *c = h->chan;
    if (c->tail)
        c->tail->next = m;
    else
        c->head = m;
    c->tail = m;
    pthread_cond_signal(&c->arrived);
    pthread_mutex_unlock(&lock);
    return 0;
}

/* Returns the size of the received event and stores a new buffer in *buffer, or -1. */
EXPORT int gre_io_receive(void *handle_ptr, void **buffer)
{
    if (!buffer)
        return -1;
    *buffer = NULL;

    pthread_mutex_lock(&lock);
    handle *h = find_handle(handle_ptr);
    if (!h || h->type == GRE_IO_TYPE_WRONLY)
    {
        pthread_mutex_unlock(&lock);
        return -1;
    }

    channel *c = h->chan;
    h->receiving++;
    while (!c->head && !h->closed)
        pthread_cond_wait(&c->arrived, &lock);
    h->receiving--;

    if (h->closed)
    {
        if (!h->receiving)
            release_handle(h);
        pthread_mutex_unlock(&lock);
        return -1;
    }

    message *m = c->head;
    c->head = m->next;
    if (!c->head)
        c->tail = NULL;
    pthread_mutex_unlock(&lock);

    gre_buffer *b = malloc(sizeof(*b));
    unsigned char *bytes = malloc(m->size ? m->size : 1);
    if (!b || !bytes)
    {
        free(b);
        free(bytes);
        free(m);
        return -1;
    }
    memcpy(bytes, m->bytes, m->size);
    b->bytes = bytes;
    b->size = m->size;
    free(m);
    *buffer = b;
    return (int)b->size;
}

/* Packs the event into buffer (a new one when buffer is NULL). Returns the buffer, or NULL. */
EXPORT void *gre_io_serialize(void *buffer, const char *event_addr, const char *event_name,
                              const char *event_format, const void *event_data, int event_nbytes)
{
    const char *strings[3] = {event_addr, event_name, event_format};
    packed_header header = {BUFFER_MAGIC, {0, 0, 0}, 0};
    size_t size = sizeof(header);

    if (event_nbytes < 0 || (event_nbytes > 0 && !event_data))
        return NULL;
    for (int i = 0; i < 3; i++)
    {
        header.lengths[i] = strings[i] ? (int32_t)strlen(strings[i]) : -1;
        size += strings[i] ? (size_t)header.lengths[i] + 1 : 0;
    }
    header.nbytes = (uint32_t)event_nbytes;
    size += (size_t)event_nbytes;

    unsigned char *bytes = malloc(size);
    if (!bytes)
        return NULL;
    gre_buffer *b = buffer;
    if (!b)
    {
        b = malloc(sizeof(*b));
        if (!b)
        {
            free(bytes);
            return NULL;
        }
    }
    else
        free(b->bytes);

    unsigned char *p = bytes;
    memcpy(p, &header, sizeof(header));
    p += sizeof(header);
    for (int i = 0; i < 3; i++)
        if (strings[i])
        {
            memcpy(p, strings[i], (size_t)header.lengths[i] + 1);
            p += header.lengths[i] + 1;
        }
    if (event_nbytes > 0)
        memcpy(p, event_data, (size_t)event_nbytes);

    b->bytes = bytes;
    b->size = size;
    return b;
}

/* Points each argument into buffer (NULL for a string that was NULL when packed; event_data
 * is never NULL on success) and returns the number of data bytes, or -1. */
EXPORT int gre_io_unserialize(void *buffer, char **event_addr, char **event_name,
                              char **event_format, void **event_data)
{
    gre_buffer *b = buffer;
    packed_header header;
    char **out[3] = {event_addr, event_name, event_format};

    if (!b || !b->bytes || b->size < sizeof(header))
        return -1;
    memcpy(&header, b->bytes, sizeof(header));
    if (header.magic != BUFFER_MAGIC)
        return -1;

    size_t offset = sizeof(header);
    for (int i = 0; i < 3; i++)
    {
        char *s = NULL;
        if (header.lengths[i] >= 0)
        {
            s = (char *)b->bytes + offset;
            offset += (size_t)header.lengths[i] + 1;
        }
        if (offset > b->size)
            return -1;
        if (out[i])
            *out[i] = s;
    }
    if (offset + header.nbytes != b->size)
        return -1;
    if (event_data)
        *event_data = b->bytes + offset;
    return (int)header.nbytes;
}

EXPORT void gre_io_free_buffer(void *buffer)
{
    gre_buffer *b = buffer;
    if (!b)
        return;
    free(b->bytes);
    free(b);
}
