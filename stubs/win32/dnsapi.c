/*
 * Replacement, on Linux, of the Dnsapi functions that DnsQueryEx calls: DnsQuery_W for MX records, over DNS
 * with libresolv, and DnsRecordListFree. It asks the servers of the IP4_ARRAY it is given or, with none, the
 * server that EASENDMAIL_DNS_SERVER names (an IPv4 address on this machine), else the system's resolvers.
 * Records are laid out as the 64-bit DNS_RECORD that DnsQueryEx reads; names are UTF-8.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <netinet/in.h>
#include <arpa/inet.h>
#include <arpa/nameser.h>
#include <resolv.h>
#include <netdb.h>

#define DNS_ERROR_RCODE_SERVER_FAILURE 9002
#define DNS_ERROR_RCODE_NAME_ERROR 9003
#define DNS_INFO_NO_RECORDS 9501
#define ERROR_TIMEOUT 1460

typedef struct DnsRecord {
    struct DnsRecord *next;      /* 0 */
    char *name;                  /* 8 */
    uint16_t type;               /* 16 */
    uint16_t dataLength;         /* 18 */
    uint32_t flags;              /* 20 */
    uint32_t ttl;                /* 24 */
    uint32_t reserved;           /* 28 */
    char *nameExchange;          /* 32 */
    uint16_t preference;         /* 40 */
    uint16_t pad;
} DnsRecord;

int DnsQuery_W(const uint16_t *wname, uint16_t type, uint32_t options, const uint32_t *servers,
               DnsRecord **results, void *reserved)
{
    char name[NS_MAXDNAME];
    size_t n = 0;
    for (; wname[0] && n < sizeof(name) - 4; wname++) {
        uint16_t c = wname[0];
        if (c < 0x80) name[n++] = (char)c;
        else if (c < 0x800) { name[n++] = (char)(0xC0 | (c >> 6)); name[n++] = (char)(0x80 | (c & 0x3F)); }
        else { name[n++] = (char)(0xE0 | (c >> 12)); name[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); name[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    name[n] = 0;

    struct __res_state st;
    memset(&st, 0, sizeof(st));
    if (res_ninit(&st) != 0)
        return DNS_ERROR_RCODE_SERVER_FAILURE;
    const char *setting = getenv("EASENDMAIL_DNS_SERVER");
    struct in_addr configured;
    int count = servers ? (int)servers[0] : 0;
    if (count == 0 && setting && inet_pton(AF_INET, setting, &configured) == 1) {
        st.nsaddr_list[0].sin_family = AF_INET;
        st.nsaddr_list[0].sin_port = htons(53);
        st.nsaddr_list[0].sin_addr = configured;
        st.nscount = 1;
    }
    for (int i = 0; i < count && i < MAXNS; i++) {
        st.nsaddr_list[i].sin_family = AF_INET;
        st.nsaddr_list[i].sin_port = htons(53);
        st.nsaddr_list[i].sin_addr.s_addr = servers[1 + i];
        st.nscount = i + 1;
    }

    unsigned char answer[8192];
    int len = res_nquery(&st, name, ns_c_in, type, answer, sizeof(answer));
    int herr = st.res_h_errno;
    res_nclose(&st);
    *results = NULL;
    if (len < 0) {
        switch (herr) {
        case HOST_NOT_FOUND: return DNS_ERROR_RCODE_NAME_ERROR;
        case NO_DATA: return DNS_INFO_NO_RECORDS;
        case TRY_AGAIN: return ERROR_TIMEOUT;
        default: return DNS_ERROR_RCODE_SERVER_FAILURE;
        }
    }

    ns_msg msg;
    ns_rr rr;
    if (ns_initparse(answer, len, &msg) != 0)
        return DNS_ERROR_RCODE_SERVER_FAILURE;
    DnsRecord **tail = results;
    for (int i = 0; i < ns_msg_count(msg, ns_s_an); i++) {
        char exchange[NS_MAXDNAME];
        if (ns_parserr(&msg, ns_s_an, i, &rr) != 0 || ns_rr_type(rr) != ns_t_mx)
            continue;
        if (dn_expand(ns_msg_base(msg), ns_msg_end(msg), ns_rr_rdata(rr) + 2, exchange, sizeof(exchange)) < 0)
            continue;
        DnsRecord *record = calloc(1, sizeof(DnsRecord));
        record->name = strdup(ns_rr_name(rr));
        record->type = ns_t_mx;
        record->dataLength = 16;
        record->ttl = ns_rr_ttl(rr);
        record->nameExchange = strdup(exchange);
        record->preference = ns_get16(ns_rr_rdata(rr));
        *tail = record;
        tail = &record->next;
    }
    return *results ? 0 : DNS_INFO_NO_RECORDS;
}

void DnsRecordListFree(DnsRecord *list, int freeType)
{
    while (list) {
        DnsRecord *next = list->next;
        free(list->name);
        free(list->nameExchange);
        free(list);
        list = next;
    }
}
