/*
 * Plain stand-in for Steam (steam_api.dll) and for the project's steamwrapper.dll, written from
 * the calls in Seltalia.Network/src/SteamDLLWrapper.cs and the handlers in SteamNetwork.cs,
 * with only the functions the C# calls. It is no rebuild of Steam: no accounts, master servers,
 * NAT, relays or anti-cheat.
 *
 * Each process that calls SteamAPI_Init is one user. The instances find each other through one
 * folder (STEAM_STAND_IN_DIR, default /tmp/steam-stand-in): each keeps its record there
 * (<pid>.rec: its user, persona name, game server and listen sockets), lobbies are files in it
 * (lobby-<id>), and each instance receives datagrams on a Unix socket there (<pid>.sock), so
 * packets never leave this machine. STEAM_STAND_IN_NAME gives the persona name, else it is
 * "user<pid>". Every callback is queued and called only from the RunCallbacks functions.
 */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <unistd.h>

#define TEXT 128
#define MAX_MESSAGE (1 << 21)

typedef struct { char key[64]; char value[TEXT]; } pair_t;

typedef struct {
    int pid;
    uint64_t user, server;
    char name[TEXT];
    int server_on, secure;
    int listens;
    struct { uint32_t handle; uint16_t port; } listen[8];
    char server_name[TEXT], map[TEXT], description[TEXT], game_dir[TEXT], game_type[TEXT];
    int players, max_players, password;
    int pairs;
    pair_t pair[16];
} record_t;

typedef struct {
    uint64_t id;
    int members;
    uint64_t member[16];
    int pairs;
    pair_t pair[32];
} lobby_t;

typedef struct message {
    struct message *next;
    uint64_t from;
    uint32_t size;
    uint8_t data[];
} message_t;

typedef struct sock {
    struct sock *next;
    uint32_t handle, listen; /* listen: the listen socket it was accepted on, 0 for a client */
    int is_listen, open;
    uint16_t port;
    int peer_pid;
    uint32_t peer_handle;
    uint64_t peer_id; /* the id its status 1 named */
    message_t *head, *tail;
} sock_t;

/* What travels between the instances, followed by the payload. */
enum { M_CONNECT, M_ACCEPT, M_REFUSE, M_DATA, M_CLOSE, M_P2P, M_PERSONA, M_LOBBY };
typedef struct { uint32_t type, from_pid, from, to; uint64_t id, id2; } wire_t;

enum {
    CB_LOBBY_CREATED, CB_LOBBY_ENTERED, CB_LOBBY_MATCH_LIST, CB_LOBBY_ADD_MATCH, CB_LOBBY_DATA_UPDATED,
    CB_PERSONA_STATE_CHANGE, CB_SERVERS_CONNECTED, CB_SERVERS_DISCONNECTED, CB_POLICY_RESPONSE,
    CB_GS_CLIENT_APPROVE, CB_GS_CLIENT_DENY, CB_GS_CLIENT_KICK, CB_SOCKET_STATUS, CB_SERVER_RESPONDED,
    CB_SERVER_FAILED_TO_RESPOND, CB_REFRESH_COMPLETE, CB_STEAM_DEBUG, CB_WRAPPER_DEBUG, CB_ADD_PLAYER_TO_LIST,
    CB_PLAYERS_FAILED_TO_RESPOND, CB_PLAYERS_REFRESH_COMPLETE, CB_P2P_SESSION_REQUEST, CB_P2P_CONNECT_FAIL,
    CB_COUNT
};

typedef struct callback {
    struct callback *next;
    int type;
    uint64_t id, id2;
    int n[10];
    char *text[4];
} callback_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_mutex_t inbox_lock = PTHREAD_MUTEX_INITIALIZER;
static int initialized;
static char folder[200];
static int fd = -1;
static pthread_t receiver;
static volatile int receiving;
static message_t *inbox_head, *inbox_tail;
static record_t me;
static sock_t *socks;
static uint32_t next_handle = 1;
static uint32_t lobby_counter;
static void *handlers[CB_COUNT];
static callback_t *queue_head, *queue_tail;
static message_t *p2p_head, *p2p_tail;
static uint64_t p2p_users[64];
static int p2p_user_count;
static uint64_t my_lobbies[16];
static int my_lobby_count;
static pair_t lobby_filter[16];
static int lobby_filter_count;
static pair_t server_filter[16];
static int server_filter_count;
static __thread char text_result[TEXT];

static void copy(char *to, const char *from, size_t size)
{
    snprintf(to, size, "%s", from ? from : "");
}

static int pid_of(uint64_t id)
{
    return (int)(id & 0xffffffffu);
}

static char *path(char *buffer, const char *format, uint64_t n)
{
    int length = snprintf(buffer, 256, "%s/", folder);
    snprintf(buffer + length, 256 - length, format, (unsigned long long)n);
    return buffer;
}

/* ---- callbacks ---- */

static callback_t *queue(int type)
{
    callback_t *c = calloc(1, sizeof(callback_t));
    c->type = type;
    if (queue_tail)
        queue_tail->next = c;
    else
        queue_head = c;
    queue_tail = c;
    return c;
}

