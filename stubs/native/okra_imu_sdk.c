/*
 * Stand-in for the Okra IMU SDK native library (okra_imu_sdk1.0.5), built as
 * libokra_imu_sdk1.0.5.so for src/OkraImuSDK.cs on Linux. There is no hardware:
 * the "device" is a fixed stand-in whose orientation is set through the extra
 * export OkraStub_SetQuaternion. Result codes are those of OkraResult in
 * src/OkraImuSDK.cs. The W getters return the number of UTF-16 code units
 * written (without the terminating 0) on success, a negative code on failure.
 */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <time.h>
#include <uchar.h>

#define EXPORT __attribute__((visibility("default")))

enum {
    OKRA_OK = 0,
    OKRA_INITIALISING = 1,
    OKRA_ERR_DEVICE_NOT_FOUND = -2,   /* used for "device not opened (no Init)" */
    OKRA_ERR_BUFFER_TOO_SMALL = -3,
    OKRA_ERR_INVALID_PARAM = -4,
    OKRA_ERR_CHANNEL_NOT_OPEN = -11,
};

/* Fixed properties of the stand-in device. */
static const char16_t DEVICE_SN[] = u"OKR105A2400137";
static const char16_t DEVICE_NAME[] = u"Okra IMU (stand-in)";
static const char16_t DEVICE_FW[] = u"2.1.3";
static const uint16_t FW_MAJOR = 2, FW_MINOR = 1, FW_PATCH = 3;
static const int HID_READ_RATE_HZ = 1000;

typedef struct { float w, x, y, z; } quat;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int device_open;
static int channel_open;
static double channel_opened_at;
static quat device_q = {1, 0, 0, 0};
static quat ref_q = {1, 0, 0, 0};

