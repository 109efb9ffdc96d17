/* Stand-in for the vendor SADP runtime library (Sadp.dll, x64 exports) that
 * CaltaRio.Sdk.HikSadpDiscovery loads. Built as a Linux ELF named Sadp.dll.
 * The network it "sees" is the device list in the file named by SADP_STUB_DEVICES,
 * one device per line, fields separated by blanks:
 *   serial mac ip mask gateway sdkPort httpPort dhcp triesLeft password model
 * password "-" means the device is not activated yet. Activation and network
 * changes are applied to the list and written back to the file. */
#include <arpa/inet.h>
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef void (*record_cb)(const void *record, void *user);
typedef struct {
    char serial[48], mac[20], ip[16], mask[16], gateway[16], password[32], model[64];
    int sdk_port, http_port, dhcp, tries;
} device;

enum { MAX_DEVICES = 64, TRIES = 5, LOCK_MINUTES = 30 };
static device devices[MAX_DEVICES];
static int count, last_error, started, subnet_status;
static record_cb on_device, on_private_subnet, on_subnet;
static void *user_data;

static int fail(int code) { last_error = code; return 0; }

static int load(void) {
    const char *path = getenv("SADP_STUB_DEVICES");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[512];
    if (!file) return 0;
    count = 0;
    while (count < MAX_DEVICES && fgets(line, sizeof line, file)) {
        device *d = &devices[count];
        memset(d, 0, sizeof *d);
        if (sscanf(line, "%47s %19s %15s %15s %15s %d %d %d %d %31s %63[^\n]", d->serial, d->mac, d->ip, d->mask,
                   d->gateway, &d->sdk_port, &d->http_port, &d->dhcp, &d->tries, d->password, d->model) == 11)
            count++;
    }
    fclose(file);
    return 1;
}

static int save(void) {
    FILE *file = fopen(getenv("SADP_STUB_DEVICES"), "w");
    if (!file) return 0;
    for (int i = 0; i < count; i++) {
        device *d = &devices[i];
        fprintf(file, "%s %s %s %s %s %d %d %d %d %s %s\n", d->serial, d->mac, d->ip, d->mask, d->gateway,
                d->sdk_port, d->http_port, d->dhcp, d->tries, d->password, d->model);
    }
    return fclose(file) == 0;
}

static void put(unsigned char *record, int offset, int size, const char *text) {
    strncpy((char *)record + offset, text, size - 1);
}

/* MACs compare by their hex digits only, whatever separators or case. */
static int same_mac(const char *a, const char *b) {
    for (;; a++, b++) {
        while (*a && !isxdigit((unsigned char)*a)) a++;
        while (*b && !isxdigit((unsigned char)*b)) b++;
        if (tolower((unsigned char)*a) != tolower((unsigned char)*b)) return 0;
        if (!*a) return 1;
    }
}

static int in_range(const char *ip, const char *from, const char *to) {
    struct in_addr a, f, t;
    if (!inet_pton(AF_INET, ip, &a) || !inet_pton(AF_INET, from, &f) || !inet_pton(AF_INET, to, &t)) return 0;
    return ntohl(a.s_addr) >= ntohl(f.s_addr) && ntohl(a.s_addr) <= ntohl(t.s_addr);
}

/* Password check as a device does it: a wrong one costs a try; none left locks the account. */
static int login(device *d, const char *password, unsigned char *result) {
    if (strcmp(d->password, "-") == 0) return fail(2019);
    if (d->tries <= 0) { if (result) result[1] = LOCK_MINUTES; return fail(2018); }
    if (strcmp(d->password, password) == 0) { d->tries = TRIES; return 1; }
    d->tries--;
    save();
    if (result) { result[0] = (unsigned char)d->tries; result[1] = d->tries == 0 ? LOCK_MINUTES : 0; }
    return fail(2024);
}

int SADP_Start_V50(const unsigned char *parameters) {
    if (!parameters) return fail(2005);
    if (!getenv("SADP_STUB_DEVICES")) return fail(2003);
    memcpy(&on_device, parameters, sizeof on_device);
    memcpy(&on_private_subnet, parameters + 8, sizeof on_private_subnet);
    memcpy(&user_data, parameters + 16, sizeof user_data);
    memcpy(&on_subnet, parameters + 32, sizeof on_subnet);
    started = 1;
    return 1;
}

int SADP_Stop(void) { started = 0; return 1; }

int SADP_GetLastError(void) { return last_error; }