static void queue_status(uint32_t socket, uint32_t listen, uint64_t id, int state)
{
    callback_t *c = queue(CB_SOCKET_STATUS);
    c->n[0] = (int)socket;
    c->n[1] = (int)listen;
    c->id = id;
    c->n[2] = state;
}

static void debug(const char *format, ...)
{
    callback_t *c = queue(CB_WRAPPER_DEBUG);
    va_list args;
    va_start(args, format);
    c->text[0] = malloc(TEXT * 2);
    vsnprintf(c->text[0], TEXT * 2, format, args);
    va_end(args);
}

static void dispatch(void *f, callback_t *c)
{
    switch (c->type) {
    case CB_LOBBY_CREATED:
    case CB_LOBBY_ENTERED:
        ((void (*)(uint32_t, uint32_t, uint64_t))f)(c->n[0], c->n[1], c->id);
        break;
    case CB_LOBBY_MATCH_LIST:
        ((void (*)(int32_t, uint32_t))f)(c->n[0], c->n[1]);
        break;
    case CB_LOBBY_ADD_MATCH:
        ((void (*)(uint32_t, uint64_t))f)(c->n[0], c->id);
        break;
    case CB_LOBBY_DATA_UPDATED:
        ((void (*)(uint64_t, uint64_t))f)(c->id, c->id2);
        break;
    case CB_PERSONA_STATE_CHANGE:
        ((void (*)(uint64_t, uint32_t))f)(c->id, c->n[0]);
        break;
    case CB_SERVERS_CONNECTED:
        ((void (*)(void))f)();
        break;
    case CB_GS_CLIENT_APPROVE:
    case CB_P2P_SESSION_REQUEST:
        ((void (*)(uint64_t))f)(c->id);
        break;
    case CB_SOCKET_STATUS:
        ((void (*)(uint32_t, uint32_t, uint64_t, int))f)(c->n[0], c->n[1], c->id, c->n[2]);
        break;
    case CB_SERVER_RESPONDED:
        ((void (*)(int, void *, const char *, const char *, const char *, const char *, int, int, int, int, int, int))f)(
            c->n[0], (void *)(uintptr_t)c->id, c->text[0], c->text[1], c->text[2], c->text[3],
            c->n[1], c->n[2], c->n[3], c->n[4], c->n[5], c->n[6]);
        break;
    case CB_REFRESH_COMPLETE:
        ((void (*)(int))f)(c->n[0]);
        break;
    case CB_WRAPPER_DEBUG:
        ((void (*)(const char *))f)(c->text[0]);
        break;
    }
}

/* ---- this instance's record and the others' ---- */

static void write_record(void)
{
    char name[256], temporary[256];
    if (!initialized)
        return;
    me.listens = 0;
    for (sock_t *s = socks; s; s = s->next)
        if (s->is_listen && me.listens < 8) {
            me.listen[me.listens].handle = s->handle;
            me.listen[me.listens++].port = s->port;
        }
    path(name, "%llu.rec", me.pid);
    path(temporary, "%llu.rec.tmp", me.pid);
    FILE *f = fopen(temporary, "wb");
    if (!f)
        return;
    fwrite(&me, sizeof me, 1, f);
    fclose(f);
    rename(temporary, name);
}

/* The record of a running instance; 0 when there is none or its process is gone. */
static int read_record(int pid, record_t *r)
{
    char name[256];
    if (pid <= 0 || (kill(pid, 0) != 0 && errno == ESRCH))
        return 0;
    FILE *f = fopen(path(name, "%llu.rec", pid), "rb");
    if (!f)
        return 0;
    int ok = fread(r, sizeof *r, 1, f) == 1 && r->pid == pid;
    fclose(f);
    return ok;
}

/* The records of all running instances, this one's included; free() the result. */
static record_t *all_records(int *count)
{
    record_t *records = NULL;
    *count = 0;
    DIR *d = opendir(folder);
    if (!d)
        return NULL;
    for (struct dirent *e; (e = readdir(d));) {
        int pid;
        char rest[8];
        if (sscanf(e->d_name, "%d.%7s", &pid, rest) != 2 || strcmp(rest, "rec") != 0)
            continue;
        records = realloc(records, (*count + 1) * sizeof(record_t));
        if (read_record(pid, &records[*count]))
            ++*count;
    }
    closedir(d);
    return records;
}

/* ---- datagrams between the instances ---- */

static int send_to(int pid, uint32_t type, uint32_t from, uint32_t to, uint64_t id, uint64_t id2,
                   const void *payload, uint32_t size)
{
    struct sockaddr_un address = { .sun_family = AF_UNIX };
    char name[256];
    if (!initialized)
        return 0;
    copy(address.sun_path, path(name, "%llu.sock", pid), sizeof address.sun_path);
    uint8_t *buffer = malloc(sizeof(wire_t) + size);
    wire_t w = { type, (uint32_t)me.pid, from, to, id, id2 };
    memcpy(buffer, &w, sizeof w);
    if (size)
        memcpy(buffer + sizeof w, payload, size);
    ssize_t sent = sendto(fd, buffer, sizeof w + size, 0, (struct sockaddr *)&address, sizeof address);
    free(buffer);
    return sent == (ssize_t)(sizeof w + size);
}

