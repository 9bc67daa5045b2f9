/*
 * The Linux routing table for GtkRoutingTableUtils (src/Crm) over netlink: the routes of the main
 * table (get_routing_table_routes*, freed by free_routes_table*) and adding a route from the
 * payload of a listed route (add_route). Negative results as GtkRoutingTableUtilsStatus; add_route
 * returns the netlink error number of a refused request.
 */
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#include "netlink_route.h"

#define LOG_PREFIX "gtk_routing_table_utils"
#define MAX_ROUTES 100000

enum {
    FAILED_TO_OPEN_SOCKET = -1,
    FAILED_TO_BIND_SOCKET = -2,
    FAILED_TO_SEND_REQUEST = -3,
    DUMP_INTERRUPTED = -4,
    ACK_INTERRUPTED = -5,
    RESULT_TOO_LARGE = -6,
    CONCURRENT_ACCESS_DENIED = -7,
    PARSE_ROUTE_FAILED = -8
};

/* Layout read by GtkRoutingTableUtils.system_route_entry. */
struct system_route_entry {
    char dest_ip[ADDR_LEN];
    char netmask_ip[ADDR_LEN];
    char gw_ip[ADDR_LEN];
    char itf_name[ITF_LEN];
    char src_ip[ADDR_LEN];
    unsigned int payload_len;
    void *payload;
};

/* A family's table stays locked from get_routing_table_routes* until the same thread frees it. */
struct routes_table {
    pthread_mutex_t lock;
    struct system_route_entry *entries;
    int count;
};

static struct routes_table table_v4 = {PTHREAD_MUTEX_INITIALIZER, NULL, 0};
static struct routes_table table_v6 = {PTHREAD_MUTEX_INITIALIZER, NULL, 0};
static __thread int owns_table_v4;
static __thread int owns_table_v6;

static int open_route_socket(void)
{
    int fd = socket(AF_NETLINK, SOCK_RAW | SOCK_CLOEXEC, NETLINK_ROUTE);
    if (fd < 0) {
        return FAILED_TO_OPEN_SOCKET;
    }
    struct sockaddr_nl address = {.nl_family = AF_NETLINK};
    if (bind(fd, (struct sockaddr *)&address, sizeof(address)) < 0) {
        close(fd);
        return FAILED_TO_BIND_SOCKET;
    }
    return fd;
}

/* The route as a RTM_NEWROUTE body: its rtmsg and the attributes that define it. */
static void *route_payload(struct nlmsghdr *header, unsigned int *payload_len)
{
    struct rtmsg *message = NLMSG_DATA(header);
    int length = header->nlmsg_len - NLMSG_LENGTH(sizeof(*message));
    char *payload = malloc(NLMSG_ALIGN(sizeof(*message)) + (length > 0 ? length : 0));
    if (payload == NULL) {
        return NULL;
    }
    memcpy(payload, message, sizeof(*message));
    ((struct rtmsg *)payload)->rtm_flags = 0;
    unsigned int used = NLMSG_ALIGN(sizeof(*message));
    for (struct rtattr *attr = RTM_RTA(message); RTA_OK(attr, length); attr = RTA_NEXT(attr, length)) {
        switch (attr->rta_type) {
        case RTA_DST:
        case RTA_GATEWAY:
        case RTA_OIF:
        case RTA_PRIORITY:
        case RTA_PREFSRC:
        case RTA_TABLE:
            memcpy(payload + used, attr, attr->rta_len);
            used += RTA_ALIGN(attr->rta_len);
            break;
        }
    }
    *payload_len = used;
    return payload;
}

static void release_table(struct routes_table *table)
{
    for (int i = 0; i < table->count; i++) {
        free(table->entries[i].payload);
    }
    free(table->entries);
    table->entries = NULL;
    table->count = 0;
}

