/*
 * Stand-in for Windows' dnsapi.dll: DnsQuery_A only, handing the query to libresolv and
 * returning the answers as a linked list laid out like Windows' DNS_RECORD, so that the
 * managed marshalling in EvbeDex.Common.DNS reads them. The records are never freed, as
 * the managed caller never frees them either.
 * Setting: EVBEDEX_DNS_SERVER=address[:port] sends the queries to that server instead of
 * the machine's resolver.
 */
#include <arpa/inet.h>
#include <arpa/nameser.h>
#include <netinet/in.h>
#include <resolv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define DNS_INFO_NO_RECORDS 9501
#define DNS_ERROR_RCODE_NAME_ERROR 9003
#define TXT_SLOTS 32 /* the managed DNS_TXT_DATA reads this many string pointers */

typedef struct DNS_RECORD {
    struct DNS_RECORD *pNext;
    char *pName;
    uint16_t wType;
    uint16_t wDataLength;
    uint32_t flags;
    uint32_t dwTtl;
    uint32_t dwReserved;
    /* type-specific data follows */
} DNS_RECORD;

static char *expand(ns_msg *msg, const unsigned char *at)
{
    char name[NS_MAXDNAME];
    if (ns_name_uncompress(ns_msg_base(*msg), ns_msg_end(*msg), at, name, sizeof name) < 0)
        return strdup("");
    return strdup(name);
}

static void *build(ns_msg *msg, ns_rr *rr, size_t *size)
{
    const unsigned char *rd = ns_rr_rdata(*rr);
    size_t len = ns_rr_rdlen(*rr);
    unsigned char *data;
    switch (ns_rr_type(*rr)) {
    case ns_t_a:
    case ns_t_aaaa:
        *size = len;
        data = malloc(len);
        memcpy(data, rd, len);
        return data;
    case ns_t_ns: case ns_t_cname: case ns_t_ptr: case ns_t_md: case ns_t_mf:
    case ns_t_mb: case ns_t_mg: case ns_t_mr: {
        char **name = malloc(sizeof(char *));
        *name = expand(msg, rd);
        *size = sizeof(char *);
        return name;
    }
    case ns_t_mx: {
        struct { char *exchange; uint16_t preference; uint16_t pad; } *mx = calloc(1, sizeof *mx);
        mx->preference = ns_get16(rd);
        mx->exchange = expand(msg, rd + 2);
        *size = sizeof *mx;
        return mx;
    }
    case ns_t_soa: {
        struct { char *primary; char *admin; uint32_t serial, refresh, retry, expire, ttl; } *soa = calloc(1, sizeof *soa);
        char name[NS_MAXDNAME];
        const unsigned char *p = rd;
        int n = ns_name_uncompress(ns_msg_base(*msg), ns_msg_end(*msg), p, name, sizeof name);
        soa->primary = strdup(n < 0 ? "" : name);
        p += n < 0 ? 0 : n;
        n = ns_name_uncompress(ns_msg_base(*msg), ns_msg_end(*msg), p, name, sizeof name);
        soa->admin = strdup(n < 0 ? "" : name);
        p += n < 0 ? 0 : n;
        soa->serial = ns_get32(p); soa->refresh = ns_get32(p + 4); soa->retry = ns_get32(p + 8);
        soa->expire = ns_get32(p + 12); soa->ttl = ns_get32(p + 16);
        *size = sizeof *soa;
        return soa;
    }
    case ns_t_srv: {
        struct { char *target; uint16_t priority, weight, port, pad; } *srv = calloc(1, sizeof *srv);
        srv->priority = ns_get16(rd); srv->weight = ns_get16(rd + 2); srv->port = ns_get16(rd + 4);
        srv->target = expand(msg, rd + 6);
        *size = sizeof *srv;
        return srv;
    }
    case ns_t_txt: {
        /* dwStringCount, then the pointer array, padded with nulls to TXT_SLOTS */
        size_t count = 0, i = 0;
        for (size_t off = 0; off < len; off += 1 + rd[off]) count++;
        size_t slots = count > TXT_SLOTS ? count : TXT_SLOTS;
        unsigned char *txt = calloc(1, sizeof(void *) + slots * sizeof(char *));
        char **strings = (char **)(txt + sizeof(void *));
        *(uint32_t *)txt = (uint32_t)count;
        for (size_t off = 0; off < len; off += 1 + rd[off], i++) {
            strings[i] = calloc(1, rd[off] + 1);
            memcpy(strings[i], rd + off + 1, rd[off]);
        }
        *size = sizeof(void *) + slots * sizeof(char *);
        return txt;
    }
    default:
        return NULL;
    }
}

uint32_t DnsQuery_A(const char *name, uint16_t type, uint32_t options, uint32_t extra,
                    DNS_RECORD **results, uint32_t reserved)
{
    struct __res_state state;
    unsigned char answer[65536];
    ns_msg msg;
    DNS_RECORD *first = NULL, **tail = &first;
    (void)options; (void)extra; (void)reserved;

    *results = NULL;
    memset(&state, 0, sizeof state);
    if (res_ninit(&state) != 0)
        return DNS_ERROR_RCODE_NAME_ERROR;
    const char *server = getenv("EVBEDEX_DNS_SERVER");
    if (server && *server) {
        char host[64];
        const char *colon = strrchr(server, ':');
        size_t hostLen = colon ? (size_t)(colon - server) : strlen(server);
        if (hostLen >= sizeof host) hostLen = sizeof host - 1;
        memcpy(host, server, hostLen);
        host[hostLen] = 0;
        state.nsaddr_list[0].sin_family = AF_INET;
        state.nsaddr_list[0].sin_port = htons(colon ? atoi(colon + 1) : 53);
        inet_pton(AF_INET, host, &state.nsaddr_list[0].sin_addr);
        state.nscount = 1;
    }
    int len = res_nquery(&state, name, ns_c_in, type, answer, sizeof answer);
    res_nclose(&state);
    if (len < 0 || ns_initparse(answer, len, &msg) < 0)
        return DNS_ERROR_RCODE_NAME_ERROR;

    for (int i = 0; i < ns_msg_count(msg, ns_s_an); i++) {
        ns_rr rr;
        size_t size = 0;
        if (ns_parserr(&msg, ns_s_an, i, &rr) < 0)
            continue;
        void *data = build(&msg, &rr, &size);
        if (!data)
            continue;
        DNS_RECORD *rec = calloc(1, sizeof(DNS_RECORD) + size);
        rec->pName = strdup(ns_rr_name(rr));
        rec->wType = ns_rr_type(rr);
        rec->wDataLength = (uint16_t)size;
        rec->dwTtl = ns_rr_ttl(rr);
        memcpy(rec + 1, data, size);
        free(data);
        *tail = rec;
        tail = &rec->pNext;
    }
    *results = first;
    return first ? 0 : DNS_INFO_NO_RECORDS;
}