static void broadcast(uint32_t type, uint64_t id, uint64_t id2, int others_only)
{
    int count;
    record_t *records = all_records(&count);
    for (int i = 0; i < count; i++)
        if (!others_only || records[i].pid != me.pid)
            send_to(records[i].pid, type, 0, 0, id, id2, NULL, 0);
    free(records);
}

static void *receive_loop(void *unused)
{
    uint8_t *buffer = malloc(MAX_MESSAGE);
    (void)unused;
    while (receiving) {
        struct pollfd p = { fd, POLLIN, 0 };
        if (poll(&p, 1, 100) <= 0)
            continue;
        ssize_t size = recv(fd, buffer, MAX_MESSAGE, 0);
        if (size < (ssize_t)sizeof(wire_t))
            continue;
        message_t *m = calloc(1, sizeof(message_t) + size);
        m->size = (uint32_t)size;
        memcpy(m->data, buffer, size);
        pthread_mutex_lock(&inbox_lock);
        if (inbox_tail)
            inbox_tail->next = m;
        else
            inbox_head = m;
        inbox_tail = m;
        pthread_mutex_unlock(&inbox_lock);
    }
    free(buffer);
    return NULL;
}

static message_t *message(uint64_t from, const void *data, uint32_t size)
{
    message_t *m = calloc(1, sizeof(message_t) + size);
    m->from = from;
    m->size = size;
    memcpy(m->data, data, size);
    return m;
}

static void append(message_t **head, message_t **tail, message_t *m)
{
    if (*tail)
        (*tail)->next = m;
    else
        *head = m;
    *tail = m;
}

static message_t *take(message_t **head, message_t **tail)
{
    message_t *m = *head;
    if (m && !(*head = m->next))
        *tail = NULL;
    return m;
}

static void free_messages(message_t *m)
{
    while (m) {
        message_t *next = m->next;
        free(m);
        m = next;
    }
}

/* ---- sockets ---- */

static sock_t *find(uint32_t handle)
{
    for (sock_t *s = socks; s; s = s->next)
        if (s->handle == handle)
            return s;
    return NULL;
}

static sock_t *find_peer(int pid, uint32_t handle)
{
    for (sock_t *s = socks; s; s = s->next)
        if (!s->is_listen && s->peer_pid == pid && s->peer_handle == handle)
            return s;
    return NULL;
}

static sock_t *new_sock(void)
{
    sock_t *s = calloc(1, sizeof(sock_t));
    s->handle = next_handle++;
    s->next = socks;
    socks = s;
    return s;
}

/* Closes s; a peer in another instance gets status 24, one in this instance closes with it. */
static void close_sock(sock_t *s)
{
    if (!s->open)
        return;
    s->open = 0;
    if (s->peer_pid == me.pid) {
        sock_t *peer = find(s->peer_handle);
        if (peer)
            peer->open = 0;
    } else {
        send_to(s->peer_pid, M_CLOSE, s->handle, s->peer_handle, 0, 0, NULL, 0);
    }
}

static void remove_sock(sock_t *s)
{
    for (sock_t **p = &socks; *p; p = &(*p)->next)
        if (*p == s) {
            *p = s->next;
            break;
        }
    free_messages(s->head);
    free(s);
}

static uint32_t connect_to(int pid, uint32_t listen)
{
    sock_t *c = new_sock();
    c->peer_pid = pid;
    if (!pid || !send_to(pid, M_CONNECT, c->handle, listen, me.user, 0, NULL, 0))
        queue_status(c->handle, 0, 0, 23);
    return c->handle;
}

/* Connects to the first listen socket of the instance whose game-server or user id is id. */
static uint32_t connect_to_id(uint64_t id)
{
    record_t r;
    if (read_record(pid_of(id), &r) && (r.server == id || r.user == id) && r.listens)
        return connect_to(r.pid, r.listen[0].handle);
    return connect_to(0, 0);
}

static void destroy_listen(sock_t *l)
{
    for (sock_t *s = socks; s; s = s->next)
        if (s->listen == l->handle)
            close_sock(s);
    remove_sock(l);
    write_record();
}

/* ---- what the other instances send ---- */

static void handle(const wire_t *w, const uint8_t *payload, uint32_t size)
{
    sock_t *s;
    callback_t *c;
    switch (w->type) {
    case M_CONNECT:
        s = find(w->to);
        if (s && s->is_listen) {
            sock_t *accepted = new_sock();
            accepted->listen = s->handle;
            accepted->peer_pid = (int)w->from_pid;
            accepted->peer_handle = w->from;
            accepted->peer_id = w->id;
            accepted->open = 1;
            debug("stand-in: user %llu connected on listen socket %u", (unsigned long long)w->id, s->handle);
            queue_status(accepted->handle, s->handle, w->id, 1);
            send_to(w->from_pid, M_ACCEPT, accepted->handle, w->from, me.server, 0, NULL, 0);
        } else {
            send_to(w->from_pid, M_REFUSE, 0, w->from, 0, 0, NULL, 0);
        }
        break;
    case M_ACCEPT:
        if ((s = find(w->to))) {
            s->peer_handle = w->from;
            s->peer_id = w->id;
            s->open = 1;
            queue_status(s->handle, 0, w->id, 1);
        }
        break;
    case M_REFUSE:
        if ((s = find(w->to)))
            queue_status(s->handle, 0, 0, 23);
        break;
    case M_DATA:
        if ((s = find_peer((int)w->from_pid, w->from)) && s->open)
            append(&s->head, &s->tail, message(0, payload, size));
        break;
    case M_CLOSE:
        if ((s = find_peer((int)w->from_pid, w->from)) && s->open) {
            s->open = 0;
            debug("stand-in: the peer closed socket %u", s->handle);
            queue_status(s->handle, s->listen, s->peer_id, 24);
        }
        break;
    case M_P2P: {
        int known = 0;
        append(&p2p_head, &p2p_tail, message(w->id, payload, size));
        for (int i = 0; i < p2p_user_count; i++)
            known |= p2p_users[i] == w->id;
        if (!known && p2p_user_count < 64) {
            p2p_users[p2p_user_count++] = w->id;
            queue(CB_P2P_SESSION_REQUEST)->id = w->id;
        }
        break;
    }
    case M_PERSONA:
        c = queue(CB_PERSONA_STATE_CHANGE);
        c->id = w->id;
        c->n[0] = (int)w->id2;
        break;
    case M_LOBBY:
        c = queue(CB_LOBBY_DATA_UPDATED);
        c->id = w->id;
        c->id2 = w->id2;
        break;
    }
}

