/*
 * Stand-in for Windows' iphlpapi.dll on Linux, which Mono loads for DllImport("iphlpapi.dll")
 * as libiphlpapi.so. It holds only the three functions the library calls and does their work on
 * this machine: SendARP reads /proc/net/arp, GetTcpTable lists /proc/net/tcp, and SetTcpEntry
 * with state 12 (delete) aborts this process's socket on that row.
 * Build: gcc -shared -fPIC -o libiphlpapi.so iphlpapi.c
 */
#include <arpa/inet.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define NO_ERROR 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_BAD_NET_NAME 67
#define ERROR_NOT_FOUND 1168
#define MIB_TCP_STATE_DELETE_TCB 12

typedef struct
{
    uint32_t dwState;
    uint32_t dwLocalAddr;
    uint32_t dwLocalPort;
    uint32_t dwRemoteAddr;
    uint32_t dwRemotePort;
} MIB_TCPROW;

typedef struct
{
    uint32_t dwNumEntries;
    MIB_TCPROW table[];
} MIB_TCPTABLE;

/* Linux tcp states (1..11) as MIB_TCP_STATE values */
static const uint32_t states[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };

int SendARP(uint32_t DestIP, uint32_t SrcIP, unsigned char *pMacAddr, uint32_t *PhyAddrLen)
{
    char line[256], ip[64], mac[64];
    unsigned int b[6];
    int result = ERROR_BAD_NET_NAME;
    FILE *arp = fopen("/proc/net/arp", "r");
    (void)SrcIP;
    if (arp == NULL)
        return ERROR_NOT_FOUND;
    fgets(line, sizeof line, arp);
    while (fgets(line, sizeof line, arp) != NULL)
    {
        if (sscanf(line, "%63s %*s %*s %63s", ip, mac) == 2 && inet_addr(ip) == DestIP
            && sscanf(mac, "%x:%x:%x:%x:%x:%x", &b[0], &b[1], &b[2], &b[3], &b[4], &b[5]) == 6)
        {
            for (uint32_t i = 0; i < 6 && i < *PhyAddrLen; i++)
                pMacAddr[i] = (unsigned char)b[i];
            *PhyAddrLen = 6;
            result = NO_ERROR;
            break;
        }
    }
    fclose(arp);
    return result;
}

/* Reads the rows of /proc/net/tcp into rows (up to max) and their inodes; returns how many there are. */
static uint32_t read_tcp(MIB_TCPROW *rows, unsigned long *inodes, uint32_t max)
{
    char line[512];
    unsigned int la, lp, ra, rp, st;
    unsigned long inode;
    uint32_t n = 0;
    FILE *tcp = fopen("/proc/net/tcp", "r");
    if (tcp == NULL)
        return 0;
    fgets(line, sizeof line, tcp);
    while (fgets(line, sizeof line, tcp) != NULL)
    {
        if (sscanf(line, "%*d: %X:%X %X:%X %X %*s %*s %*s %*s %*s %lu", &la, &lp, &ra, &rp, &st, &inode) != 6)
            continue;
        if (n < max)
        {
            rows[n].dwState = st < 12 ? states[st] : 0;
            rows[n].dwLocalAddr = la;
            rows[n].dwLocalPort = htons((uint16_t)lp);
            rows[n].dwRemoteAddr = ra;
            rows[n].dwRemotePort = htons((uint16_t)rp);
            if (inodes != NULL)
                inodes[n] = inode;
        }
        n++;
    }
    fclose(tcp);
    return n;
}

int GetTcpTable(MIB_TCPTABLE *pTcpTable, uint32_t *pdwSize, int bOrder)
{
    uint32_t max = *pdwSize < sizeof(uint32_t) ? 0 : (*pdwSize - sizeof(uint32_t)) / sizeof(MIB_TCPROW);
    uint32_t n = read_tcp(pTcpTable != NULL ? pTcpTable->table : NULL, NULL, pTcpTable != NULL ? max : 0);
    (void)bOrder;
    if (pTcpTable == NULL || n > max)
    {
        *pdwSize = sizeof(uint32_t) + n * sizeof(MIB_TCPROW);
        return ERROR_INSUFFICIENT_BUFFER;
    }
    pTcpTable->dwNumEntries = n;
    return NO_ERROR;
}

int SetTcpEntry(MIB_TCPROW *pTcpRow)
{
    MIB_TCPROW rows[1024];
    unsigned long inodes[1024];
    char path[64], link[64], target[64];
    uint32_t n, i;
    int result = ERROR_NOT_FOUND;
    struct dirent *entry;
    DIR *fds;
    if (pTcpRow->dwState != MIB_TCP_STATE_DELETE_TCB)
        return ERROR_INVALID_PARAMETER;
    n = read_tcp(rows, inodes, 1024);
    for (i = 0; i < n && i < 1024; i++)
    {
        if (rows[i].dwLocalAddr == pTcpRow->dwLocalAddr && rows[i].dwLocalPort == pTcpRow->dwLocalPort
            && rows[i].dwRemoteAddr == pTcpRow->dwRemoteAddr && rows[i].dwRemotePort == pTcpRow->dwRemotePort)
            break;
    }
    if (i >= n || i >= 1024 || (fds = opendir("/proc/self/fd")) == NULL)
        return ERROR_NOT_FOUND;
    snprintf(target, sizeof target, "socket:[%lu]", inodes[i]);
    while ((entry = readdir(fds)) != NULL)
    {
        ssize_t len;
        snprintf(path, sizeof path, "/proc/self/fd/%s", entry->d_name);
        len = readlink(path, link, sizeof link - 1);
        if (len > 0 && (link[len] = '\0', strcmp(link, target) == 0))
        {
            /* connect with AF_UNSPEC aborts the connection, also a connect still under way */
            struct sockaddr unspec;
            memset(&unspec, 0, sizeof unspec);
            unspec.sa_family = AF_UNSPEC;
            connect(atoi(entry->d_name), &unspec, sizeof unspec);
            result = NO_ERROR;
            break;
        }
    }
    closedir(fds);
    return result;
}
