/*
 * Stand-in for the controller's native event service, AdaptEvent.dll: the real one talks to a
 * robot controller and is not to be had here. This plain replacement keeps its clients, their
 * subscriptions and their queued events in memory, so that the library's own code runs end to
 * end. RaiseEvent, its one entry of its own, lets a caller play the controller.
 *
 * Strings are UTF-16 (CharSet.Unicode), a C# bool is a 4-byte int, an EventFilter an int.
 * Built by stubs/AdaptEvent.targets as AdaptEvent.dll.so into the output of each project that
 * loads the library.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <uchar.h>

#define E_ABORT ((int)0x80004004)
#define E_FAIL ((int)0x80004005)
#define E_HANDLE ((int)0x80070006)
#define E_INVALIDARG ((int)0x80070057)
#define E_NOTFOUND ((int)0x80070490)
#define WAIT_TIMEOUT 258

/* 100 ns ticks from 1601-01-01 to 1970-01-01 */
#define FILETIME_UNIX_EPOCH 116444736000000000LL

typedef struct event {
	struct event *next;
	uint32_t userdef;
	char16_t *data;
	int len;
	int64_t time;
	int status;
	uint32_t tick;
} event_t;

typedef struct subscription {
	struct subscription *next;
	int client;
	uint32_t cookie;
	uint32_t userdef;
	int bData;
} subscription_t;

typedef struct client {
	struct client *next;
	int handle;
	event_t *head, *tail;
	uint32_t tick;
	int waiters;      /* WaitForEvent calls blocked now */
	unsigned end_gen; /* counts EndWait calls that found waiters */
	int end_pending;  /* an EndWait that found none: the next WaitForEvent returns */
	char16_t *error;
} client_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static client_t *clients;
static subscription_t *subscriptions;
static int next_handle;
static uint32_t next_cookie = 1;
/* The last error of a failed Connect, kept under the handle the caller still holds: -1. */
static char16_t *connect_error;

static size_t u16len(const char16_t *s)
{
	size_t n = 0;
	while (s[n])
		n++;
	return n;
}

static char16_t *u16dup(const char16_t *s, size_t n)
{
	char16_t *copy = malloc((n + 1) * sizeof(char16_t));
	memcpy(copy, s, n * sizeof(char16_t));
	copy[n] = 0;
	return copy;
}

static void set_error(char16_t **slot, const char *text)
{
	size_t n = strlen(text);
	free(*slot);
	*slot = malloc((n + 1) * sizeof(char16_t));
	for (size_t i = 0; i <= n; i++)
		(*slot)[i] = (unsigned char)text[i];
}

static client_t *find_client(int handle)
{
	for (client_t *c = clients; c; c = c->next)
		if (c->handle == handle)
			return c;
	return NULL;
}

static int add_subscription(int client, uint32_t userdef, int bData, uint32_t *cookie)
{
	subscription_t *s = malloc(sizeof *s);
	s->client = client;
	s->cookie = next_cookie++;
	s->userdef = userdef;
	s->bData = bData;
	s->next = subscriptions;
	subscriptions = s;
	*cookie = s->cookie;
	return 0;
}

static void remove_subscriptions(int client, int all, uint32_t cookie)
{
	for (subscription_t **p = &subscriptions; *p;) {
		subscription_t *s = *p;
		if (s->client == client && (all || s->cookie == cookie)) {
			*p = s->next;
			free(s);
		} else {
			p = &s->next;
		}
	}
}

static int64_t filetime_now(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_REALTIME, &ts);
	return (int64_t)ts.tv_sec * 10000000 + ts.tv_nsec / 100 + FILETIME_UNIX_EPOCH;
}

int Connect(const char16_t *url, uint32_t clientID, int *client)
{
	(void)clientID;
	pthread_mutex_lock(&lock);
	if (url == NULL || url[0] == 0) {
		set_error(&connect_error, "Connect: no controller url given");
		pthread_mutex_unlock(&lock);
		return E_INVALIDARG;
	}
	client_t *c = calloc(1, sizeof *c);
	c->handle = next_handle++;
	c->next = clients;
	clients = c;
	*client = c->handle;
	pthread_mutex_unlock(&lock);
	return 0;
}

void Disconnect(int client)
{
	pthread_mutex_lock(&lock);
	for (client_t **p = &clients; *p; p = &(*p)->next) {
		client_t *c = *p;
		if (c->handle != client)
			continue;
		*p = c->next;
		while (c->head) {
			event_t *e = c->head;
			c->head = e->next;
			free(e->data);
			free(e);
		}
		free(c->error);
		free(c);
		break;
	}
	remove_subscriptions(client, 1, 0);
	pthread_cond_broadcast(&changed);
	pthread_mutex_unlock(&lock);
}

int WaitForSync(int client, int timeout)
{
	(void)timeout;
	pthread_mutex_lock(&lock);
	int res = find_client(client) ? 0 : E_HANDLE;
	pthread_mutex_unlock(&lock);
	return res;
}