/* Handles what the receiver thread took in; called with the lock held. */
static void pump(void)
{
    pthread_mutex_lock(&inbox_lock);
    message_t *m = inbox_head;
    inbox_head = inbox_tail = NULL;
    pthread_mutex_unlock(&inbox_lock);
    while (m) {
        message_t *next = m->next;
        handle((wire_t *)m->data, m->data + sizeof(wire_t), m->size - (uint32_t)sizeof(wire_t));
        free(m);
        m = next;
    }
}

static void enter(void)
{
    pthread_mutex_lock(&lock);
    pump();
}

static void leave(void)
{
    pthread_mutex_unlock(&lock);
}

/* ---- lobbies: files in the folder, changed under an flock ---- */

static int lobby_lock(void)
{
    char name[256];
    int f = open(path(name, "lobby.lock", 0), O_CREAT | O_RDWR | O_CLOEXEC, 0666);
    flock(f, LOCK_EX);
    return f;
}

static void lobby_unlock(int f)
{
    flock(f, LOCK_UN);
    close(f);
}

static int user_online(uint64_t user)
{
    record_t r;
    return read_record(pid_of(user), &r) && r.user == user;
}

/* 1 when the lobby exists and one of its members is still running. */
static int lobby_load(uint64_t id, lobby_t *l)
{
    char name[256];
    int online = 0;
    FILE *f = fopen(path(name, "lobby-%llu", id), "rb");
    if (!f)
        return 0;
    int ok = fread(l, sizeof *l, 1, f) == 1 && l->id == id;
    fclose(f);
    for (int i = 0; ok && i < l->members; i++)
        online |= user_online(l->member[i]);
    return ok && online;
}

static void lobby_save(lobby_t *l)
{
    char name[256], temporary[256];
    path(name, "lobby-%llu", l->id);
    if (!l->members) {
        unlink(name);
        return;
    }
    snprintf(temporary, sizeof temporary, "%s.%d", name, me.pid);
    FILE *f = fopen(temporary, "wb");
    if (!f)
        return;
    fwrite(l, sizeof *l, 1, f);
    fclose(f);
    rename(temporary, name);
}

/* The value kept under key among pairs, NULL when none. */
static const char *pair_value(const pair_t *pair, int pairs, const char *key)
{
    for (int i = 0; i < pairs; i++)
        if (strcmp(pair[i].key, key) == 0)
            return pair[i].value;
    return NULL;
}

/* Keeps one more filter pair, up to 16. */
static void add_filter(pair_t *filter, int *count, const char *key, const char *value)
{
    enter();
    if (*count < 16) {
        copy(filter[*count].key, key, sizeof filter->key);
        copy(filter[(*count)++].value, value, sizeof filter->value);
    }
    leave();
}

static void notify_members(lobby_t *l, uint64_t member, int others_only)
{
    for (int i = 0; i < l->members; i++)
        if (!others_only || l->member[i] != me.user)
            send_to(pid_of(l->member[i]), M_LOBBY, 0, 0, l->id, member, NULL, 0);
}

static void lobby_leave(uint64_t id)
{
    lobby_t l;
    int f = lobby_lock();
    if (lobby_load(id, &l)) {
        int kept = 0;
        for (int i = 0; i < l.members; i++)
            if (l.member[i] != me.user && user_online(l.member[i]))
                l.member[kept++] = l.member[i];
        l.members = kept;
        lobby_save(&l);
    }
    lobby_unlock(f);
    for (int i = 0; i < my_lobby_count; i++)
        if (my_lobbies[i] == id)
            my_lobbies[i--] = my_lobbies[--my_lobby_count];
}

/* ---- start and stop ---- */

