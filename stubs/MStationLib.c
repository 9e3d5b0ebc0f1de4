/*
 * Stand-in for MStationLib.dll, the native library through which the station talks to its PTZ
 * cameras. The cameras are devices, so this keeps simulated PTZ cameras in memory, one per
 * ip:port, behind the entry points that PTZCameraController calls.
 * Build: gcc -shared -fPIC -o stubs/MStationLib.dll stubs/MStationLib.c
 * A bool is a 4-byte int; each msg is a malloc'ed UTF-16 string (freed by the runtime) or NULL.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_CAMERAS 64
#define MAX_USERS 1024
#define MAX_PRESETS 256
#define STEP 10

enum { PAN_MIN = 0, PAN_MAX = 3600, TILT_MIN = 0, TILT_MAX = 900, ZOOM_MIN = 10, ZOOM_MAX = 400 };

typedef struct {
    char key[128];
    int pan, tilt, zoom;
    int stored[MAX_PRESETS];
    int presets[MAX_PRESETS][3];
} Camera;

static Camera cameras[MAX_CAMERAS];
static int camera_count;
static int users[MAX_USERS]; /* camera index + 1, 0 when free or logged out */
static int user_count;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static uint16_t *wide(const char *text)
{
    size_t n = strlen(text);
    uint16_t *w = malloc((n + 1) * sizeof(uint16_t));
    for (size_t i = 0; i <= n; i++) w[i] = (unsigned char)text[i];
    return w;
}

static int fail(uint16_t **msg, const char *text)
{
    *msg = wide(text);
    pthread_mutex_unlock(&lock);
    return 0;
}

static int succeed(uint16_t **msg)
{
    *msg = NULL;
    pthread_mutex_unlock(&lock);
    return 1;
}

static int clamp(int v, int lo, int hi) { return v < lo ? lo : v > hi ? hi : v; }

/* Locks and answers the camera of a logged-in user, or NULL. */
static Camera *camera_of(int userId)
{
    pthread_mutex_lock(&lock);
    if (userId < 0 || userId >= user_count || users[userId] == 0) return NULL;
    return &cameras[users[userId] - 1];
}

int CamLogin(const char *ip, int port, const char *account, const char *password, uint16_t **msg)
{
    char key[128];
    int i;
    (void)account;
    (void)password;
    pthread_mutex_lock(&lock);
    if (ip == NULL || ip[0] == '\0' || port == 0) { fail(msg, "login failed: no ip or port"); return -1; }
    if (user_count == MAX_USERS) { fail(msg, "login failed: too many users"); return -1; }
    snprintf(key, sizeof key, "%s:%d", ip, port);
    for (i = 0; i < camera_count && strcmp(cameras[i].key, key) != 0; i++) {}
    if (i == camera_count) {
        if (camera_count == MAX_CAMERAS) { fail(msg, "login failed: too many cameras"); return -1; }
        memset(&cameras[i], 0, sizeof cameras[i]);
        strcpy(cameras[i].key, key);
        cameras[i].pan = PAN_MAX / 2;
        cameras[i].tilt = TILT_MAX / 2;
        cameras[i].zoom = ZOOM_MIN;
        camera_count++;
    }
    users[user_count] = i + 1;
    succeed(msg);
    return user_count++;
}

int CamLogout(int userId, uint16_t **msg)
{
    if (camera_of(userId) == NULL) return fail(msg, "unknown user id");
    users[userId] = 0;
    return succeed(msg);
}

int CamPTZControl(int userId, int channel, int cmd, int startOrStop, uint16_t **msg)
{
    int dp = 0, dt = 0, dz = 0;
    Camera *c = camera_of(userId);
    (void)channel;
    if (c == NULL) return fail(msg, "unknown user id");
    switch (cmd) {
    case 11: dz = 1; break;
    case 12: dz = -1; break;
    case 21: dt = 1; break;
    case 22: dt = -1; break;
    case 23: dp = -1; break;
    case 24: dp = 1; break;
    case 25: dt = 1; dp = -1; break;
    case 26: dt = 1; dp = 1; break;
    case 27: dt = -1; dp = -1; break;
    case 28: dt = -1; dp = 1; break;
    case 29: dp = 1; break;
    default: return fail(msg, "unknown PTZ command");
    }
    /* a start moves one step; the move has ended by the time a stop comes */
    if (!startOrStop) return succeed(msg);
    c->pan = clamp(c->pan + dp * STEP, PAN_MIN, PAN_MAX);
    c->tilt = clamp(c->tilt + dt * STEP, TILT_MIN, TILT_MAX);
    c->zoom = clamp(c->zoom + dz * STEP, ZOOM_MIN, ZOOM_MAX);
    return succeed(msg);
}

int CamPTZGetCurrent(int userId, int *pan, int *tilt, int *zoom, uint16_t **msg)
{
    Camera *c = camera_of(userId);
    if (c == NULL) return fail(msg, "unknown user id");
    *pan = c->pan;
    *tilt = c->tilt;
    *zoom = c->zoom;
    return succeed(msg);
}

int CamPTZGetScope(int userId, int *panMin, int *panMax, int *tiltMin, int *tiltMax, int *zoomMin, int *zoomMax, uint16_t **msg)
{
    if (camera_of(userId) == NULL) return fail(msg, "unknown user id");
    *panMin = PAN_MIN;
    *panMax = PAN_MAX;
    *tiltMin = TILT_MIN;
    *tiltMax = TILT_MAX;
    *zoomMin = ZOOM_MIN;
    *zoomMax = ZOOM_MAX;
    return succeed(msg);
}

/* 8 stores the current position under index, 9 forgets it, 39 moves to it. */
int CamPresetCommand(int userId, int channel, int index, int cmd, uint16_t **msg)
{
    Camera *c = camera_of(userId);
    (void)channel;
    if (c == NULL) return fail(msg, "unknown user id");
    if (index < 0 || index >= MAX_PRESETS) return fail(msg, "preset index out of range");
    switch (cmd) {
    case 8:
        c->presets[index][0] = c->pan;
        c->presets[index][1] = c->tilt;
        c->presets[index][2] = c->zoom;
        c->stored[index] = 1;
        return succeed(msg);
    case 9:
        c->stored[index] = 0;
        return succeed(msg);
    case 39:
        if (!c->stored[index]) return fail(msg, "preset not stored");
        c->pan = c->presets[index][0];
        c->tilt = c->presets[index][1];
        c->zoom = c->presets[index][2];
        return succeed(msg);
    default:
        return fail(msg, "unknown preset command");
    }
}

int CamCapture(int userId, int channel, const char *path, uint16_t **msg)
{
    static const unsigned char placeholder[] = { 0xFF, 0xD8, 0xFF, 0xD9 }; /* empty JPEG */
    FILE *f;
    (void)channel;
    if (camera_of(userId) == NULL) return fail(msg, "unknown user id");
    f = fopen(path, "wb");
    if (f == NULL) return fail(msg, "capture: cannot write the file");
    fwrite(placeholder, 1, sizeof placeholder, f);
    fclose(f);
    return succeed(msg);
}