int SADP_SendInquiry(void) {
    if (!started) return fail(2002);
    if (!load()) return fail(2016);
    for (int i = 0; i < count; i++) {
        device *d = &devices[i];
        unsigned char record[1016] = {0};
        int32_t sdk = d->sdk_port, type = 1;
        uint32_t channels = 1, disks = 0;
        uint16_t http = (uint16_t)d->http_port;
        put(record, 12, 48, d->serial);
        put(record, 60, 20, d->mac);
        put(record, 80, 16, d->ip);
        put(record, 96, 16, d->mask);
        memcpy(record + 116, &sdk, 4);
        memcpy(record + 120, &channels, 4);
        memcpy(record + 124, &disks, 4);
        memcpy(record + 272, &type, 4);
        put(record, 276, 24, d->model);
        put(record, 324, 16, d->gateway);
        memcpy(record + 436, &http, 2);
        record[459] = strcmp(d->password, "-") == 0;
        put(record, 605, 64, d->model);
        if (on_device) on_device(record, user_data);
    }
    return 1;
}

int SADP_ActivateDevice(const char *serial, const char *password) {
    if (!started) return fail(2002);
    if (!serial || !password || !load()) return fail(2005);
    for (int i = 0; i < count; i++) {
        device *d = &devices[i];
        if (strcmp(d->serial, serial) != 0) continue;
        if (strcmp(d->password, "-") != 0) return fail(2021);
        if (strlen(password) < 8 || strlen(password) > 16 || strchr(password, ' ')) return fail(2020);
        snprintf(d->password, sizeof d->password, "%s", password);
        d->tries = TRIES;
        return save() ? 1 : fail(2008);
    }
    return fail(2049);
}

int SADP_ModifyDeviceNetParam_V40(const char *mac, const char *password, const unsigned char *parameters,
                                  unsigned char *result, unsigned int result_size) {
    if (!started) return fail(2002);
    if (!mac || !password || !parameters || !result || result_size < 2 || !load()) return fail(2005);
    for (int i = 0; i < count; i++) {
        device *d = &devices[i];
        struct in_addr check;
        uint16_t sdk, http;
        if (!same_mac(d->mac, mac)) continue;
        if (!login(d, password, result)) return 0;
        /* ipv4/mask/gateway char[16] x3, ipv6 char[128] x2, ushort sdk@304, byte dhcp@307, ushort http@308 */
        for (int field = 0; field < 3; field++)
            if (!memchr(parameters + field * 16, 0, 16) || !inet_pton(AF_INET, (const char *)parameters + field * 16, &check))
                return fail(2048);
        memcpy(&sdk, parameters + 304, 2);
        memcpy(&http, parameters + 308, 2);
        snprintf(d->ip, sizeof d->ip, "%s", (const char *)parameters);
        snprintf(d->mask, sizeof d->mask, "%s", (const char *)parameters + 16);
        snprintf(d->gateway, sizeof d->gateway, "%s", (const char *)parameters + 32);
        d->sdk_port = sdk;
        d->http_port = http;
        d->dhcp = parameters[307] != 0;
        return save() ? 1 : fail(2008);
    }
    return fail(2049);
}

/* Private /24 probe: start@8[48], stop@56[48]; each hit goes to the private-subnet callback. */
int SADP_InquirySpecificSubnet(const unsigned char *probe) {
    if (!started) return fail(2002);
    if (!probe || !load()) return fail(2005);
    for (int i = 0; i < count; i++) {
        unsigned char record[1368] = {0};
        if (!in_range(devices[i].ip, (const char *)probe + 8, (const char *)probe + 56)) continue;
        put(record, 4, 64, devices[i].serial);
        put(record, 196, 16, devices[i].ip);
        if (on_private_subnet) on_private_subnet(record, user_data);
    }
    return 1;
}

/* Address-range probe: start@24[48], stop@72[48]; each hit goes to the V20 subnet callback. */
int SADP_InquirySpecificSubnetAllDevice(const unsigned char *probe) {
    if (!started) return fail(2002);
    if (!probe || !load()) return fail(2005);
    subnet_status = 1;
    for (int i = 0; i < count; i++) {
        unsigned char record[1024] = {0};
        uint32_t port = (uint32_t)devices[i].sdk_port;
        if (!in_range(devices[i].ip, (const char *)probe + 24, (const char *)probe + 72)) continue;
        put(record, 8, 16, devices[i].ip);
        memcpy(record + 24, &port, 4);
        if (on_subnet) on_subnet(record, user_data);
    }
    subnet_status = 2;
    return 1;
}

int SADP_GetInquirySpecificSubnetAllDeviceStatus(unsigned char *status) {
    if (!status) return fail(2005);
    status[4] = (unsigned char)subnet_status;
    status[5] = subnet_status == 2 ? 100 : 0;
    return 1;
}

int SADP_StopInquirySpecificSubnetAllDevice(void) { subnet_status = 0; return 1; }
