/*
 * Stand-in for the ESP-hosted WiFi control library TallelorLib/Tallelor.Wifi.ST.so
 * (used by Services/Network/ESPWifi/ESPWifiImplementationLibrary.cs, ESPInterop).
 * Written from the C# callers only. The "module" is state in this process: mode, MACs,
 * power save mode, tx power, the station connection and the soft-AP configuration.
 * Scans see the made-up networks in the table below; connecting checks the SSID and
 * the password against it. No station ever joins the soft-AP.
 *
 * Return codes: 0 success, -1 failure; wifi_set_ap_config also returns 2 (SSID not found)
 * and 3 (wrong password), as ConnectResult expects.
 *
 * Build: gcc -shared -fPIC -O2 -pthread -o Tallelor.Wifi.ST.so wifi.c
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

/* Sizes from Constants in ESPWifiImplementationLibrary.cs. */
#define SSID_LENGTH 32
#define PASSWORD_LENGTH 64
#define BSSID_LENGTH 17
#define MAC_LENGTH 18
#define STATUS_LENGTH 14

enum { WIFI_MODE_NONE, WIFI_MODE_STA, WIFI_MODE_AP, WIFI_MODE_APSTA, WIFI_MODE_MAX };
enum { WIFI_PS_MIN_MODEM = 1, WIFI_PS_MAX_MODEM = 2 };
enum { WIFI_AUTH_OPEN = 0, WIFI_AUTH_WPA_PSK = 2, WIFI_AUTH_WPA2_PSK = 3, WIFI_AUTH_WPA_WPA2_PSK = 4,
       WIFI_AUTH_WPA2_WPA3_PSK = 7 };
enum { CONNECT_SUCCESS = 0, CONNECT_FAILURE = -1, CONNECT_NOT_FOUND = 2, CONNECT_INVALID_PASSWORD = 3 };

/* Every string field is a fixed char array (C# ByValTStr with SizeConst = the same constant);
 * C# bool fields are 4-byte ints (the default bool marshalling). Natural alignment. */
typedef struct
{
    char ssid[SSID_LENGTH];         /*   0 */
    char password[PASSWORD_LENGTH]; /*  32 */
    char bssid[BSSID_LENGTH];       /*  96 */
    int32_t wpa3Supported;          /* 116 */
    int32_t rssi;                   /* 120 */
    int32_t channel;                /* 124 */
    int32_t encryptionMode;         /* 128 */
    int32_t listenInterval;         /* 132 */
    char status[STATUS_LENGTH];     /* 136, size 152 */
} ESPHostedStationConfig;

typedef struct
{
    char ssid[SSID_LENGTH];         /*   0 */
    char password[PASSWORD_LENGTH]; /*  32 */
    int32_t channel;                /*  96 */
    int32_t encryptionMode;         /* 100 */
    int32_t MaxConnections;         /* 104 */
    int32_t ssidHidden;             /* 108 */
    int32_t bandwidth;              /* 112, size 116 */
} ESPHostedSoftAPConfig;

typedef struct
{
    char ssid[SSID_LENGTH];   /*  0 */
    char bssid[BSSID_LENGTH]; /* 32 */
    int32_t rssi;             /* 52 */
    int32_t channel;          /* 56 */
    int32_t encryptionMode;   /* 60, size 64 */
} ESPHostedWifiScanList;

typedef struct
{
    char bssid[BSSID_LENGTH]; /*  0 */
    int32_t rssi;             /* 20, size 24 */
} ESPHostedWifiConnectedStationsList;

_Static_assert(sizeof(ESPHostedStationConfig) == 152, "station config layout");
_Static_assert(sizeof(ESPHostedSoftAPConfig) == 116, "soft-AP config layout");
_Static_assert(sizeof(ESPHostedWifiScanList) == 64, "scan record layout");
_Static_assert(sizeof(ESPHostedWifiConnectedStationsList) == 24, "station record layout");

/* The air around the stand-in. An empty SSID is a hidden network. */
static const struct
{
    const char *ssid, *bssid, *password;
    int rssi, channel, encryptionMode;
} networks[] = {
    {"TallelorLab", "24:0a:c4:11:22:33", "tallelor123", -45, 6, WIFI_AUTH_WPA2_PSK},
    {"TallelorLab", "24:0a:c4:11:22:34", "tallelor123", -71, 11, WIFI_AUTH_WPA2_PSK},
    {"GuestNet", "d8:47:32:9a:00:10", "", -60, 1, WIFI_AUTH_OPEN},
    {"Workshop", "3c:84:6a:05:7e:21", "workshop-2024", -78, 3, WIFI_AUTH_WPA2_WPA3_PSK},
    {"", "3c:84:6a:05:7e:22", "hidden-pass", -55, 3, WIFI_AUTH_WPA2_PSK},
};
#define NETWORK_COUNT ((int)(sizeof(networks) / sizeof(networks[0])))

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int mode = WIFI_MODE_NONE;
static unsigned char sta_mac[6] = {0x24, 0x0a, 0xc4, 0x5e, 0x10, 0x01};
static unsigned char ap_mac[6] = {0x24, 0x0a, 0xc4, 0x5e, 0x10, 0x02};
static int power_save = WIFI_PS_MIN_MODEM;
static int8_t tx_power = 80;
static int connected = -1; /* index into networks, -1 = not connected */
static ESPHostedStationConfig station;
static int softap_running;
static ESPHostedSoftAPConfig softap;