static double now_s(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static int initialising_locked(void)
{
    return channel_open && now_s() - channel_opened_at < 1.0;
}

/* Hamilton product a * b. */
static quat qmul(quat a, quat b)
{
    quat r = {
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z,
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
    };
    return r;
}

static quat qconj(quat q)
{
    quat r = {q.w, -q.x, -q.y, -q.z};
    return r;
}

static int is_device_open(void)
{
    pthread_mutex_lock(&lock);
    int open = device_open;
    pthread_mutex_unlock(&lock);
    return open;
}

/* Copies a UTF-16 string into buf (bufferLen code units, terminator included). */
static int copy_w(uint16_t *buf, int bufferLen, const char16_t *s, size_t len)
{
    if (!buf || bufferLen < 0)
        return OKRA_ERR_INVALID_PARAM;
    if (!is_device_open())
        return OKRA_ERR_DEVICE_NOT_FOUND;
    if ((size_t)bufferLen < len + 1)
        return OKRA_ERR_BUFFER_TOO_SMALL;
    memcpy(buf, s, len * sizeof(uint16_t));
    buf[len] = 0;
    return (int)len;
}

#define WLEN(a) (sizeof(a) / sizeof((a)[0]) - 1)

EXPORT const char *OkraImu_GetSdkVersion(void)
{
    return "1.0.5";
}

EXPORT void OkraImu_GetSdkVersionComponents(uint16_t *major, uint16_t *minor, uint16_t *patch)
{
    if (major) *major = 1;
    if (minor) *minor = 0;
    if (patch) *patch = 5;
}

EXPORT int OkraImu_Init(void)
{
    pthread_mutex_lock(&lock);
    device_open = 1;
    pthread_mutex_unlock(&lock);
    return OKRA_OK;
}

EXPORT void OkraImu_Shutdown(void)
{
    pthread_mutex_lock(&lock);
    device_open = 0;
    channel_open = 0;
    ref_q = (quat){1, 0, 0, 0};
    pthread_mutex_unlock(&lock);
}

EXPORT int OkraImu_GetDeviceSnW(uint16_t *buffer, int bufferLen)
{
    return copy_w(buffer, bufferLen, DEVICE_SN, WLEN(DEVICE_SN));
}

EXPORT int OkraImu_GetDeviceVersionW(uint16_t *buffer, int bufferLen)
{
    return copy_w(buffer, bufferLen, DEVICE_FW, WLEN(DEVICE_FW));
}

EXPORT int OkraImu_GetDeviceNameW(uint16_t *buffer, int bufferLen)
{
    return copy_w(buffer, bufferLen, DEVICE_NAME, WLEN(DEVICE_NAME));
}

EXPORT int OkraImu_GetDeviceVersionComponents(uint16_t *major, uint16_t *minor, uint16_t *patch)
{
    if (!major || !minor || !patch)
        return OKRA_ERR_INVALID_PARAM;
    if (!is_device_open())
        return OKRA_ERR_DEVICE_NOT_FOUND;
    *major = FW_MAJOR;
    *minor = FW_MINOR;
    *patch = FW_PATCH;
    return OKRA_OK;
}

/* Biases are 3 floats, axis (scale/misalignment) and rotation matrices 9 floats, row-major. */
EXPORT int OkraImu_GetCalibrationParams(float *gyro_bias, float *gyro_axis, float *gyro_rotation,
                                        float *acce_bias, float *acce_axis, float *acce_rotation,
                                        float *mag_bias, float *mag_axis, float *mag_rotation)
{
    static const float gb[3] = {0.0012f, -0.0007f, 0.0004f};          /* rad/s */
    static const float ab[3] = {0.012f, -0.008f, 0.021f};             /* g */
    static const float mb[3] = {12.4f, -5.8f, 31.2f};                 /* uT */
    static const float ga[9] = {1.002f, 0.001f, -0.002f, 0.000f, 0.998f, 0.001f, 0.001f, -0.001f, 1.003f};
    static const float aa[9] = {0.997f, 0.002f, 0.000f, -0.001f, 1.004f, 0.001f, 0.002f, 0.000f, 0.995f};
    static const float ma[9] = {1.031f, 0.012f, -0.008f, 0.012f, 0.974f, 0.005f, -0.008f, 0.005f, 0.996f};
    static const float ident[9] = {1, 0, 0, 0, 1, 0, 0, 0, 1};

    if (!gyro_bias || !gyro_axis || !gyro_rotation || !acce_bias || !acce_axis ||
        !acce_rotation || !mag_bias || !mag_axis || !mag_rotation)
        return OKRA_ERR_INVALID_PARAM;
    if (!is_device_open())
        return OKRA_ERR_DEVICE_NOT_FOUND;
    memcpy(gyro_bias, gb, sizeof gb);
    memcpy(acce_bias, ab, sizeof ab);
    memcpy(mag_bias, mb, sizeof mb);
    memcpy(gyro_axis, ga, sizeof ga);
    memcpy(acce_axis, aa, sizeof aa);
    memcpy(mag_axis, ma, sizeof ma);
    memcpy(gyro_rotation, ident, sizeof ident);
    memcpy(acce_rotation, ident, sizeof ident);
    memcpy(mag_rotation, ident, sizeof ident);
    return OKRA_OK;
}

/* Opening an already open channel succeeds without restarting the fusion start-up. */
EXPORT int OkraImu_OpenDataChannel(void)
{
    int r = OKRA_OK;
    pthread_mutex_lock(&lock);
    if (!device_open) {
        r = OKRA_ERR_DEVICE_NOT_FOUND;
    } else if (!channel_open) {
        channel_open = 1;
        channel_opened_at = now_s();
    }
    pthread_mutex_unlock(&lock);
    return r;
}

EXPORT void OkraImu_CloseDataChannel(void)
{
    pthread_mutex_lock(&lock);
    channel_open = 0;
    pthread_mutex_unlock(&lock);
}

/* Device orientation relative to the calibration reference: conj(ref) * current. */
EXPORT int OkraFusion_GetQuaternionUnity(float *w, float *x, float *y, float *z)
{
    if (!w || !x || !y || !z)
        return OKRA_ERR_INVALID_PARAM;
    quat q = {1, 0, 0, 0};
    int r;
    pthread_mutex_lock(&lock);
    if (!channel_open) {
        r = OKRA_ERR_CHANNEL_NOT_OPEN;
    } else if (initialising_locked()) {
        r = OKRA_INITIALISING;  /* no estimate yet: identity */
    } else {
        r = OKRA_OK;
        q = qmul(qconj(ref_q), device_q);
    }
    pthread_mutex_unlock(&lock);
    *w = q.w;
    *x = q.x;
    *y = q.y;
    *z = q.z;
    return r;
}

EXPORT void OkraFusion_Calibrate(void)
{
    pthread_mutex_lock(&lock);
    if (channel_open)
        ref_q = device_q;
    pthread_mutex_unlock(&lock);
}

EXPORT void OkraFusion_ResetCalibration(void)
{
    pthread_mutex_lock(&lock);
    ref_q = (quat){1, 0, 0, 0};
    pthread_mutex_unlock(&lock);
}

EXPORT int OkraFusion_IsInitialising(void)
{
    pthread_mutex_lock(&lock);
    int r = initialising_locked();
    pthread_mutex_unlock(&lock);
    return r;
}

EXPORT int OkraFusion_GetHidReadRate(void)
{
    pthread_mutex_lock(&lock);
    int r = channel_open ? HID_READ_RATE_HZ : 0;
    pthread_mutex_unlock(&lock);
    return r;
}

/* Stand-in only: sets the device's physical orientation (w, x, y, z), normalised.
 * A zero or non-finite quaternion is ignored. */
EXPORT void OkraStub_SetQuaternion(float w, float x, float y, float z)
{
    double n = sqrt((double)w * w + (double)x * x + (double)y * y + (double)z * z);
    if (!(n > 0) || !isfinite(n))
        return;
    pthread_mutex_lock(&lock);
    device_q = (quat){(float)(w / n), (float)(x / n), (float)(y / n), (float)(z / n)};
    pthread_mutex_unlock(&lock);
}
