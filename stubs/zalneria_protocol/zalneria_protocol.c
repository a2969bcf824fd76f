/*
 * Plain stand-in for the native Zalneria protocol library (libzalneria_protocol), which cannot be had here.
 * It exports every function that LanraVik's ZalneriaDll imports and keeps the node in memory: its ports,
 * channels and their last values. It prints a line to standard output for each change, writes the node
 * and those values to node.xml on saveNode, and stands in for the network: from zalneria_init until
 * zalneria_exit it listens on 127.0.0.1, on the TCP port named by ZALNERIA_STANDIN_PORT (16501 when
 * unset), for lines "write <port> <channel> <value>", which it hands to the write callback as a write
 * from another node would arrive. It finds no remote nodes.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define DEFAULT_PORT 16501

typedef void (*write_callback)(uint16_t port, uint32_t channelStart, uint16_t len, void *buf);

typedef struct {
    uint16_t address, parent, extendedParent, datatype;
    char *name, *type, *description;
    uint8_t rw, writeInitialVal, forwardNetwrite, isEvent;
} port_t;

typedef struct {
    uint16_t port, datatype;
    uint32_t address;
    char *name, *unit, *text;
    int min, max, hasDatatype;
    int32_t value;
} channel_t;

typedef struct {
    char *first, *second, *third;
    uint32_t number;
} entry_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char *nodeFile;
static uint32_t uid;
static char *nodeName, *nodeType, *nodeDescription;
static write_callback writeCallback;
static void *otherCallbacks[5];
static port_t *ports;
static int portCount;
static channel_t *channels;
static int channelCount;
static entry_t *backupFiles, *functionLimits;
static int backupFileCount, functionLimitCount;
static int asciiStarted[2], asciiPort[2];
static int listenSocket = -1;
static uint16_t listenPort;
static pthread_t listenThread;

static char *copy(const char *s) { return strdup(s ? s : ""); }

static void say(const char *format, ...) __attribute__((format(printf, 1, 2)));
static void say(const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vprintf(format, args);
    va_end(args);
    putchar('\n');
    fflush(stdout);
}

static port_t *find_port(uint16_t address)
{
    for (int i = 0; i < portCount; i++)
        if (ports[i].address == address)
            return &ports[i];
    return NULL;
}

static channel_t *find_channel(uint16_t port, uint32_t address)
{
    for (int i = 0; i < channelCount; i++)
        if (channels[i].port == port && channels[i].address == address)
            return &channels[i];
    return NULL;
}

/* The channel's datatype byte: its own when overridden, else its port's. */
static uint16_t datatype_of(channel_t *c)
{
    if (c->hasDatatype)
        return c->datatype;
    port_t *p = find_port(c->port);
    return p ? p->datatype : 0;
}

static int bits_of(uint16_t datatype) { return (datatype >> 7 & 1) ? 32 : (datatype >> 1) & 0x3F; }

static void drop_channel(int i)
{
    say("remove_channel %u %u", channels[i].port, channels[i].address);
    free(channels[i].name);
    free(channels[i].unit);
    free(channels[i].text);
    memmove(&channels[i], &channels[i + 1], sizeof(channel_t) * (size_t)(--channelCount - i));
}

static void drop_port(int i)
{
    for (int c = channelCount - 1; c >= 0; c--)
        if (channels[c].port == ports[i].address)
            drop_channel(c);
    say("remove_port %u", ports[i].address);
    free(ports[i].name);
    free(ports[i].type);
    free(ports[i].description);
    memmove(&ports[i], &ports[i + 1], sizeof(port_t) * (size_t)(--portCount - i));
}

/* Appends the UTF-8 form of a UTF-16 code unit. */
static int put_utf8(char *out, unsigned c)
{
    if (c < 0x80) { out[0] = (char)c; return 1; }
    if (c < 0x800) { out[0] = (char)(0xC0 | c >> 6); out[1] = (char)(0x80 | (c & 0x3F)); return 2; }
    out[0] = (char)(0xE0 | c >> 12); out[1] = (char)(0x80 | (c >> 6 & 0x3F)); out[2] = (char)(0x80 | (c & 0x3F));
    return 3;
}