int SteamAPI_Init(void)
{
    struct sockaddr_un address = { .sun_family = AF_UNIX };
    char name[256];
    enter();
    if (!initialized) {
        const char *setting = getenv("STEAM_STAND_IN_DIR");
        copy(folder, setting && *setting ? setting : "/tmp/steam-stand-in", sizeof folder);
        mkdir(folder, 0777);
        memset(&me, 0, sizeof me);
        me.pid = getpid();
        me.user = (1ULL << 56) | (uint64_t)me.pid;
        me.server = (2ULL << 56) | (uint64_t)me.pid;
        setting = getenv("STEAM_STAND_IN_NAME");
        if (setting && *setting)
            copy(me.name, setting, sizeof me.name);
        else
            snprintf(me.name, sizeof me.name, "user%d", me.pid);
        fd = socket(AF_UNIX, SOCK_DGRAM | SOCK_CLOEXEC, 0);
        copy(address.sun_path, path(name, "%llu.sock", me.pid), sizeof address.sun_path);
        unlink(address.sun_path);
        int buffer = MAX_MESSAGE;
        setsockopt(fd, SOL_SOCKET, SO_SNDBUF, &buffer, sizeof buffer);
        setsockopt(fd, SOL_SOCKET, SO_RCVBUF, &buffer, sizeof buffer);
        struct timeval wait = { 2, 0 };
        setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &wait, sizeof wait);
        if (bind(fd, (struct sockaddr *)&address, sizeof address) == 0) {
            receiving = 1;
            pthread_create(&receiver, NULL, receive_loop, NULL);
            initialized = 1;
            write_record();
            debug("stand-in: user %llu, game server %llu, folder %s", (unsigned long long)me.user,
                  (unsigned long long)me.server, folder);
            queue(CB_SERVERS_CONNECTED);
        } else {
            close(fd);
            fd = -1;
        }
    }
    int result = initialized;
    leave();
    return result;
}

int init(void)
{
    return 0;
}

void dispose(void)
{
    enter();
    memset(handlers, 0, sizeof handlers);
    leave();
}

void unregisterAllCallbacks(void)
{
    dispose();
}

static void shutdown_server(void)
{
    for (sock_t *s = socks, *next; s; s = next) {
        next = s->next;
        if (s->is_listen)
            destroy_listen(s);
    }
    me.server_on = 0;
    write_record();
}

void SteamGameServer_Shutdown(void)
{
    enter();
    shutdown_server();
    leave();
}

void SteamAPI_Shutdown(void)
{
    char name[256];
    enter();
    if (initialized) {
        shutdown_server();
        while (socks) {
            close_sock(socks);
            remove_sock(socks);
        }
        while (my_lobby_count)
            lobby_leave(my_lobbies[0]);
        unlink(path(name, "%llu.rec", me.pid));
        broadcast(M_PERSONA, me.user, 8, 1);
        receiving = 0;
        pthread_join(receiver, NULL);
        close(fd);
        fd = -1;
        unlink(path(name, "%llu.sock", me.pid));
        initialized = 0;
        free_messages(inbox_head);
        inbox_head = inbox_tail = NULL;
        while (queue_head) {
            callback_t *c = queue_head;
            queue_head = c->next;
            for (int i = 0; i < 4; i++)
                free(c->text[i]);
            free(c);
        }
        queue_tail = NULL;
        free_messages(p2p_head);
        p2p_head = p2p_tail = NULL;
        p2p_user_count = lobby_filter_count = 0;
    }
    leave();
}

/* Calls the queued callbacks in order, each without the lock held. */
static void run_callbacks(void)
{
    for (;;) {
        enter();
        callback_t *c;
        while ((c = queue_head)) {
            if (!(queue_head = c->next))
                queue_tail = NULL;
            /* A status for a socket this instance destroyed meanwhile is dropped. */
            if (c->type != CB_SOCKET_STATUS || find((uint32_t)c->n[0]))
                break;
            free(c);
        }
        void *f = c ? handlers[c->type] : NULL;
        leave();
        if (!c)
            return;
        if (f)
            dispatch(f, c);
        for (int i = 0; i < 4; i++)
            free(c->text[i]);
        free(c);
    }
}

void SteamAPI_RunCallbacks(void)
{
    run_callbacks();
}

void SteamGameServer_RunCallbacks(void)
{
    run_callbacks();
}

uint64_t SteamGameServer_GetSteamID(void)
{
    return me.server;
}

uint64_t getUserSteamID(void)
{
    return me.user;
}

#define REGISTER(name, slot)                \
    void register##name(void *callback)     \
    {                                       \
        enter();                            \
        handlers[slot] = callback;          \
        leave();                            \
    }
REGISTER(OnLobbyCreated, CB_LOBBY_CREATED)
REGISTER(OnLobbyEntered, CB_LOBBY_ENTERED)
REGISTER(OnLobbyMatchList, CB_LOBBY_MATCH_LIST)
REGISTER(OnLobbyAddMatch, CB_LOBBY_ADD_MATCH)
REGISTER(OnLobbyDataUpdated, CB_LOBBY_DATA_UPDATED)
REGISTER(OnPersonaStateChange, CB_PERSONA_STATE_CHANGE)
REGISTER(OnSteamServersConnected, CB_SERVERS_CONNECTED)
REGISTER(OnSteamServersDisconnected, CB_SERVERS_DISCONNECTED)
REGISTER(OnPolicyResponse, CB_POLICY_RESPONSE)
REGISTER(OnGSClientApprove, CB_GS_CLIENT_APPROVE)
REGISTER(OnGSClientDeny, CB_GS_CLIENT_DENY)
REGISTER(OnGSClientKick, CB_GS_CLIENT_KICK)
REGISTER(OnSocketStatus, CB_SOCKET_STATUS)
REGISTER(OnServerResponded, CB_SERVER_RESPONDED)
REGISTER(OnServerFailedToRespond, CB_SERVER_FAILED_TO_RESPOND)
REGISTER(OnRefreshComplete, CB_REFRESH_COMPLETE)
REGISTER(OnSteamDebug, CB_STEAM_DEBUG)
REGISTER(OnSteamWrapperDebug, CB_WRAPPER_DEBUG)
REGISTER(OnAddPlayerToList, CB_ADD_PLAYER_TO_LIST)
REGISTER(OnPlayersFailedToRespond, CB_PLAYERS_FAILED_TO_RESPOND)
REGISTER(OnPlayersRefreshComplete, CB_PLAYERS_REFRESH_COMPLETE)
REGISTER(OnP2PSessionRequest, CB_P2P_SESSION_REQUEST)
REGISTER(OnP2PSessionConnectFail, CB_P2P_CONNECT_FAIL)