static int dump_routes(int family, struct routes_table *table)
{
    char buffer[65536];
    int capacity = 0;
    int fd = open_route_socket();
    if (fd < 0) {
        return fd;
    }

    struct {
        struct nlmsghdr header;
        struct rtmsg message;
    } request = {0};
    request.header.nlmsg_len = NLMSG_LENGTH(sizeof(struct rtmsg));
    request.header.nlmsg_type = RTM_GETROUTE;
    request.header.nlmsg_flags = NLM_F_REQUEST | NLM_F_DUMP;
    request.header.nlmsg_seq = (unsigned int)time(NULL);
    request.message.rtm_family = family;
    if (send(fd, &request, request.header.nlmsg_len, 0) < 0) {
        close(fd);
        return FAILED_TO_SEND_REQUEST;
    }

    for (;;) {
        ssize_t received = recv(fd, buffer, sizeof(buffer), 0);
        if (received < 0) {
            if (errno == EINTR) {
                continue;
            }
            close(fd);
            return DUMP_INTERRUPTED;
        }
        int length = (int)received;
        for (struct nlmsghdr *header = (struct nlmsghdr *)buffer; NLMSG_OK(header, length); header = NLMSG_NEXT(header, length)) {
            if (header->nlmsg_type == NLMSG_DONE) {
                close(fd);
                return table->count;
            }
            if (header->nlmsg_type == NLMSG_ERROR || (header->nlmsg_flags & NLM_F_DUMP_INTR)) {
                close(fd);
                return DUMP_INTERRUPTED;
            }
            if (header->nlmsg_type != RTM_NEWROUTE) {
                continue;
            }

            struct parsed_route route;
            int parsed = parse_route(header, family, &route);
            if (parsed < 0) {
                close(fd);
                return PARSE_ROUTE_FAILED;
            }
            if (parsed == 0) {
                continue;
            }
            if (table->count == MAX_ROUTES) {
                close(fd);
                return RESULT_TOO_LARGE;
            }
            if (table->count == capacity) {
                capacity = capacity == 0 ? 64 : capacity * 2;
                struct system_route_entry *entries = realloc(table->entries, capacity * sizeof(*entries));
                if (entries == NULL) {
                    close(fd);
                    return RESULT_TOO_LARGE;
                }
                table->entries = entries;
            }
            struct system_route_entry *entry = &table->entries[table->count];
            memcpy(entry->dest_ip, route.dest_ip, ADDR_LEN);
            memcpy(entry->netmask_ip, route.netmask_ip, ADDR_LEN);
            memcpy(entry->gw_ip, route.gw_ip, ADDR_LEN);
            memcpy(entry->itf_name, route.itf_name, ITF_LEN);
            memcpy(entry->src_ip, route.src_ip, ADDR_LEN);
            entry->payload = route_payload(header, &entry->payload_len);
            if (entry->payload == NULL) {
                close(fd);
                return RESULT_TOO_LARGE;
            }
            table->count++;
        }
    }
}

static struct system_route_entry *get_routes(int family, struct routes_table *table, int *owns, int *count,
                                             log_message_callback log)
{
    if (pthread_mutex_trylock(&table->lock) != 0) {
        *count = CONCURRENT_ACCESS_DENIED;
        return NULL;
    }
    *owns = 1;
    int result = dump_routes(family, table);
    if (result < 0) {
        char message[64];
        snprintf(message, sizeof(message), "Reading the routing table failed: %d", result);
        log_message(log, LOG_PREFIX, message);
        *count = result;
        return NULL;
    }
    *count = table->count;
    return table->entries;
}

static void free_routes(struct routes_table *table, int *owns)
{
    if (*owns) {
        release_table(table);
        *owns = 0;
        pthread_mutex_unlock(&table->lock);
    }
}

struct system_route_entry *get_routing_table_routes(int *count, log_message_callback log)
{
    return get_routes(AF_INET, &table_v4, &owns_table_v4, count, log);
}

struct system_route_entry *get_routing_table_routes_v6(int *count, log_message_callback log)
{
    return get_routes(AF_INET6, &table_v6, &owns_table_v6, count, log);
}

void free_routes_table(void)
{
    free_routes(&table_v4, &owns_table_v4);
}

void free_routes_table_v6(void)
{
    free_routes(&table_v6, &owns_table_v6);
}

int add_route(void *payload, unsigned int payload_len, log_message_callback log)
{
    char response[4096];
    int fd = open_route_socket();
    if (fd < 0) {
        return fd;
    }

    size_t request_len = NLMSG_SPACE(payload_len);
    struct nlmsghdr *request = calloc(1, request_len);
    if (request == NULL) {
        close(fd);
        return FAILED_TO_SEND_REQUEST;
    }
    request->nlmsg_len = NLMSG_LENGTH(payload_len);
    request->nlmsg_type = RTM_NEWROUTE;
    request->nlmsg_flags = NLM_F_REQUEST | NLM_F_CREATE | NLM_F_EXCL | NLM_F_ACK;
    request->nlmsg_seq = (unsigned int)time(NULL);
    memcpy(NLMSG_DATA(request), payload, payload_len);
    ssize_t sent = send(fd, request, request->nlmsg_len, 0);
    free(request);
    if (sent < 0) {
        close(fd);
        return FAILED_TO_SEND_REQUEST;
    }

    for (;;) {
        ssize_t received = recv(fd, response, sizeof(response), 0);
        if (received < 0 && errno == EINTR) {
            continue;
        }
        close(fd);
        struct nlmsghdr *header = (struct nlmsghdr *)response;
        if (received < 0 || !NLMSG_OK(header, (int)received) || header->nlmsg_type != NLMSG_ERROR) {
            return ACK_INTERRUPTED;
        }
        int error = -((struct nlmsgerr *)NLMSG_DATA(header))->error;
        if (error != 0) {
            char message[96];
            snprintf(message, sizeof(message), "Adding the route failed: %s", strerror(error));
            log_message(log, LOG_PREFIX, message);
        }
        return error;
    }
}