/* Decodes one value from buf in the layout of LocalNodeValue.ConvertValueToSendDataByteArray; returns its size. */
static int decode(uint16_t datatype, const uint8_t *buf, uint32_t len, int32_t *value, char **text)
{
    int bits = bits_of(datatype);
    if (bits == 0) {
        char *s = malloc(len / 2 * 3 + 1);
        int n = 0;
        for (uint32_t i = 0; i + 1 < len; i += 2)
            n += put_utf8(s + n, (unsigned)buf[i] << 8 | buf[i + 1]);
        s[n] = 0;
        *text = s;
        return (int)len;
    }
    uint32_t raw = 0;
    for (int i = 0; i < bits / 8; i++)
        raw = raw << 8 | buf[i];
    if (bits == 8)
        *value = (datatype & 1) ? (int8_t)raw : (int32_t)raw;
    else if (bits == 16)
        *value = (datatype & 1) ? (int16_t)raw : (int32_t)raw;
    else
        *value = (int32_t)raw;
    return bits / 8;
}

/* The channel's last value as text, decoded by its datatype. */
static char *format_value(uint16_t datatype, channel_t *c)
{
    char number[32];
    if (c->text || bits_of(datatype) == 0)
        return copy(c->text);
    if (datatype >> 7 & 1) {
        float f;
        memcpy(&f, &c->value, 4);
        snprintf(number, sizeof number, "%g", f);
    } else if (bits_of(datatype) == 32 && !(datatype & 1))
        snprintf(number, sizeof number, "%u", (uint32_t)c->value);
    else
        snprintf(number, sizeof number, "%d", c->value);
    return copy(number);
}

/* Stores len bytes of values from the channel on, spread over the port's following channels. */
static int write_values(uint16_t port, uint32_t channelStart, uint32_t len, const uint8_t *values)
{
    pthread_mutex_lock(&lock);
    channel_t *c = find_channel(port, channelStart);
    if (!c) {
        pthread_mutex_unlock(&lock);
        return -1;
    }
    uint16_t datatype = datatype_of(c);
    uint32_t bytes = bits_of(datatype) == 0 ? len : len * (uint32_t)(bits_of(datatype) / 8);
    uint32_t offset = 0;
    int first = (int)(c - channels);
    for (int i = first; i < channelCount && (offset < bytes || i == first); i++) {
        if (channels[i].port != port)
            continue;
        free(channels[i].text);
        channels[i].text = NULL;
        offset += (uint32_t)decode(datatype, values + offset, bytes - offset, &channels[i].value, &channels[i].text);
        char *text = format_value(datatype, &channels[i]);
        say("value %u %u %s", port, channels[i].address, text);
        free(text);
    }
    pthread_mutex_unlock(&lock);
    return 0;
}

/* Encodes a value given as text by the datatype, as a write from the network arrives; returns its length. */
static int encode(uint16_t datatype, const char *text, uint8_t *out)
{
    int bits = bits_of(datatype);
    if (bits == 0) {
        const unsigned char *s = (const unsigned char *)text;
        int n = 0;
        while (*s) {
            unsigned c = *s++;
            if (c >= 0xE0 && s[0] && s[1]) { c = (c & 0x0F) << 12 | (s[0] & 0x3F) << 6 | (s[1] & 0x3F); s += 2; }
            else if (c >= 0xC0 && s[0]) { c = (c & 0x1F) << 6 | (s[0] & 0x3F); s += 1; }
            out[n++] = (uint8_t)(c >> 8);
            out[n++] = (uint8_t)c;
        }
        return n;
    }
    uint32_t raw;
    if (datatype >> 7 & 1) {
        float f = strtof(text, NULL);
        memcpy(&raw, &f, 4);
    } else
        raw = (uint32_t)strtoll(text, NULL, 10);
    for (int i = 0; i < bits / 8; i++)
        out[i] = (uint8_t)(raw >> (bits - 8 - 8 * i));
    return bits / 8;
}

