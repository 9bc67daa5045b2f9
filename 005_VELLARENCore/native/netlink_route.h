/*
 * Shared by the two native libraries that GtkRoutingTableUtils (src/Crm) calls: reading a
 * netlink route message of the main routing table into the text form the C# side uses.
 */
#ifndef NETLINK_ROUTE_H
#define NETLINK_ROUTE_H

#include <arpa/inet.h>
#include <linux/netlink.h>
#include <linux/rtnetlink.h>
#include <net/if.h>
#include <string.h>

#define ADDR_LEN 46
#define ITF_LEN 16

typedef void (*log_message_callback)(const char *log_prefix, const char *message);
typedef void (*publish_analytics_callback)(const char *analytics_event, const char *message);

struct parsed_route {
    char dest_ip[ADDR_LEN];
    char netmask_ip[ADDR_LEN];
    char gw_ip[ADDR_LEN];
    char itf_name[ITF_LEN];
    char src_ip[ADDR_LEN];
};

static inline void log_message(log_message_callback log, const char *prefix, const char *message)
{
    if (log != NULL) {
        log(prefix, message);
    }
}

/* The netmask of a prefix length, as an address of the family (e.g. 255.255.0.0 or ffff:ffff::). */
static inline void format_netmask(int family, int prefix_len, char *out)
{
    unsigned char mask[16] = {0};
    int bytes = family == AF_INET6 ? 16 : 4;
    for (int i = 0; i < bytes; i++) {
        int bits = prefix_len - i * 8;
        mask[i] = bits >= 8 ? 0xFF : bits <= 0 ? 0 : (unsigned char)(0xFF << (8 - bits));
    }
    inet_ntop(family, mask, out, ADDR_LEN);
}

/*
 * Reads a route message of the family. Returns 1 for a unicast route of the main table,
 * 0 for any other route (skipped), -1 when the message can't be read.
 */
static inline int parse_route(struct nlmsghdr *header, int family, struct parsed_route *route)
{
    struct rtmsg *message = NLMSG_DATA(header);
    int length = header->nlmsg_len - NLMSG_LENGTH(sizeof(*message));
    unsigned int table = message->rtm_table;
    const void *dest = NULL, *gateway = NULL, *source = NULL;
    int oif = 0;

    if (length < 0) {
        return -1;
    }
    if (message->rtm_family != family || message->rtm_type != RTN_UNICAST) {
        return 0;
    }

    for (struct rtattr *attr = RTM_RTA(message); RTA_OK(attr, length); attr = RTA_NEXT(attr, length)) {
        switch (attr->rta_type) {
        case RTA_DST: dest = RTA_DATA(attr); break;
        case RTA_GATEWAY: gateway = RTA_DATA(attr); break;
        case RTA_PREFSRC: source = RTA_DATA(attr); break;
        case RTA_OIF: oif = *(int *)RTA_DATA(attr); break;
        case RTA_TABLE: table = *(unsigned int *)RTA_DATA(attr); break;
        }
    }
    if (table != RT_TABLE_MAIN) {
        return 0;
    }

    memset(route, 0, sizeof(*route));
    if (dest != NULL) {
        inet_ntop(family, dest, route->dest_ip, ADDR_LEN);
    } else {
        strcpy(route->dest_ip, family == AF_INET6 ? "::" : "0.0.0.0");
    }
    format_netmask(family, message->rtm_dst_len, route->netmask_ip);
    if (gateway != NULL) {
        inet_ntop(family, gateway, route->gw_ip, ADDR_LEN);
    }
    if (source != NULL) {
        inet_ntop(family, source, route->src_ip, ADDR_LEN);
    }
    if (oif > 0 && if_indextoname(oif, route->itf_name) == NULL) {
        route->itf_name[0] = '\0';
    }
    return 1;
}

#endif