static int has_sta(int m) { return m == WIFI_MODE_STA || m == WIFI_MODE_APSTA; }
static int has_ap(int m) { return m == WIFI_MODE_AP || m == WIFI_MODE_APSTA; }

/* Copies a possibly unterminated fixed field into a terminated string. */
static void field(char *dst, const char *src, size_t n)
{
    memcpy(dst, src, n);
    dst[n] = 0;
}

EXPORT int wifi_get_mode(int *out)
{
    pthread_mutex_lock(&lock);
    *out = mode;
    pthread_mutex_unlock(&lock);
    return 0;
}

EXPORT int wifi_set_mode(int new_mode)
{
    if (new_mode < WIFI_MODE_NONE || new_mode >= WIFI_MODE_MAX)
        return -1;
    pthread_mutex_lock(&lock);
    mode = new_mode;
    if (!has_sta(mode))
        connected = -1;
    if (!has_ap(mode))
        softap_running = 0;
    pthread_mutex_unlock(&lock);
    return 0;
}

/* mac must hold MAC_LENGTH chars: "xx:xx:xx:xx:xx:xx" and a NUL. */
EXPORT int wifi_get_mac(int which, char *mac)
{
    unsigned char *m;
    if (which == WIFI_MODE_STA)
        m = sta_mac;
    else if (which == WIFI_MODE_AP)
        m = ap_mac;
    else
        return -1;
    pthread_mutex_lock(&lock);
    snprintf(mac, MAC_LENGTH, "%02x:%02x:%02x:%02x:%02x:%02x", m[0], m[1], m[2], m[3], m[4], m[5]);
    pthread_mutex_unlock(&lock);
    return 0;
}

/* Refuses malformed text and multicast addresses (lowest bit of the first octet set). */
EXPORT int wifi_set_mac(int which, const char *mac)
{
    unsigned int b[6];
    char end;
    if (!mac || (which != WIFI_MODE_STA && which != WIFI_MODE_AP))
        return -1;
    if (sscanf(mac, "%2x:%2x:%2x:%2x:%2x:%2x%c", &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &end) != 6 ||
        strlen(mac) != MAC_LENGTH - 1 || (b[0] & 1))
        return -1;
    pthread_mutex_lock(&lock);
    unsigned char *m = which == WIFI_MODE_STA ? sta_mac : ap_mac;
    for (int i = 0; i < 6; i++)
        m[i] = (unsigned char)b[i];
    pthread_mutex_unlock(&lock);
    return 0;
}

EXPORT int wifi_get_power_save_mode(int *out)
{
    pthread_mutex_lock(&lock);
    *out = power_save;
    pthread_mutex_unlock(&lock);
    return 0;
}

EXPORT int wifi_set_power_save_mode(int new_mode)
{
    if (new_mode != WIFI_PS_MIN_MODEM && new_mode != WIFI_PS_MAX_MODEM)
        return -1;
    pthread_mutex_lock(&lock);
    power_save = new_mode;
    pthread_mutex_unlock(&lock);
    return 0;
}

EXPORT int wifi_get_curr_tx_power(int8_t *out)
{
    pthread_mutex_lock(&lock);
    *out = tx_power;
    pthread_mutex_unlock(&lock);
    return 0;
}

/* Quarter-dB units: 8 (2 dB) to 84 (21 dB). */
EXPORT int wifi_set_max_tx_power(int8_t power)
{
    if (power < 8 || power > 84)
        return -1;
    pthread_mutex_lock(&lock);
    tx_power = power;
    pthread_mutex_unlock(&lock);
    return 0;
}

/* Connects the station: joins the strongest access point that carries the SSID. */
EXPORT int wifi_set_ap_config(ESPHostedStationConfig config)
{
    char ssid[SSID_LENGTH + 1], password[PASSWORD_LENGTH + 1];
    field(ssid, config.ssid, SSID_LENGTH);
    field(password, config.password, PASSWORD_LENGTH);

    pthread_mutex_lock(&lock);
    if (!has_sta(mode))
    {
        pthread_mutex_unlock(&lock);
        return CONNECT_FAILURE;
    }
    connected = -1;
    int best = -1;
    for (int i = 0; i < NETWORK_COUNT; i++)
        if (*ssid && strcmp(networks[i].ssid, ssid) == 0 && (best < 0 || networks[i].rssi > networks[best].rssi))
            best = i;
    if (best < 0)
    {
        pthread_mutex_unlock(&lock);
        return CONNECT_NOT_FOUND;
    }
    if (networks[best].encryptionMode != WIFI_AUTH_OPEN && strcmp(networks[best].password, password) != 0)
    {
        pthread_mutex_unlock(&lock);
        return CONNECT_INVALID_PASSWORD;
    }
    connected = best;
    station = config;
    pthread_mutex_unlock(&lock);
    return CONNECT_SUCCESS;
}