static void *serve_client(void *arg)
{
    int fd = (int)(intptr_t)arg;
    FILE *in = fdopen(fd, "r");
    char line[4096];
    while (fgets(line, sizeof line, in)) {
        line[strcspn(line, "\r\n")] = 0;
        unsigned port, channel;
        int start = 0;
        const char *answer = "ok\n";
        if (sscanf(line, "write %u %u %n", &port, &channel, &start) < 2 || start == 0)
            answer = "error: expected write <port> <channel> <value>\n";
        else {
            uint8_t buf[sizeof line * 2];
            int len = -1;
            write_callback callback;
            pthread_mutex_lock(&lock);
            channel_t *c = find_channel((uint16_t)port, channel);
            if (c)
                len = encode(datatype_of(c), line + start, buf);
            callback = writeCallback;
            pthread_mutex_unlock(&lock);
            if (len < 0)
                answer = "error: no such channel\n";
            else if (callback)
                callback((uint16_t)port, channel, (uint16_t)len, buf);
        }
        if (write(fd, answer, strlen(answer)) < 0)
            break;
    }
    fclose(in);
    return NULL;
}

static void *listen_loop(void *unused)
{
    (void)unused;
    int fd;
    while ((fd = accept(listenSocket, NULL, NULL)) >= 0) {
        pthread_t thread;
        pthread_create(&thread, NULL, serve_client, (void *)(intptr_t)fd);
        pthread_detach(thread);
    }
    return NULL;
}

static int init(const char *node, const char *connections)
{
    (void)connections;
    free(nodeFile);
    nodeFile = copy(node);
    const char *setting = getenv("ZALNERIA_STANDIN_PORT");
    listenPort = setting ? (uint16_t)atoi(setting) : DEFAULT_PORT;
    listenSocket = socket(AF_INET, SOCK_STREAM, 0);
    int yes = 1;
    setsockopt(listenSocket, SOL_SOCKET, SO_REUSEADDR, &yes, sizeof yes);
    struct sockaddr_in address = {0};
    address.sin_family = AF_INET;
    address.sin_port = htons(listenPort);
    address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (bind(listenSocket, (struct sockaddr *)&address, sizeof address) < 0 || listen(listenSocket, 8) < 0) {
        say("init failed: cannot listen on 127.0.0.1:%u", listenPort);
        close(listenSocket);
        listenSocket = -1;
        return -1;
    }
    pthread_create(&listenThread, NULL, listen_loop, NULL);
    say("init %s listening on 127.0.0.1:%u", nodeFile, listenPort);
    return 0;
}

int zalneria_init(const char *node, const char *connections) { return init(node, connections); }
int zalneria_init_uid(const char *node, const char *connections) { return init(node, connections); }
int zalneria_init_uid_name(const char *node, const char *connections) { return init(node, connections); }
int zalneria_init_name(const char *node, const char *connections) { return init(node, connections); }

int zalneria_exit(void)
{
    if (listenSocket < 0)
        return -1;
    shutdown(listenSocket, SHUT_RDWR);
    close(listenSocket);
    pthread_join(listenThread, NULL);
    listenSocket = -1;
    say("exit");
    return 0;
}

int create_node(uint32_t id, const char *name, const char *type, const char *description, write_callback callback)
{
    pthread_mutex_lock(&lock);
    uid = id;
    free(nodeName);
    free(nodeType);
    free(nodeDescription);
    nodeName = copy(name);
    nodeType = copy(type);
    nodeDescription = copy(description);
    writeCallback = callback;
    say("create_node %u \"%s\" \"%s\" \"%s\"", uid, nodeName, nodeType, nodeDescription);
    pthread_mutex_unlock(&lock);
    return 0;
}

int clear_node(void)
{
    pthread_mutex_lock(&lock);
    while (portCount > 0)
        drop_port(portCount - 1);
    while (channelCount > 0)
        drop_channel(channelCount - 1);
    pthread_mutex_unlock(&lock);
    return 0;
}

int setWriteCallback(write_callback callback)
{
    writeCallback = callback;
    return 0;
}

