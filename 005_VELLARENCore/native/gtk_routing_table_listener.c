/*
 * Route change events of the Linux routing table for GtkRoutingTableUtils (src/Crm): listens on
 * a netlink route socket and reports each route added to or deleted from the main table.
 * start_* blocks until stop_* is called; return codes as GtkRoutingTableListeningStatus.
 */
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <sys/socket.h>
#include <unistd.h>

#include "netlink_route.h"

#define LOG_PREFIX "gtk_routing_table_listener"

enum {
    LISTENING_COMPLETED = 0,
    FAILED_TO_CREATE_SOCKET = 1,
    FAILED_TO_BIND_SOCKET = 2,
    FAILED_WHILE_LISTENING = 3,
    ROUTE_PARSING_FAILED = 4,
    CONCURRENT_ACCESS_DENIED = 5,
    UNEXPECTED_FAILURE = 6
};

typedef void (*route_event_callback)(const char *route, const char *netmask, const char *gateway,
                                     const char *if_name, const char *src_ip, const char *action);

struct listener_state {
    pthread_mutex_t lock;
    int running;
    int stop_pipe[2];
};

static struct listener_state state_v4 = {PTHREAD_MUTEX_INITIALIZER, 0, {-1, -1}};
static struct listener_state state_v6 = {PTHREAD_MUTEX_INITIALIZER, 0, {-1, -1}};

static int listen_for_events(int family, unsigned int groups, struct listener_state *state,
                             route_event_callback on_route, log_message_callback log,
                             publish_analytics_callback analytics)
{
    char buffer[65536];
    char message[128];
    int result = LISTENING_COMPLETED;
    int fd = -1;

    pthread_mutex_lock(&state->lock);
    if (state->running) {
        pthread_mutex_unlock(&state->lock);
        return CONCURRENT_ACCESS_DENIED;
    }
    if (pipe(state->stop_pipe) < 0) {
        pthread_mutex_unlock(&state->lock);
        return UNEXPECTED_FAILURE;
    }
    state->running = 1;
    pthread_mutex_unlock(&state->lock);

    fd = socket(AF_NETLINK, SOCK_RAW | SOCK_CLOEXEC, NETLINK_ROUTE);
    if (fd < 0) {
        result = FAILED_TO_CREATE_SOCKET;
        goto done;
    }
    struct sockaddr_nl address = {.nl_family = AF_NETLINK, .nl_groups = groups};
    if (bind(fd, (struct sockaddr *)&address, sizeof(address)) < 0) {
        result = FAILED_TO_BIND_SOCKET;
        goto done;
    }
    log_message(log, LOG_PREFIX, family == AF_INET6 ? "Listening for IPv6 route changes" : "Listening for IPv4 route changes");

    for (;;) {
        struct pollfd fds[2] = {{.fd = fd, .events = POLLIN}, {.fd = state->stop_pipe[0], .events = POLLIN}};
        if (poll(fds, 2, -1) < 0) {
            if (errno == EINTR) {
                continue;
            }
            result = FAILED_WHILE_LISTENING;
            break;
        }
        if (fds[1].revents != 0) {
            break;
        }

        ssize_t received = recv(fd, buffer, sizeof(buffer), 0);
        if (received < 0) {
            if (errno == EINTR || errno == EAGAIN) {
                continue;
            }
            if (errno == ENOBUFS) {
                /* Events were lost; the next scan of the table covers them. */
                if (analytics != NULL) {
                    analytics("CRM_ROUTE_MONITORING_EVENTS_LOST", "The netlink socket buffer overflowed");
                }
                continue;
            }
            snprintf(message, sizeof(message), "recv failed: %s", strerror(errno));
            log_message(log, LOG_PREFIX, message);
            result = FAILED_WHILE_LISTENING;
            break;
        }

        int length = (int)received;
        for (struct nlmsghdr *header = (struct nlmsghdr *)buffer; NLMSG_OK(header, length); header = NLMSG_NEXT(header, length)) {
            if (header->nlmsg_type != RTM_NEWROUTE && header->nlmsg_type != RTM_DELROUTE) {
                continue;
            }
            struct parsed_route route;
            int parsed = parse_route(header, family, &route);
            if (parsed < 0) {
                result = ROUTE_PARSING_FAILED;
                goto done;
            }
            if (parsed > 0) {
                on_route(route.dest_ip, route.netmask_ip, route.gw_ip, route.itf_name, route.src_ip,
                         header->nlmsg_type == RTM_NEWROUTE ? "add" : "del");
            }
        }
    }

done:
    if (fd >= 0) {
        close(fd);
    }
    pthread_mutex_lock(&state->lock);
    close(state->stop_pipe[0]);
    close(state->stop_pipe[1]);
    state->stop_pipe[0] = state->stop_pipe[1] = -1;
    state->running = 0;
    pthread_mutex_unlock(&state->lock);
    log_message(log, LOG_PREFIX, "Stopped listening for route changes");
    return result;
}

static void stop_listening(struct listener_state *state, log_message_callback log)
{
    pthread_mutex_lock(&state->lock);
    if (state->running && write(state->stop_pipe[1], "s", 1) < 0) {
        log_message(log, LOG_PREFIX, "Could not signal the listener to stop");
    }
    pthread_mutex_unlock(&state->lock);
}

int start_listening_for_routing_table_events_v4(route_event_callback on_route, log_message_callback log,
                                                publish_analytics_callback analytics)
{
    return listen_for_events(AF_INET, RTMGRP_IPV4_ROUTE, &state_v4, on_route, log, analytics);
}

int start_listening_for_routing_table_events_v6(route_event_callback on_route, log_message_callback log,
                                                publish_analytics_callback analytics)
{
    return listen_for_events(AF_INET6, RTMGRP_IPV6_ROUTE, &state_v6, on_route, log, analytics);
}

void stop_listening_for_routing_table_events_v4(log_message_callback log, publish_analytics_callback analytics)
{
    (void)analytics;
    stop_listening(&state_v4, log);
}

void stop_listening_for_routing_table_events_v6(log_message_callback log, publish_analytics_callback analytics)
{
    (void)analytics;
    stop_listening(&state_v6, log);
}