int SubscribeEx(int client, const char16_t *url, const char16_t *property, const char16_t *arg,
		uint32_t polltime, int bData, uint32_t userdef, int filter, uint32_t *cookie)
{
	(void)property; (void)arg; (void)polltime; (void)filter;
	int res = E_HANDLE;
	pthread_mutex_lock(&lock);
	client_t *c = find_client(client);
	if (c && (url == NULL || url[0] == 0)) {
		set_error(&c->error, "Subscribe: no data url given");
		res = E_INVALIDARG;
	} else if (c) {
		res = add_subscription(client, userdef, bData, cookie);
	}
	pthread_mutex_unlock(&lock);
	return res;
}

int SubscribeNet(int client, uint32_t polltime, uint32_t userdef, uint32_t id, uint32_t *cookie)
{
	(void)polltime; (void)id;
	pthread_mutex_lock(&lock);
	int res = find_client(client) ? add_subscription(client, userdef, 1, cookie) : E_HANDLE;
	pthread_mutex_unlock(&lock);
	return res;
}

int SubscribeNetscan(int client, uint32_t polltime, uint32_t userdef, uint32_t *cookie)
{
	return SubscribeNet(client, polltime, userdef, 0, cookie);
}

void Unsubscribe(int client, uint32_t cookie)
{
	pthread_mutex_lock(&lock);
	remove_subscriptions(client, 0, cookie);
	pthread_mutex_unlock(&lock);
}

void UnsubscribeNetscan(int client, uint32_t cookie)
{
	Unsubscribe(client, cookie);
}

/* Plays the controller: queues one event for the client that holds cookie. */
int RaiseEvent(uint32_t cookie, const char16_t *data, int status)
{
	int res = E_NOTFOUND;
	pthread_mutex_lock(&lock);
	for (subscription_t *s = subscriptions; s; s = s->next) {
		if (s->cookie != cookie)
			continue;
		client_t *c = find_client(s->client);
		event_t *e = calloc(1, sizeof *e);
		e->userdef = s->userdef;
		if (data && s->bData) {
			e->len = (int)u16len(data);
			e->data = u16dup(data, e->len);
		}
		e->time = filetime_now();
		e->status = status;
		e->tick = ++c->tick;
		if (c->tail)
			c->tail->next = e;
		else
			c->head = e;
		c->tail = e;
		pthread_cond_broadcast(&changed);
		res = 0;
		break;
	}
	pthread_mutex_unlock(&lock);
	return res;
}

int WaitForEvent(int client, int timeout, uint32_t *userdef, char16_t **data, int *dataLen,
		int64_t *time, int *status, uint32_t *tick)
{
	struct timespec deadline;
	clock_gettime(CLOCK_REALTIME, &deadline);
	deadline.tv_sec += timeout / 1000;
	deadline.tv_nsec += (long)(timeout % 1000) * 1000000;
	if (deadline.tv_nsec >= 1000000000) {
		deadline.tv_sec++;
		deadline.tv_nsec -= 1000000000;
	}

	*data = NULL;
	pthread_mutex_lock(&lock);
	client_t *c = find_client(client);
	unsigned gen = c ? c->end_gen : 0;
	int res = 0, timedout = 0;
	for (;;) {
		if (c == NULL) {
			res = E_HANDLE;
			break;
		}
		if (c->end_pending || c->end_gen != gen) {
			c->end_pending = 0;
			res = E_ABORT;
			break;
		}
		if (c->head)
			break;
		if (timedout) {
			res = WAIT_TIMEOUT;
			break;
		}
		c->waiters++;
		timedout = pthread_cond_timedwait(&changed, &lock, &deadline) == ETIMEDOUT;
		c = find_client(client);
		if (c)
			c->waiters--;
	}
	if (res != 0) {
		pthread_mutex_unlock(&lock);
		return res;
	}
	event_t *e = c->head;
	c->head = e->next;
	if (c->head == NULL)
		c->tail = NULL;
	pthread_mutex_unlock(&lock);

	*userdef = e->userdef;
	*data = e->data;
	*dataLen = e->len;
	*time = e->time;
	*status = e->status;
	*tick = e->tick;
	free(e);
	return 0;
}

void EndWait(int client)
{
	pthread_mutex_lock(&lock);
	client_t *c = find_client(client);
	if (c && c->waiters > 0) {
		c->end_gen++;
		pthread_cond_broadcast(&changed);
	} else if (c) {
		c->end_pending = 1;
	}
	pthread_mutex_unlock(&lock);
}

void FreeString(void *str)
{
	free(str);
}

int GetLastErrorInfo(int client, char16_t **text)
{
	int res = E_FAIL;
	pthread_mutex_lock(&lock);
	client_t *c = find_client(client);
	char16_t *error = c ? c->error : client == -1 ? connect_error : NULL;
	if (error) {
		*text = u16dup(error, u16len(error));
		res = 0;
	}
	pthread_mutex_unlock(&lock);
	return res;
}