int add_port_extended_parent(const char *name, const char *type, const char *description, uint8_t rw, uint16_t datatype,
                             uint16_t address, uint16_t parent, uint16_t extendedParent, uint8_t writeInitialVal,
                             uint8_t forwardNetwrite, uint8_t isEvent)
{
    pthread_mutex_lock(&lock);
    int result = -1;
    if (!find_port(address)) {
        ports = realloc(ports, sizeof(port_t) * (size_t)(portCount + 1));
        port_t p = {address, parent, extendedParent, datatype, copy(name), copy(type), copy(description),
                    rw, writeInitialVal, forwardNetwrite, isEvent};
        ports[portCount++] = p;
        say("add_port %u %u %u \"%s\"", address, parent, extendedParent, p.name);
        result = 0;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int add_port(const char *name, const char *type, const char *description, uint8_t rw, uint16_t datatype, uint16_t address,
             uint16_t parent, uint8_t writeInitialVal, uint8_t forwardNetwrite, uint8_t isEvent)
{
    return add_port_extended_parent(name, type, description, rw, datatype, address, parent, 0, writeInitialVal,
                                    forwardNetwrite, isEvent);
}

int remove_port(uint16_t address)
{
    pthread_mutex_lock(&lock);
    port_t *p = find_port(address);
    if (p)
        drop_port((int)(p - ports));
    pthread_mutex_unlock(&lock);
    return p ? 0 : -1;
}

static int add(uint16_t port, uint32_t address, const char *name, const char *unit, int min, int max, int hasDatatype,
               uint16_t datatype)
{
    pthread_mutex_lock(&lock);
    int result = -1;
    if (find_port(port) && !find_channel(port, address)) {
        channels = realloc(channels, sizeof(channel_t) * (size_t)(channelCount + 1));
        channel_t c = {port, datatype, address, copy(name), copy(unit), NULL, min, max, hasDatatype, 0};
        channels[channelCount++] = c;
        say("add_channel %u %u \"%s\"", port, address, c.name);
        result = 0;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int add_channel(uint16_t port, uint32_t address, const char *name, const char *unit, int min, int max)
{
    return add(port, address, name, unit, min, max, 0, 0);
}

int add_channel_overrrideDatatype(uint16_t port, uint32_t address, const char *name, const char *unit, int min, int max,
                                  uint16_t datatype)
{
    return add(port, address, name, unit, min, max, 1, datatype);
}

int remove_channel(uint16_t port, uint32_t address, uint8_t removeConnections)
{
    (void)removeConnections;
    pthread_mutex_lock(&lock);
    channel_t *c = find_channel(port, address);
    if (c)
        drop_channel((int)(c - channels));
    pthread_mutex_unlock(&lock);
    return c ? 0 : -1;
}

int writeValuesChanged(uint16_t port, uint32_t channelStart, uint32_t len, const uint8_t *values)
{
    return write_values(port, channelStart, len, values);
}

int writeValuesChanged_WildcardString(uint16_t port, uint32_t channelStart, uint32_t len, const uint8_t *values)
{
    return write_values(port, channelStart, len, values);
}

int getChannel(uint16_t port, uint32_t channel)
{
    pthread_mutex_lock(&lock);
    channel_t *c = find_channel(port, channel);
    int value = c ? c->value : 0;
    pthread_mutex_unlock(&lock);
    return value;
}

static void xml_attribute(FILE *f, const char *name, const char *value)
{
    fprintf(f, " %s=\"", name);
    for (; *value; value++) {
        switch (*value) {
        case '&': fputs("&amp;", f); break;
        case '<': fputs("&lt;", f); break;
        case '>': fputs("&gt;", f); break;
        case '"': fputs("&quot;", f); break;
        default: fputc(*value, f);
        }
    }
    fputc('"', f);
}

int saveNode(void)
{
    pthread_mutex_lock(&lock);
    FILE *f = nodeFile ? fopen(nodeFile, "w") : NULL;
    if (!f) {
        pthread_mutex_unlock(&lock);
        return -1;
    }
    fprintf(f, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<node uid=\"%u\"", uid);
    xml_attribute(f, "name", nodeName ? nodeName : "");
    xml_attribute(f, "type", nodeType ? nodeType : "");
    xml_attribute(f, "description", nodeDescription ? nodeDescription : "");
    fputs(">\n", f);
    for (int i = 0; i < portCount; i++) {
        port_t *p = &ports[i];
        fprintf(f, "  <port address=\"%u\" parent=\"%u\" extendedParent=\"%u\"", p->address, p->parent, p->extendedParent);
        xml_attribute(f, "name", p->name);
        xml_attribute(f, "type", p->type);
        xml_attribute(f, "description", p->description);
        fprintf(f, " rw=\"%u\" datatype=\"%u\" writeInitialValue=\"%u\" forwardNetwrite=\"%u\" isEvent=\"%u\">\n", p->rw,
                p->datatype, p->writeInitialVal, p->forwardNetwrite, p->isEvent);
        for (int j = 0; j < channelCount; j++) {
            channel_t *c = &channels[j];
            if (c->port != p->address)
                continue;
            fprintf(f, "    <channel address=\"%u\"", c->address);
            xml_attribute(f, "name", c->name);
            xml_attribute(f, "unit", c->unit);
            fprintf(f, " min=\"%d\" max=\"%d\"", c->min, c->max);
            if (c->hasDatatype)
                fprintf(f, " datatype=\"%u\"", c->datatype);
            char *value = format_value(datatype_of(c), c);
            xml_attribute(f, "value", value);
            free(value);
            fputs(" />\n", f);
        }
        fputs("  </port>\n", f);
    }
    fputs("</node>\n", f);
    fclose(f);
    say("save %s", nodeFile);
    pthread_mutex_unlock(&lock);
    return 0;
}

int search_remote_nodes(uint32_t timeout) { (void)timeout; return 0; }
int nr_of_remote_nodes(void) { return 0; }

int get_remote_node(int idxNode, char *name, char *type, char *description, void *id, void *ip, void *tcpport, void *version,
                    void *nrOfPorts)
{
    (void)idxNode; (void)name; (void)type; (void)description; (void)id; (void)ip; (void)tcpport; (void)version; (void)nrOfPorts;
    return -1;
}

void get_remote_port(int idxNode, int idxPort, char *name, char *type, char *description, void *address, void *parent,
                     void *nrOfChannels, void *dt, void *rw)
{
    (void)idxNode; (void)idxPort; (void)name; (void)type; (void)description; (void)address; (void)parent;
    (void)nrOfChannels; (void)dt; (void)rw;
}

int get_remote_channel(int idxNode, uint32_t idxPort, uint32_t idxChannel, char *name, char *unit, void *minValue,
                       void *maxValue, void *address, void *rw, void *isString)
{
    (void)idxNode; (void)idxPort; (void)idxChannel; (void)name; (void)unit; (void)minValue; (void)maxValue; (void)address;
    (void)rw; (void)isString;
    return -1;
}

int search_for_ip_ports(int timeout, char *buffer, int bufferLength, int *resultLength)
{
    (void)timeout; (void)buffer; (void)bufferLength;
    *resultLength = 0;
    return 0;
}

int announceNewNode(void) { return 0; }
int register_restart(void) { return 0; }
int setReInitCallback(void *callback) { otherCallbacks[0] = callback; return 0; }
int setResetCallback(void *callback) { otherCallbacks[1] = callback; return 0; }
int setMessageCallback(void *callback) { otherCallbacks[2] = callback; return 0; }

int setSerialObserverCallback(void *observer, void *connection)
{
    otherCallbacks[3] = observer;
    otherCallbacks[4] = connection;
    return 0;
}

void crash(void) { abort(); }

int setAsciiIF_TCPServer(uint32_t startStop, int port) { asciiStarted[0] = (int)startStop; asciiPort[0] = port; return 0; }
int setAsciiIF_UDPServer(uint32_t startStop, int port) { asciiStarted[1] = (int)startStop; asciiPort[1] = port; return 0; }
int getAsciiIF_TCPServerStatus(int *started, int *port) { *started = asciiStarted[0]; *port = asciiPort[0]; return 0; }
int getAsciiIF_UDPServerStatus(int *started, int *port) { *started = asciiStarted[1]; *port = asciiPort[1]; return 0; }

static void keep(entry_t **entries, int *count, const char *first, const char *second, const char *third, uint32_t number)
{
    pthread_mutex_lock(&lock);
    *entries = realloc(*entries, sizeof(entry_t) * (size_t)(*count + 1));
    entry_t e = {copy(first), copy(second), copy(third), number};
    (*entries)[(*count)++] = e;
    pthread_mutex_unlock(&lock);
}

int addBackupFile(const char *path, const char *url, const char *type)
{
    keep(&backupFiles, &backupFileCount, path, url, type, 0);
    return 0;
}

int setFunctionLimit(const char *name, uint32_t limit)
{
    keep(&functionLimits, &functionLimitCount, name, NULL, NULL, limit);
    return 0;
}

uint32_t getUid(void) { return uid; }
uint16_t getTcpPort(void) { return listenPort; }
