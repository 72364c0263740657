/* Stand-in for libdatachannel's C API, which cannot be had here: the functions RtcNative.cs imports, carrying data-channel messages between two peers on this machine over TCP, with no real ICE, DTLS or SCTP. */

/*
 * The offerer's first data channel makes its offer; the answerer listens on its bind address
 * (default loopback) and its answer carries that address in the standard "c=" and "m=" lines, so
 * the offerer connects once the answer is set. Candidates are reported for form only: the address
 * travels in the SDP. Every message on the TCP line is [kind:1][stream:4][size:4][payload], kind
 * 'o' opening a channel (payload: its label), 'm' a message and 'c' a close. Callbacks run on each
 * peer connection's own thread, as the real library runs them on its own. Ids of peer connections
 * and channels share one counter; an object lives until the process ends, so a late callback never
 * meets freed memory.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define RTC_ERR_SUCCESS 0
#define RTC_ERR_INVALID -1
#define RTC_ERR_FAILURE -2

enum { RTC_NEW, RTC_CONNECTING, RTC_CONNECTED, RTC_DISCONNECTED, RTC_FAILED, RTC_CLOSED };
enum { RTC_LOG_NONE, RTC_LOG_FATAL, RTC_LOG_ERROR, RTC_LOG_WARNING, RTC_LOG_INFO };

typedef void (*rtcLogCallbackFunc)(int level, const char *message);
typedef void (*rtcDescriptionCallbackFunc)(int pc, const char *sdp, const char *type, void *ptr);
typedef void (*rtcCandidateCallbackFunc)(int pc, const char *cand, const char *mid, void *ptr);
typedef void (*rtcStateChangeCallbackFunc)(int pc, int state, void *ptr);
typedef void (*rtcDataChannelCallbackFunc)(int pc, int dc, void *ptr);
typedef void (*rtcOpenCallbackFunc)(int id, void *ptr);
typedef void (*rtcClosedCallbackFunc)(int id, void *ptr);
typedef void (*rtcErrorCallbackFunc)(int id, const char *error, void *ptr);
typedef void (*rtcMessageCallbackFunc)(int id, const char *message, int size, void *ptr);
typedef void (*rtcBufferedAmountLowCallbackFunc)(int id, void *ptr);

typedef struct {
	const char **iceServers;
	int iceServersCount;
	const char *proxyServer;
	const char *bindAddress;
	int certificateType;
	int iceTransportPolicy;
	bool enableIceTcp;
	bool enableIceUdpMux;
	bool disableAutoNegotiation;
	bool forceMediaTransport;
	uint16_t portRangeBegin;
	uint16_t portRangeEnd;
	int mtu;
	int maxMessageSize;
} rtcConfiguration;

/* A peer connection or a data channel. */
struct object {
	int id;
	bool channel, deleted;
	/* a peer connection */
	char bind[INET_ADDRSTRLEN], remote[INET_ADDRSTRLEN];
	int port, listener, sock, state, streams;
	bool started, offerer, answered, manual, closed;
	pthread_mutex_t sending;
	rtcDescriptionCallbackFunc on_description;
	rtcCandidateCallbackFunc on_candidate;
	rtcStateChangeCallbackFunc on_state;
	rtcDataChannelCallbackFunc on_channel;
	/* a data channel */
	struct object *pc;
	int stream, low;
	bool open;
	char label[256];
	rtcOpenCallbackFunc on_open;
	rtcClosedCallbackFunc on_closed;
	rtcErrorCallbackFunc on_error;
	rtcMessageCallbackFunc on_message;
	rtcBufferedAmountLowCallbackFunc on_low;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static struct object **objects;
static int count;
static int log_level;
static rtcLogCallbackFunc on_log;

static void say(int level, const char *format, ...)
{
	char text[256];
	va_list args;
	pthread_mutex_lock(&lock);
	rtcLogCallbackFunc cb = level <= log_level ? on_log : NULL;
	pthread_mutex_unlock(&lock);
	if (!cb) return;
	va_start(args, format);
	vsnprintf(text, sizeof text, format, args);
	va_end(args);
	cb(level, text);
}

/* The live object with this id and kind, or NULL; call with the lock held. */
static struct object *find(int id, bool channel)
{
	if (id < 1 || id > count || objects[id - 1]->deleted || objects[id - 1]->channel != channel) return NULL;
	return objects[id - 1];
}

static struct object *add(bool channel)
{
	struct object *o = calloc(1, sizeof *o);
	struct object **grown = o ? realloc(objects, (count + 1) * sizeof *objects) : NULL;
	if (!grown) { free(o); return NULL; }
	objects = grown;
	objects[count++] = o;
	o->id = count;
	o->channel = channel;
	o->listener = o->sock = -1;
	pthread_mutex_init(&o->sending, NULL);
	return o;
}

/* A set-callback function: it writes the callback into the object under the lock. */
#define SETTER(name, kind, channel, field) \
	int name(int id, kind cb) \
	{ \
		pthread_mutex_lock(&lock); \
		struct object *o = find(id, channel); \
		if (o) o->field = cb; \
		pthread_mutex_unlock(&lock); \
		return o ? RTC_ERR_SUCCESS : RTC_ERR_INVALID; \
	}

SETTER(rtcSetLocalDescriptionCallback, rtcDescriptionCallbackFunc, false, on_description)
SETTER(rtcSetLocalCandidateCallback, rtcCandidateCallbackFunc, false, on_candidate)
SETTER(rtcSetStateChangeCallback, rtcStateChangeCallbackFunc, false, on_state)
SETTER(rtcSetDataChannelCallback, rtcDataChannelCallbackFunc, false, on_channel)
SETTER(rtcSetOpenCallback, rtcOpenCallbackFunc, true, on_open)
SETTER(rtcSetClosedCallback, rtcClosedCallbackFunc, true, on_closed)
SETTER(rtcSetErrorCallback, rtcErrorCallbackFunc, true, on_error)
SETTER(rtcSetMessageCallback, rtcMessageCallbackFunc, true, on_message)
SETTER(rtcSetBufferedAmountLowCallback, rtcBufferedAmountLowCallbackFunc, true, on_low)

void rtcInitLogger(int level, rtcLogCallbackFunc cb)
{
	pthread_mutex_lock(&lock);
	log_level = level;
	on_log = cb;
	pthread_mutex_unlock(&lock);
}

/* Moves a peer connection to a new state and tells it; a closed one stays closed. */
static void set_state(struct object *pc, int state)
{
	pthread_mutex_lock(&lock);
	rtcStateChangeCallbackFunc cb = NULL;
	if (pc->state != RTC_CLOSED && pc->state != state)
	{
		pc->state = state;
		cb = pc->deleted ? NULL : pc->on_state;
	}
	pthread_mutex_unlock(&lock);
	if (cb) cb(pc->id, state, NULL);
}

static bool send_all(int sock, const void *data, size_t size)
{
	for (const char *at = data; size > 0;)
	{
		ssize_t sent = send(sock, at, size, MSG_NOSIGNAL);
		if (sent <= 0) return false;
		at += sent;
		size -= (size_t)sent;
	}
	return true;
}

static bool receive_all(int sock, void *data, size_t size)
{
	for (char *at = data; size > 0;)
	{
		ssize_t got = recv(sock, at, size, 0);
		if (got <= 0) return false;
		at += got;
		size -= (size_t)got;
	}
	return true;
}

/* One message on the line, whole; senders take turns. */
static int send_frame(struct object *pc, char kind, int stream, const void *payload, int size)
{
	char head[9];
	head[0] = kind;
	memcpy(head + 1, &stream, 4);
	memcpy(head + 5, &size, 4);
	pthread_mutex_lock(&pc->sending);
	pthread_mutex_lock(&lock);
	int sock = pc->closed ? -1 : pc->sock;
	pthread_mutex_unlock(&lock);
	bool sent = sock >= 0 && send_all(sock, head, sizeof head) && send_all(sock, payload, (size_t)size);
	pthread_mutex_unlock(&pc->sending);
	return sent ? RTC_ERR_SUCCESS : RTC_ERR_FAILURE;
}

/* The channel of this peer connection with this stream number; call with the lock held. */
static struct object *channel_of(struct object *pc, int stream)
{
	for (int i = 0; i < count; i++)
		if (objects[i]->channel && objects[i]->pc == pc && objects[i]->stream == stream && !objects[i]->deleted)
			return objects[i];
	return NULL;
}

/* The i-th object ever made, or NULL past the last. */
static struct object *nth(int i)
{
	pthread_mutex_lock(&lock);
	struct object *o = i < count ? objects[i] : NULL;
	pthread_mutex_unlock(&lock);
	return o;
}

/* Opens a channel made on this side to the other, once, when the line is up. */
static bool open_channel(struct object *dc)
{
	pthread_mutex_lock(&lock);
	bool claim = !dc->open && !dc->deleted && dc->pc->state == RTC_CONNECTED;
	if (claim) dc->open = true;
	pthread_mutex_unlock(&lock);
	return claim && send_frame(dc->pc, 'o', dc->stream, dc->label, (int)strlen(dc->label)) == RTC_ERR_SUCCESS;
}

static void opened(struct object *dc)
{
	pthread_mutex_lock(&lock);
	rtcOpenCallbackFunc cb = dc->deleted ? NULL : dc->on_open;
	pthread_mutex_unlock(&lock);
	if (cb) cb(dc->id, NULL);
}

static void ended(struct object *dc)
{
	pthread_mutex_lock(&lock);
	rtcClosedCallbackFunc cb = dc->open && !dc->deleted ? dc->on_closed : NULL;
	dc->open = false;
	pthread_mutex_unlock(&lock);
	if (cb) cb(dc->id, NULL);
}

static void describe(struct object *pc, const char *type)
{
	char sdp[512], candidate[160];
	snprintf(sdp, sizeof sdp,
		"v=0\r\no=- %d 0 IN IP4 %s\r\ns=-\r\nt=0 0\r\na=group:BUNDLE 0\r\n"
		"m=application %d TCP/DTLS/SCTP webrtc-datachannel\r\nc=IN IP4 %s\r\na=mid:0\r\na=setup:%s\r\n",
		pc->id, pc->bind, pc->offerer ? 9 : pc->port, pc->bind, pc->offerer ? "active" : "passive");
	snprintf(candidate, sizeof candidate, "a=candidate:1 1 TCP 2105524479 %s %d typ host tcptype %s",
		pc->bind, pc->offerer ? 9 : pc->port, pc->offerer ? "active" : "passive");
	pthread_mutex_lock(&lock);
	rtcDescriptionCallbackFunc described = pc->deleted ? NULL : pc->on_description;
	rtcCandidateCallbackFunc gathered = pc->deleted ? NULL : pc->on_candidate;
	pthread_mutex_unlock(&lock);
	if (described) described(pc->id, sdp, type, NULL);
	if (gathered) gathered(pc->id, candidate, "0", NULL);
}

/* A peer connection's own thread: describe, connect, then carry what arrives until the line ends. */
static void *run(void *arg)
{
	struct object *pc = arg;
	describe(pc, pc->offerer ? "offer" : "answer");
	pthread_mutex_lock(&lock);
	while (pc->offerer && !pc->answered && !pc->closed) pthread_cond_wait(&changed, &lock);
	bool closed = pc->closed;
	pthread_mutex_unlock(&lock);
	set_state(pc, RTC_CONNECTING);

	int sock = -1;
	if (!closed && pc->offerer)
	{
		struct sockaddr_in to = { .sin_family = AF_INET, .sin_port = htons((uint16_t)pc->port) };
		inet_pton(AF_INET, pc->remote, &to.sin_addr);
		sock = socket(AF_INET, SOCK_STREAM, 0);
		if (sock >= 0 && connect(sock, (struct sockaddr *)&to, sizeof to) != 0)
		{
			close(sock);
			sock = -1;
		}
	}
	else if (!closed)
		sock = accept(pc->listener, NULL, NULL);
	pthread_mutex_lock(&lock);
	pc->sock = sock;
	closed = pc->closed;
	pthread_mutex_unlock(&lock);

	if (sock < 0 && !closed)
	{
		say(RTC_LOG_WARNING, "peer %d: no connection to %s:%d", pc->id, pc->offerer ? pc->remote : pc->bind, pc->port);
		set_state(pc, RTC_FAILED);
	}
	else if (!closed)
	{
		int on = 1;
		setsockopt(sock, IPPROTO_TCP, TCP_NODELAY, &on, sizeof on);
		say(RTC_LOG_INFO, "peer %d: connected", pc->id);
		set_state(pc, RTC_CONNECTED);
		/* The channels made before the line was up open now. */
		struct object *o;
		for (int i = 0; (o = nth(i)); i++)
			if (o->channel && o->pc == pc && open_channel(o)) opened(o);
		char head[9];
		while (receive_all(sock, head, sizeof head))
		{
			int stream, size;
			memcpy(&stream, head + 1, 4);
			memcpy(&size, head + 5, 4);
			char *payload = size >= 0 ? malloc((size_t)size + 1) : NULL;
			if (!payload || !receive_all(sock, payload, (size_t)size))
			{
				free(payload);
				break;
			}
			payload[size] = 0;
			pthread_mutex_lock(&lock);
			struct object *dc = channel_of(pc, stream);
			bool fresh = head[0] == 'o' && !dc && (dc = add(true));
			if (fresh)
			{
				dc->pc = pc;
				dc->stream = stream;
				dc->open = true;
				snprintf(dc->label, sizeof dc->label, "%s", payload);
			}
			rtcDataChannelCallbackFunc announce = fresh && !pc->deleted ? pc->on_channel : NULL;
			rtcMessageCallbackFunc deliver = head[0] == 'm' && dc && dc->open ? dc->on_message : NULL;
			pthread_mutex_unlock(&lock);
			if (announce)
			{
				announce(pc->id, dc->id, NULL);
				opened(dc);
			}
			if (deliver) deliver(dc->id, payload, size, NULL);
			if (head[0] == 'c' && dc) ended(dc);
			free(payload);
		}
		/* The line ended: every channel still open ends with it. */
		for (int i = 0; (o = nth(i)); i++)
			if (o->channel && o->pc == pc) ended(o);
		set_state(pc, RTC_DISCONNECTED);
	}

	pthread_mutex_lock(&pc->sending);
	pthread_mutex_lock(&lock);
	if (pc->sock >= 0) close(pc->sock);
	if (pc->listener >= 0) close(pc->listener);
	pc->sock = pc->listener = -1;
	pthread_mutex_unlock(&lock);
	pthread_mutex_unlock(&pc->sending);
	return NULL;
}

/* Starts the peer connection's thread once; call with the lock held. */
static int start(struct object *pc)
{
	pthread_t thread;
	if (pc->started) return RTC_ERR_SUCCESS;
	if (pthread_create(&thread, NULL, run, pc) != 0) return RTC_ERR_FAILURE;
	pthread_detach(thread);
	pc->started = true;
	return RTC_ERR_SUCCESS;
}

int rtcCreatePeerConnection(const rtcConfiguration *config)
{
	struct in_addr probe;
	const char *bind = config->bindAddress ? config->bindAddress : "127.0.0.1";
	if (strlen(bind) >= INET_ADDRSTRLEN || inet_pton(AF_INET, bind, &probe) != 1) return RTC_ERR_INVALID;
	pthread_mutex_lock(&lock);
	struct object *pc = add(false);
	if (pc)
	{
		strcpy(pc->bind, bind);
		pc->manual = config->disableAutoNegotiation;
	}
	pthread_mutex_unlock(&lock);
	return pc ? pc->id : RTC_ERR_FAILURE;
}

int rtcClosePeerConnection(int id)
{
	pthread_mutex_lock(&lock);
	struct object *pc = find(id, false);
	if (pc && !pc->closed)
	{
		pc->closed = true;
		if (pc->sock >= 0) shutdown(pc->sock, SHUT_RDWR);
		if (pc->listener >= 0) shutdown(pc->listener, SHUT_RDWR);
		for (int i = 0; i < count; i++)
			if (objects[i]->channel && objects[i]->pc == pc) objects[i]->open = false;
		pthread_cond_broadcast(&changed);
	}
	pthread_mutex_unlock(&lock);
	if (pc) set_state(pc, RTC_CLOSED);
	return pc ? RTC_ERR_SUCCESS : RTC_ERR_INVALID;
}

int rtcDeletePeerConnection(int id)
{
	if (rtcClosePeerConnection(id) != RTC_ERR_SUCCESS) return RTC_ERR_INVALID;
	pthread_mutex_lock(&lock);
	objects[id - 1]->deleted = true;
	pthread_mutex_unlock(&lock);
	return RTC_ERR_SUCCESS;
}

int rtcSetLocalDescription(int id, const char *type)
{
	pthread_mutex_lock(&lock);
	struct object *pc = find(id, false);
	int result = RTC_ERR_INVALID;
	/* An answer is made as the offer is set, and an offer as the first channel is made. */
	if (pc && pc->started)
		result = RTC_ERR_SUCCESS;
	else if (pc && (!type || strcmp(type, "offer") == 0))
	{
		pc->offerer = true;
		result = start(pc);
	}
	pthread_mutex_unlock(&lock);
	return result;
}

/* The value of the SDP line beginning with prefix, up to the line's end. */
static bool sdp_value(const char *sdp, const char *prefix, char *value, size_t size)
{
	for (const char *line = sdp; line; line = strchr(line, '\n') ? strchr(line, '\n') + 1 : NULL)
		if (strncmp(line, prefix, strlen(prefix)) == 0)
		{
			line += strlen(prefix);
			size_t length = strcspn(line, " \r\n");
			if (length == 0 || length >= size) return false;
			memcpy(value, line, length);
			value[length] = 0;
			return true;
		}
	return false;
}

int rtcSetRemoteDescription(int id, const char *sdp, const char *type)
{
	pthread_mutex_lock(&lock);
	struct object *pc = find(id, false);
	int result = RTC_ERR_INVALID;
	if (pc && !type) type = pc->offerer ? "answer" : "offer";
	if (pc && strcmp(type, "answer") == 0 && pc->offerer && !pc->answered)
	{
		char port[8];
		struct in_addr probe;
		if (sdp_value(sdp, "c=IN IP4 ", pc->remote, sizeof pc->remote) && inet_pton(AF_INET, pc->remote, &probe) == 1
			&& sdp_value(sdp, "m=application ", port, sizeof port) && (pc->port = atoi(port)) > 0)
		{
			pc->answered = true;
			pthread_cond_broadcast(&changed);
			result = RTC_ERR_SUCCESS;
		}
	}
	else if (pc && strcmp(type, "offer") == 0 && !pc->started && strstr(sdp, "m=application "))
	{
		/* The answerer listens on its bind address; its answer says where. */
		struct sockaddr_in at = { .sin_family = AF_INET };
		socklen_t size = sizeof at;
		inet_pton(AF_INET, pc->bind, &at.sin_addr);
		pc->listener = socket(AF_INET, SOCK_STREAM, 0);
		if (pc->listener >= 0 && bind(pc->listener, (struct sockaddr *)&at, sizeof at) == 0 && listen(pc->listener, 1) == 0
			&& getsockname(pc->listener, (struct sockaddr *)&at, &size) == 0)
		{
			pc->port = ntohs(at.sin_port);
			result = start(pc);
		}
		else result = RTC_ERR_FAILURE;
	}
	pthread_mutex_unlock(&lock);
	if (result == RTC_ERR_SUCCESS && pc && !pc->offerer) say(RTC_LOG_INFO, "peer %d: listening on %s:%d", id, pc->bind, pc->port);
	return result;
}

/* The address travels in the SDP, so a remote candidate is only checked for its form. */
int rtcAddRemoteCandidate(int id, const char *cand, const char *mid)
{
	(void)mid;
	pthread_mutex_lock(&lock);
	struct object *pc = find(id, false);
	pthread_mutex_unlock(&lock);
	return pc && cand && strstr(cand, "candidate:") ? RTC_ERR_SUCCESS : RTC_ERR_INVALID;
}

int rtcCreateDataChannel(int id, const char *label)
{
	pthread_mutex_lock(&lock);
	struct object *pc = find(id, false), *dc = pc && !pc->closed ? add(true) : NULL;
	if (dc)
	{
		/* The first channel of a connection not yet negotiated makes the offer. */
		if (!pc->manual && !pc->started) pc->offerer = true, start(pc);
		dc->pc = pc;
		/* The offerer's streams are even and the answerer's odd, so the two never meet. */
		dc->stream = pc->streams++ * 2 + !pc->offerer;
		snprintf(dc->label, sizeof dc->label, "%s", label);
	}
	pthread_mutex_unlock(&lock);
	/* A channel made once the line is up opens at once. */
	if (dc) open_channel(dc);
	return dc ? dc->id : RTC_ERR_INVALID;
}

int rtcSendMessage(int id, const char *data, int size)
{
	pthread_mutex_lock(&lock);
	struct object *dc = find(id, true);
	bool open = dc && dc->open && size >= 0;
	pthread_mutex_unlock(&lock);
	return open ? send_frame(dc->pc, 'm', dc->stream, data, size) : RTC_ERR_INVALID;
}

int rtcClose(int id)
{
	pthread_mutex_lock(&lock);
	struct object *dc = find(id, true);
	bool open = dc && dc->open;
	if (dc) dc->open = false;
	pthread_mutex_unlock(&lock);
	if (open) send_frame(dc->pc, 'c', dc->stream, "", 0);
	return dc ? RTC_ERR_SUCCESS : RTC_ERR_INVALID;
}

int rtcDelete(int id)
{
	rtcClose(id);
	pthread_mutex_lock(&lock);
	struct object *dc = find(id, true);
	if (dc) dc->deleted = true;
	pthread_mutex_unlock(&lock);
	return dc ? RTC_ERR_SUCCESS : RTC_ERR_INVALID;
}

bool rtcIsOpen(int id)
{
	pthread_mutex_lock(&lock);
	struct object *dc = find(id, true);
	bool open = dc && dc->open;
	pthread_mutex_unlock(&lock);
	return open;
}

/* Messages go straight onto the line, so nothing is ever waiting in a buffer. */
int rtcGetBufferedAmount(int id)
{
	pthread_mutex_lock(&lock);
	struct object *dc = find(id, true);
	pthread_mutex_unlock(&lock);
	return dc ? 0 : RTC_ERR_INVALID;
}

int rtcSetBufferedAmountLowThreshold(int id, int amount)
{
	pthread_mutex_lock(&lock);
	struct object *dc = find(id, true);
	if (dc) dc->low = amount;
	pthread_mutex_unlock(&lock);
	return dc ? RTC_ERR_SUCCESS : RTC_ERR_INVALID;
}