/* ---- persona ---- */

void setPersonaName(const char *name)
{
    enter();
    copy(me.name, name, sizeof me.name);
    write_record();
    broadcast(M_PERSONA, me.user, 1, 0);
    leave();
}

const char *getFriendPersonaName(uint64_t id)
{
    record_t r;
    enter();
    copy(text_result, read_record(pid_of(id), &r) && r.user == id ? r.name : "", sizeof text_result);
    leave();
    return text_result;
}

/* ---- game server and LAN list ---- */

int steamGameServer_Init(uint16_t port, uint16_t gamePort, uint16_t spectatorPort, uint16_t queryPort,
                         uint16_t serverMode, const char *gameDir, const char *version)
{
    (void)port, (void)gamePort, (void)spectatorPort, (void)queryPort, (void)version;
    enter();
    int started = me.server_on = initialized;
    me.secure = serverMode == 3;
    copy(me.game_dir, gameDir, sizeof me.game_dir);
    write_record();
    leave();
    return started;
}

void setBasicServerData(uint16_t protocolVersion, int dedicated, const char *region, const char *product,
                        uint16_t maxClients, int password, const char *description)
{
    (void)protocolVersion, (void)dedicated, (void)region, (void)product;
    enter();
    me.max_players = maxClients;
    me.password = password;
    copy(me.description, description, sizeof me.description);
    write_record();
    leave();
}

void updateServerStatus(int players, int maxPlayers, int bots, const char *serverName, const char *spectator,
                        const char *map)
{
    (void)bots, (void)spectator;
    enter();
    me.players = players;
    me.max_players = maxPlayers;
    copy(me.server_name, serverName, sizeof me.server_name);
    copy(me.map, map, sizeof me.map);
    write_record();
    leave();
}

void setGameType(const char *gameType)
{
    enter();
    copy(me.game_type, gameType, sizeof me.game_type);
    write_record();
    leave();
}

void setKeyValue(const char *key, const char *value)
{
    enter();
    int i = 0;
    while (i < me.pairs && strcmp(me.pair[i].key, key) != 0)
        i++;
    if (i < 16) {
        copy(me.pair[i].key, key, sizeof me.pair[i].key);
        copy(me.pair[i].value, value, sizeof me.pair[i].value);
        me.pairs += i == me.pairs;
        write_record();
    }
    leave();
}

void clearAllKeyValues(void)
{
    enter();
    me.pairs = 0;
    write_record();
    leave();
}

/* The value a game server published under key: its status and basic data, else a setKeyValue
 * pair; NULL when it published none. */
static const char *server_value(record_t *r, const char *key)
{
    if (strcmp(key, "name") == 0)
        return r->server_name;
    if (strcmp(key, "map") == 0)
        return r->map;
    if (strcmp(key, "description") == 0)
        return r->description;
    if (strcmp(key, "mode") == 0)
        return r->game_type;
    return pair_value(r->pair, r->pairs, key);
}

void filterClear(void)
{
    enter();
    server_filter_count = 0;
    leave();
}

void filterAdd(const char *key, const char *value)
{
    add_filter(server_filter, &server_filter_count, key, value);
}

/* Lists the game servers whose published values hold every kept pair. */
void requestLANServerList(void)
{
    int count, found = 0;
    enter();
    record_t *records = all_records(&count);
    for (int i = 0; i < count; i++) {
        record_t *r = &records[i];
        int match = r->server_on && r->listens;
        for (int k = 0; k < server_filter_count; k++) {
            const char *value = server_value(r, server_filter[k].key);
            match &= !value || strcmp(value, server_filter[k].value) == 0;
        }
        if (!match)
            continue;
        callback_t *c = queue(CB_SERVER_RESPONDED);
        c->n[0] = found++;
        c->id = r->server;
        c->text[0] = strdup(r->server_name);
        c->text[1] = strdup(r->game_dir);
        c->text[2] = strdup(r->map);
        c->text[3] = strdup(r->description);
        c->n[2] = r->players;
        c->n[3] = r->max_players;
        c->n[4] = r->password;
        c->n[5] = r->secure;
    }
    free(records);
    queue(CB_REFRESH_COMPLETE)->n[0] = found ? 0 : 2;
    leave();
}