/* Fills the station's connection. Not connected: status "not_connected" and -1. */
EXPORT int wifi_get_ap_config(ESPHostedStationConfig *config)
{
    ESPHostedStationConfig out;
    memset(&out, 0, sizeof(out));
    pthread_mutex_lock(&lock);
    int index = connected;
    if (index >= 0)
    {
        out = station;
        memcpy(out.bssid, networks[index].bssid, BSSID_LENGTH);
        out.rssi = networks[index].rssi;
        out.channel = networks[index].channel;
        out.encryptionMode = networks[index].encryptionMode;
    }
    pthread_mutex_unlock(&lock);
    memset(out.status, 0, STATUS_LENGTH);
    strcpy(out.status, index >= 0 ? "success" : "not_connected");
    *config = out;
    return index >= 0 ? 0 : -1;
}

EXPORT int wifi_disconnect_ap(void)
{
    pthread_mutex_lock(&lock);
    int ok = has_sta(mode);
    connected = -1;
    pthread_mutex_unlock(&lock);
    return ok ? 0 : -1;
}

/* Returns a block of *count records to be released with esp_hosted_free (NULL when none). */
EXPORT ESPHostedWifiScanList *wifi_ap_scan_list(int *count)
{
    *count = 0;
    pthread_mutex_lock(&lock);
    int ok = has_sta(mode);
    pthread_mutex_unlock(&lock);
    if (!ok)
        return NULL;
    ESPHostedWifiScanList *list = calloc(NETWORK_COUNT, sizeof(*list));
    if (!list)
        return NULL;
    for (int i = 0; i < NETWORK_COUNT; i++)
    {
        strncpy(list[i].ssid, networks[i].ssid, SSID_LENGTH - 1);
        memcpy(list[i].bssid, networks[i].bssid, BSSID_LENGTH);
        list[i].rssi = networks[i].rssi;
        list[i].channel = networks[i].channel;
        list[i].encryptionMode = networks[i].encryptionMode;
    }
    *count = NETWORK_COUNT;
    return list;
}

EXPORT void esp_hosted_free(void *ptr)
{
    free(ptr);
}

/* Starts the soft-AP. Needs AP mode, an SSID of 1-31 characters, channel 1-13, a supported
 * encryption mode and, when encrypted, a password of 8-63 characters. */
EXPORT int wifi_set_softap_config(ESPHostedSoftAPConfig config)
{
    char ssid[SSID_LENGTH + 1], password[PASSWORD_LENGTH + 1];
    field(ssid, config.ssid, SSID_LENGTH);
    field(password, config.password, PASSWORD_LENGTH);
    size_t ssid_len = strlen(ssid), password_len = strlen(password);
    int enc = config.encryptionMode;

    if (ssid_len < 1 || ssid_len > SSID_LENGTH - 1 || config.channel < 1 || config.channel > 13)
        return -1;
    if (enc != WIFI_AUTH_OPEN && enc != WIFI_AUTH_WPA_PSK && enc != WIFI_AUTH_WPA2_PSK && enc != WIFI_AUTH_WPA_WPA2_PSK)
        return -1;
    if (enc != WIFI_AUTH_OPEN && (password_len < 8 || password_len > PASSWORD_LENGTH - 1))
        return -1;

    pthread_mutex_lock(&lock);
    if (!has_ap(mode))
    {
        pthread_mutex_unlock(&lock);
        return -1;
    }
    softap = config;
    softap_running = 1;
    pthread_mutex_unlock(&lock);
    return 0;
}

/* Fills the last configuration given to wifi_set_softap_config; -1 when the soft-AP is off. */
EXPORT int wifi_get_softap_config(ESPHostedSoftAPConfig *config)
{
    pthread_mutex_lock(&lock);
    int running = softap_running;
    if (running)
        *config = softap;
    pthread_mutex_unlock(&lock);
    return running ? 0 : -1;
}

/* Stations joined to the soft-AP: there are none around the stand-in. */
EXPORT ESPHostedWifiConnectedStationsList *wifi_connected_stations_list(int *count)
{
    *count = 0;
    return NULL;
}

EXPORT int wifi_stop_softap(void)
{
    pthread_mutex_lock(&lock);
    int running = softap_running;
    softap_running = 0;
    pthread_mutex_unlock(&lock);
    return running ? 0 : -1;
}