int updateUserData(uint64_t user, const char *name, uint32_t score)
{
    int accepted = 0;
    (void)name, (void)score;
    enter();
    for (sock_t *s = socks; s; s = s->next)
        accepted |= s->listen && s->open && s->peer_id == user;
    leave();
    return accepted;
}

/* ---- sockets ---- */

uint32_t createListenSocket(int virtualPort, uint32_t ip, uint16_t port, int relay)
{
    (void)virtualPort, (void)ip, (void)relay;
    enter();
    sock_t *l = new_sock();
    l->is_listen = 1;
    l->port = port;
    uint32_t handle = l->handle;
    write_record();
    leave();
    return handle;
}

/* ip in host order; only this machine's addresses (127.0.0.0/8) reach a listen socket. */
uint32_t createConnectionSocket(uint32_t ip, uint16_t port, int timeout)
{
    int pid = 0, count;
    uint32_t listen = 0;
    (void)timeout;
    enter();
    if (ip >> 24 == 127) {
        for (sock_t *s = socks; s; s = s->next)
            if (s->is_listen && s->port == port)
                pid = me.pid, listen = s->handle;
        record_t *records = all_records(&count);
        for (int i = 0; i < count && !pid; i++)
            for (int j = 0; j < records[i].listens && !pid; j++)
                if (records[i].listen[j].port == port)
                    pid = records[i].pid, listen = records[i].listen[j].handle;
        free(records);
    }
    uint32_t handle = connect_to(pid, listen);
    leave();
    return handle;
}

uint32_t createConnectionSocketWithIntPtr(void *server, int timeout)
{
    (void)timeout;
    enter();
    uint32_t handle = connect_to_id((uint64_t)(uintptr_t)server);
    leave();
    return handle;
}

uint32_t createP2PConnectionSocket(uint64_t id, int virtualPort, int timeout, int relay)
{
    (void)virtualPort, (void)timeout, (void)relay;
    enter();
    uint32_t handle = connect_to_id(id);
    leave();
    return handle;
}

int sendDataOnSocket(uint32_t socket, const uint8_t *data, uint32_t size, int reliable)
{
    (void)reliable;
    enter();
    sock_t *s = find(socket);
    int sent = s && s->open && send_to(s->peer_pid, M_DATA, s->handle, s->peer_handle, 0, 0, data, size);
    leave();
    return sent;
}

int retrieveDataFromSocket(uint32_t socket, uint8_t *data, uint32_t size)
{
    int received = 0;
    enter();
    sock_t *s = find(socket);
    message_t *m = s ? take(&s->head, &s->tail) : NULL;
    if (m) {
        memcpy(data, m->data, m->size < size ? m->size : size);
        received = (int)m->size;
        free(m);
    }
    leave();
    return received;
}

int destroySocket(uint32_t socket, int notify)
{
    (void)notify;
    enter();
    sock_t *s = find(socket);
    int found = s != NULL;
    if (found) {
        close_sock(s);
        remove_sock(s);
    }
    leave();
    return found;
}

int destroyListenSocket(uint32_t listen, int notify)
{
    (void)notify;
    enter();
    sock_t *l = find(listen);
    int found = l && l->is_listen;
    if (found)
        destroy_listen(l);
    leave();
    return found;
}

/* ---- authentication ---- */

int initiateGameConnection(uint8_t *ticket, int size, uint64_t server, uint32_t socket, int vac)
{
    (void)socket, (void)vac;
    if (size < 20)
        return 0;
    memcpy(ticket, "TKT1", 4);
    memcpy(ticket + 4, &me.user, 8);
    memcpy(ticket + 12, &server, 8);
    return 20;
}

int sendUserConnectAndAuthenticate(const uint8_t *ticket, int size, uint64_t *user, uint32_t socket)
{
    uint64_t named = 0;
    enter();
    sock_t *s = find(socket);
    if (size >= 20 && memcmp(ticket, "TKT1", 4) == 0)
        memcpy(&named, ticket + 4, 8);
    int ok = s && s->listen && s->open && named && named == s->peer_id;
    *user = ok ? named : 0;
    if (ok)
        queue(CB_GS_CLIENT_APPROVE)->id = named;
    leave();
    return ok;
}

void terminateGameConnection(uint32_t socket)
{
    (void)socket;
}

void endAuthSession(uint64_t user)
{
    (void)user;
}

void sendUserDisconnect(uint64_t user)
{
    (void)user;
}

void cancelAuthTicket(void)
{
}

/* ---- P2P ---- */

int sendP2PPacket(uint64_t user, const uint8_t *data, uint32_t size, int type)
{
    (void)type;
    enter();
    int sent = user_online(user) && send_to(pid_of(user), M_P2P, 0, 0, me.user, 0, data, size);
    leave();
    return sent;
}

uint32_t isP2PPacketAvailable(void)
{
    enter();
    uint32_t size = p2p_head ? p2p_head->size : 0;
    leave();
    return size;
}

uint32_t readP2PPacket(uint8_t *data, uint32_t size, uint64_t *sender)
{
    uint32_t received = 0;
    enter();
    message_t *m = take(&p2p_head, &p2p_tail);
    *sender = m ? m->from : 0;
    if (m) {
        memcpy(data, m->data, m->size < size ? m->size : size);
        received = m->size;
        free(m);
    }
    leave();
    return received;
}

int acceptP2PSessionWithUser(uint64_t user)
{
    enter();
    int known = 0;
    for (int i = 0; i < p2p_user_count; i++)
        known |= p2p_users[i] == user;
    if (!known && p2p_user_count < 64)
        p2p_users[p2p_user_count++] = user;
    leave();
    return 1;
}

int closeP2PSessionWithUser(uint64_t user)
{
    enter();
    for (int i = 0; i < p2p_user_count; i++)
        if (p2p_users[i] == user)
            p2p_users[i--] = p2p_users[--p2p_user_count];
    leave();
    return 1;
}

/* ---- lobbies ---- */

void lobbyCreate(int maxMembers)
{
    (void)maxMembers;
    enter();
    lobby_t l = { 0 };
    l.id = (3ULL << 56) | ((uint64_t)++lobby_counter << 32) | (uint64_t)me.pid;
    l.members = 1;
    l.member[0] = me.user;
    int f = lobby_lock();
    lobby_save(&l);
    lobby_unlock(f);
    if (my_lobby_count < 16)
        my_lobbies[my_lobby_count++] = l.id;
    callback_t *c = queue(CB_LOBBY_CREATED);
    c->n[1] = 1;
    c->id = l.id;
    leave();
}

void lobbySetData(uint64_t id, const char *key, const char *value)
{
    lobby_t l;
    enter();
    int f = lobby_lock();
    int found = lobby_load(id, &l);
    if (found) {
        int i = 0;
        while (i < l.pairs && strcmp(l.pair[i].key, key) != 0)
            i++;
        if (i < 32) {
            copy(l.pair[i].key, key, sizeof l.pair[i].key);
            copy(l.pair[i].value, value, sizeof l.pair[i].value);
            l.pairs += i == l.pairs;
            lobby_save(&l);
        }
    }
    lobby_unlock(f);
    if (found)
        notify_members(&l, id, 0);
    leave();
}

const char *lobbyGetData(uint64_t id, const char *key)
{
    lobby_t l;
    enter();
    const char *value = lobby_load(id, &l) ? pair_value(l.pair, l.pairs, key) : NULL;
    copy(text_result, value, sizeof text_result);
    leave();
    return text_result;
}

int lobbyGetDataCount(uint64_t id)
{
    lobby_t l;
    enter();
    int count = lobby_load(id, &l) ? l.pairs : 0;
    leave();
    return count;
}

int lobbyGetDataByIndex(uint64_t id, int index, char *key, int keySize, char *value, int valueSize)
{
    lobby_t l;
    enter();
    int found = lobby_load(id, &l) && index >= 0 && index < l.pairs;
    if (found) {
        copy(key, l.pair[index].key, (size_t)keySize);
        copy(value, l.pair[index].value, (size_t)valueSize);
    }
    leave();
    return found;
}

int lobbyGetMemberCount(uint64_t id)
{
    lobby_t l;
    int count = 0;
    enter();
    if (lobby_load(id, &l))
        for (int i = 0; i < l.members; i++)
            count += user_online(l.member[i]);
    leave();
    return count;
}

void lobbyRequestData(uint64_t id)
{
    enter();
    callback_t *c = queue(CB_LOBBY_DATA_UPDATED);
    c->id = c->id2 = id;
    leave();
}

void addRequestLobbyListFilter(const char *key, const char *value)
{
    add_filter(lobby_filter, &lobby_filter_count, key, value);
}

/* Lists the lobbies whose data match every filter, then clears the filters. */
void lobbyRequest(void)
{
    unsigned long long id;
    lobby_t l;
    uint32_t count = 0;
    enter();
    DIR *d = opendir(folder);
    for (struct dirent *e; d && (e = readdir(d));) {
        char rest[2];
        if (sscanf(e->d_name, "lobby-%llu%1s", &id, rest) != 1 || !lobby_load(id, &l))
            continue;
        int match = 1;
        for (int i = 0; i < lobby_filter_count; i++) {
            const char *value = pair_value(l.pair, l.pairs, lobby_filter[i].key);
            match &= value && strcmp(value, lobby_filter[i].value) == 0;
        }
        if (match) {
            callback_t *c = queue(CB_LOBBY_ADD_MATCH);
            c->n[0] = (int)count++;
            c->id = id;
        }
    }
    if (d)
        closedir(d);
    queue(CB_LOBBY_MATCH_LIST)->n[1] = (int)count;
    lobby_filter_count = 0;
    leave();
}

void lobbyJoin(uint64_t id)
{
    lobby_t l;
    enter();
    int f = lobby_lock();
    int found = lobby_load(id, &l);
    if (found) {
        int i = 0;
        while (i < l.members && l.member[i] != me.user)
            i++;
        if (i == l.members && i < 16)
            l.member[l.members++] = me.user;
        lobby_save(&l);
    }
    lobby_unlock(f);
    callback_t *c = queue(CB_LOBBY_ENTERED);
    c->n[1] = found ? 1 : 2;
    c->id = id;
    if (found) {
        if (my_lobby_count < 16)
            my_lobbies[my_lobby_count++] = id;
        notify_members(&l, me.user, 1);
    }
    leave();
}

void lobbyLeave(uint64_t id)
{
    enter();
    lobby_leave(id);
    leave();
}
