/*
 * Stand-in for dpfpdd, the fingerprint reader driver that DPUruNet calls (dpfpdd.dll).
 * It exports what src/NativeMethods.cs imports from dpfpdd.dll, with the same layouts.
 *
 * Tracing: DPFPDD_TRACE names a file; dpfpdd_trace_start keeps the tracer's name in a context,
 * and each trace call appends one line "name: text" to that file. Unset, nothing is written.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include "native.h"

static pthread_mutex_t trace_lock = PTHREAD_MUTEX_INITIALIZER;

typedef struct { char *name; } trace_ctx;

void dpfpdd_trace_start(const char *description, trace_ctx **context)
{
    trace_ctx *ctx = NULL;
    if (getenv("DPFPDD_TRACE") != NULL && (ctx = malloc(sizeof *ctx)) != NULL)
        ctx->name = strdup(description != NULL ? description : "");
    *context = ctx;
}

void dpfpdd_trace_dispose(trace_ctx *context)
{
    if (context == NULL)
        return;
    free(context->name);
    free(context);
}

/* Appends "name: text" and, when has_code is set, the label and the code in hex. */
static void trace_line(trace_ctx *context, const char *text, const char *label, int has_code, int32_t code)
{
    const char *path = getenv("DPFPDD_TRACE");
    FILE *f;
    if (context == NULL || path == NULL)
        return;
    pthread_mutex_lock(&trace_lock);
    if ((f = fopen(path, "a")) != NULL) {
        fprintf(f, "%s: %s", context->name, text != NULL ? text : "");
        if (has_code)
            fprintf(f, " %s 0x%08X", label, (uint32_t)code);
        fputc('\n', f);
        fclose(f);
    }
    pthread_mutex_unlock(&trace_lock);
}

void dpfpdd_trace(trace_ctx *context, const char *description)
{
    trace_line(context, description, NULL, 0, 0);
}

void dpfpdd_trace_result(trace_ctx *context, const char *description, int32_t result)
{
    trace_line(context, description, "result", 1, result);
}

void dpfpdd_trace_error(trace_ctx *context, const char *description, int32_t error)
{
    trace_line(context, description, "error", 1, error);
}

/*
 * Readers: DPFPDD_FINGERS is a ':'-separated list of 8-bit binary PGM files, one reader per entry.
 * A reader's finger is whatever image lies at its path at that moment; no file means no finger.
 * The sensor has a fixed size at 500 dpi; the image is placed at its centre on white, cropped
 * where larger.
 */
#define QUALITY_GOOD 0
#define QUALITY_TIMED_OUT 1
#define QUALITY_CANCELED 2
#define QUALITY_NO_FINGER 4
#define STATUS_READY 0
#define STATUS_BUSY 1
#define LED_AUTO 1
#define LED_CLIENT 2
#define LED_ALL ((int32_t)0xFFFFFFFF)

#define SENSOR_WIDTH 320
#define SENSOR_HEIGHT 360
#define SENSOR_DPI 500
#define MAX_READERS 16
#define POLL_MS 20

typedef struct { int32_t major, minor, maintenance; } DPFPDD_VER_INFO;
typedef struct { DPFPDD_VER_INFO hw_ver, fw_ver; int32_t bcd_rev; } DPFPDD_HW_VERSION;
typedef struct { uint16_t vendor_id, product_id; } DPFPDD_HW_ID;
typedef struct { char vendor_name[128], product_name[128], serial_num[128]; } DPFPDD_HW_DESCR;
typedef struct {
    int32_t size;
    char name[1024];
    DPFPDD_HW_DESCR descr;
    DPFPDD_HW_ID id;
    DPFPDD_HW_VERSION ver;
    int32_t modality, technology;
} DPFPDD_DEV_INFO;
typedef struct {
    int32_t size, can_capture_image, can_stream_image, can_extract_features, can_match, can_identify,
        has_fp_storage, indicator_type, has_pwr_mgmt, has_calibration, piv_compliant, resolution_cnt;
    int32_t resolutions[10];
} DPFPDD_DEV_CAPS;
typedef struct { int32_t size, status, finger_detected; char data[1]; } DPFPDD_DEV_STATUS;
typedef struct { int32_t size, image_fmt, image_proc, image_res; } DPFPDD_CAPTURE_PARAM;
typedef struct { int32_t size, width, height, res, bpp; } DPFPDD_IMAGE_INFO;
typedef struct { int32_t size, success, quality, score; DPFPDD_IMAGE_INFO info; } DPFPDD_CAPTURE_RESULT;
typedef struct {
    int32_t size, error;
    DPFPDD_CAPTURE_PARAM parms;
    DPFPDD_CAPTURE_RESULT result;
    int32_t image_size;
    unsigned char *image_data;
} DPFPDD_CAPTURE_CALLBACK_DATA_0;
typedef void (*capture_callback)(void *context, int32_t reserved, int32_t data_size, DPFPDD_CAPTURE_CALLBACK_DATA_0 *data);

static const int32_t leds[] = { 0x01, 0x04, 0x08, 0x10 };
#define LED_COUNT 4

typedef struct {
    int reader;
    int pending, cancel, streaming;
    int users;              /* threads inside a capture on this handle; close waits for them */
    int led_mode[LED_COUNT], led_on[LED_COUNT];
} handle;

/* One lock guards all reader state; one condition wakes waiting captures and closes. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static handle *open_handles[MAX_READERS];

/* Copies the path of reader index into path; returns the number of readers. */
static int finger_path(int index, char *path, size_t cap)
{
    const char *list = getenv("DPFPDD_FINGERS");
    int count = 0;
    if (list == NULL || *list == '\0')
        return 0;
    for (const char *p = list; count < MAX_READERS; count++) {
        const char *end = strchr(p, ':');
        size_t len = end != NULL ? (size_t)(end - p) : strlen(p);
        if (count == index && path != NULL) {
            if (len >= cap)
                len = cap - 1;
            memcpy(path, p, len);
            path[len] = '\0';
        }
        if (end == NULL)
            return count + 1;
        p = end + 1;
    }
    return count;
}

static void reader_name(int index, char *name, size_t cap)
{
    snprintf(name, cap, "Stand-in Reader %d", index + 1);
}

static int finger_present(int index)
{
    char path[4096];
    finger_path(index, path, sizeof path);
    return access(path, F_OK) == 0;
}

/* Reads a binary PGM into the white sensor frame, centred; 0 on success. */
static int read_frame(int index, unsigned char *frame)
{
    char path[4096];
    int w, h, maxval, c;
    FILE *f;
    memset(frame, 255, SENSOR_WIDTH * SENSOR_HEIGHT);
    finger_path(index, path, sizeof path);
    if ((f = fopen(path, "rb")) == NULL)
        return -1;
    int ok = fscanf(f, "P5 %d %d %d", &w, &h, &maxval) == 3 && w > 0 && h > 0 && maxval > 0 && maxval < 256;
    while (ok && (c = fgetc(f)) != EOF && c != '\n' && c != ' ' && c != '\t' && c != '\r')
        ;
    unsigned char *pixels = ok ? malloc((size_t)w * h) : NULL;
    ok = pixels != NULL && fread(pixels, 1, (size_t)w * h, f) == (size_t)w * h;
    fclose(f);
    if (ok) {
        int ox = (SENSOR_WIDTH - w) / 2, oy = (SENSOR_HEIGHT - h) / 2;
        for (int y = 0; y < SENSOR_HEIGHT; y++)
            for (int x = 0; x < SENSOR_WIDTH; x++)
                if (y - oy >= 0 && y - oy < h && x - ox >= 0 && x - ox < w)
                    frame[y * SENSOR_WIDTH + x] = (unsigned char)(pixels[(y - oy) * w + (x - ox)] * 255 / maxval);
    }
    free(pixels);
    return ok ? 0 : -1;
}

/* Share (0-100) of the frame's 16x16 blocks whose pixels span more than a quarter of the range. */
static int frame_score(const unsigned char *frame)
{
    int blocks = 0, marked = 0;
    for (int by = 0; by + 16 <= SENSOR_HEIGHT; by += 16)
        for (int bx = 0; bx + 16 <= SENSOR_WIDTH; bx += 16, blocks++) {
            int lo = 255, hi = 0;
            for (int y = by; y < by + 16; y++)
                for (int x = bx; x < bx + 16; x++) {
                    int v = frame[y * SENSOR_WIDTH + x];
                    lo = v < lo ? v : lo;
                    hi = v > hi ? v : hi;
                }
            marked += hi - lo > 64;
        }
    return marked * 100 / blocks;
}

static int32_t record_size(int32_t format)
{
    return (format == FID_ANSI ? 36 : 32) + 14 + SENSOR_WIDTH * SENSOR_HEIGHT;
}

/* Writes an ANSI 381 or ISO 19794-4 image record with one view of the frame. */
static void write_record(int32_t format, const unsigned char *frame, int score, unsigned char *out)
{
    int32_t size = record_size(format);
    int o = format == FID_ANSI ? 4 : 0;
    unsigned char *v;
    memset(out, 0, size);
    memcpy(out, "FIR\0" "010\0", 8);
    put(out + 8, (uint32_t)size, 6);
    put(out + 16 + o, 31, 2);                  /* acquisition level */
    out[18 + o] = 1;                            /* finger count */
    out[19 + o] = 1;                            /* scale units: pixels per inch */
    put(out + 20 + o, SENSOR_DPI, 2);
    put(out + 22 + o, SENSOR_DPI, 2);
    put(out + 24 + o, SENSOR_DPI, 2);
    put(out + 26 + o, SENSOR_DPI, 2);
    out[28 + o] = 8;                            /* bits per pixel; compression 0 */
    v = out + 32 + o;
    put(v, 14 + SENSOR_WIDTH * SENSOR_HEIGHT, 4);
    v[5] = 1;                                   /* view count */
    v[6] = 1;                                   /* view number */
    v[7] = (unsigned char)score;
    put(v + 9, SENSOR_WIDTH, 2);
    put(v + 11, SENSOR_HEIGHT, 2);
    memcpy(v + 14, frame, SENSOR_WIDTH * SENSOR_HEIGHT);
}

static void fill_result(DPFPDD_CAPTURE_RESULT *result, int success, int quality, int score)
{
    result->size = sizeof *result;
    result->success = success;
    result->quality = quality;
    result->score = score;
    result->info.size = sizeof result->info;
    result->info.width = SENSOR_WIDTH;
    result->info.height = SENSOR_HEIGHT;
    result->info.res = SENSOR_DPI;
    result->info.bpp = 8;
}

/* The open handle h, or NULL; called with the lock held. */
static handle *find(void *dev)
{
    for (int i = 0; i < MAX_READERS; i++)
        if (dev != NULL && open_handles[i] == dev)
            return open_handles[i];
    return NULL;
}

static int valid_parms(const DPFPDD_CAPTURE_PARAM *parms)
{
    return parms != NULL && (parms->image_fmt == FID_ANSI || parms->image_fmt == FID_ISO) && parms->image_res == SENSOR_DPI;
}

static void begin_capture(handle *h)
{
    h->pending = 1;
    h->users++;
}

/*
 * Writes the reader's frame now, the finger's image or white without one, as a record to out
 * and fills result. DP_DEVICE_FAILURE when the finger's image cannot be read.
 */
static int32_t take_frame(handle *h, int32_t format, int finger, DPFPDD_CAPTURE_RESULT *result, unsigned char *out)
{
    unsigned char *frame = malloc(SENSOR_WIDTH * SENSOR_HEIGHT);
    int32_t rc = DP_SUCCESS;
    if (frame == NULL) {
        rc = DP_FAILURE;
    } else if (finger && read_frame(h->reader, frame) != 0) {
        rc = DP_DEVICE_FAILURE;
    } else {
        if (!finger)
            memset(frame, 255, SENSOR_WIDTH * SENSOR_HEIGHT);
        int score = finger ? frame_score(frame) : 0;
        write_record(format, frame, score, out);
        fill_result(result, finger, finger ? QUALITY_GOOD : QUALITY_NO_FINGER, score);
    }
    free(frame);
    return rc;
}

/*
 * Waits, with the lock held, until the reader's finger is present, the timeout (ms, -1 forever)
 * passes or a cancel comes, then fills result and, with a finger, the record in out. The caller
 * has marked the capture pending (begin_capture); this ends it.
 * Returns DP_SUCCESS, or take_frame's failure.
 */
static int32_t wait_finger(handle *h, int32_t format, int32_t timeout, DPFPDD_CAPTURE_RESULT *result, unsigned char *out)
{
    struct timespec start, now;
    int32_t rc = DP_SUCCESS;
    clock_gettime(CLOCK_REALTIME, &start);
    for (;;) {
        if (h->cancel) {
            fill_result(result, 0, QUALITY_CANCELED, 0);
            break;
        }
        if (finger_present(h->reader)) {
            rc = take_frame(h, format, 1, result, out);
            break;
        }
        clock_gettime(CLOCK_REALTIME, &now);
        long elapsed = (now.tv_sec - start.tv_sec) * 1000 + (now.tv_nsec - start.tv_nsec) / 1000000;
        if (timeout >= 0 && elapsed >= timeout) {
            fill_result(result, 0, QUALITY_TIMED_OUT, 0);
            break;
        }
        struct timespec until = now;
        until.tv_nsec += POLL_MS * 1000000L;
        if (until.tv_nsec >= 1000000000L) {
            until.tv_sec++;
            until.tv_nsec -= 1000000000L;
        }
        pthread_cond_timedwait(&changed, &lock, &until);
    }
    h->pending = 0;
    h->cancel = 0;
    h->users--;
    pthread_cond_broadcast(&changed);
    return rc;
}

/* The stand-in keeps no library-wide state to set up or tear down. */
int32_t dpfpdd_init(void)
{
    return DP_SUCCESS;
}

int32_t dpfpdd_exit(void)
{
    return DP_SUCCESS;
}

int32_t dpfpdd_query_devices(int32_t *count, DPFPDD_DEV_INFO *infos)
{
    int n = finger_path(-1, NULL, 0);
    if (count == NULL)
        return DP_INVALID_PARAMETER;
    if (*count < n || (n > 0 && infos == NULL)) {
        *count = n;
        return DP_MORE_DATA;
    }
    for (int i = 0; i < n; i++) {
        DPFPDD_DEV_INFO *d = &infos[i];
        memset(d, 0, sizeof *d);
        d->size = sizeof *d;
        reader_name(i, d->name, sizeof d->name);
        snprintf(d->descr.vendor_name, sizeof d->descr.vendor_name, "Stand-in Vendor");
        snprintf(d->descr.product_name, sizeof d->descr.product_name, "Stand-in Area Reader");
        snprintf(d->descr.serial_num, sizeof d->descr.serial_num, "STUB-%04d", i + 1);
        d->id.vendor_id = 0x7E57;
        d->id.product_id = 0x0001;
        d->ver.hw_ver = (DPFPDD_VER_INFO){ 1, 0, 0 };
        d->ver.fw_ver = (DPFPDD_VER_INFO){ 2, 1, 3 };
        d->modality = 2;                        /* area */
        d->technology = 1;                      /* optical */
    }
    *count = n;
    return DP_SUCCESS;
}

int32_t dpfpdd_open_ext(const char *name, int32_t priority, void **dev)
{
    char candidate[64];
    int n = finger_path(-1, NULL, 0), index = -1;
    (void)priority;
    if (name == NULL || dev == NULL)
        return DP_INVALID_PARAMETER;
    for (int i = 0; i < n && index < 0; i++) {
        reader_name(i, candidate, sizeof candidate);
        if (strcmp(candidate, name) == 0)
            index = i;
    }
    if (index < 0)
        return DP_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    if (open_handles[index] != NULL) {
        pthread_mutex_unlock(&lock);
        return DP_DEVICE_BUSY;
    }
    handle *h = calloc(1, sizeof *h);
    if (h == NULL) {
        pthread_mutex_unlock(&lock);
        return DP_FAILURE;
    }
    h->reader = index;
    for (int i = 0; i < LED_COUNT; i++)
        h->led_mode[i] = LED_AUTO;
    open_handles[index] = h;
    *dev = h;
    pthread_mutex_unlock(&lock);
    return DP_SUCCESS;
}

int32_t dpfpdd_close(void *dev)
{
    pthread_mutex_lock(&lock);
    handle *h = find(dev);
    if (h == NULL) {
        pthread_mutex_unlock(&lock);
        return DP_INVALID_DEVICE;
    }
    open_handles[h->reader] = NULL;
    h->streaming = 0;
    while (h->users > 0) {
        h->cancel = h->pending;
        pthread_cond_broadcast(&changed);
        pthread_cond_wait(&changed, &lock);
    }
    free(h);
    pthread_mutex_unlock(&lock);
    return DP_SUCCESS;
}

int32_t dpfpdd_get_device_capabilities(void *dev, DPFPDD_DEV_CAPS *caps)
{
    pthread_mutex_lock(&lock);
    handle *h = find(dev);
    pthread_mutex_unlock(&lock);
    if (h == NULL)
        return DP_INVALID_DEVICE;
    if (caps == NULL)
        return DP_INVALID_PARAMETER;
    memset(caps, 0, sizeof *caps);
    caps->size = sizeof *caps;
    caps->can_capture_image = 1;
    caps->can_stream_image = 1;
    caps->has_calibration = 1;
    for (int i = 0; i < LED_COUNT; i++)
        caps->indicator_type |= leds[i];
    caps->resolution_cnt = 1;
    caps->resolutions[0] = SENSOR_DPI;
    return DP_SUCCESS;
}

/* Checks the handle, parameters and buffer size of a capture; with the lock held. */
static int32_t check_capture(handle *h, const DPFPDD_CAPTURE_PARAM *parms, int32_t *size, const unsigned char *data)
{
    if (h == NULL)
        return DP_INVALID_DEVICE;
    if (!valid_parms(parms) || size == NULL)
        return DP_INVALID_PARAMETER;
    if (data == NULL || *size < record_size(parms->image_fmt)) {
        *size = record_size(parms->image_fmt);
        return DP_MORE_DATA;
    }
    return DP_SUCCESS;
}

int32_t dpfpdd_capture(void *dev, DPFPDD_CAPTURE_PARAM *parms, int32_t timeout, DPFPDD_CAPTURE_RESULT *result, int32_t *size, unsigned char *data)
{
    pthread_mutex_lock(&lock);
    handle *h = find(dev);
    int32_t rc = check_capture(h, parms, size, data);
    if (rc == DP_SUCCESS && (result == NULL || timeout < -1))
        rc = DP_INVALID_PARAMETER;
    else if (rc == DP_SUCCESS && h->pending)
        rc = DP_DEVICE_BUSY;
    if (rc == DP_SUCCESS) {
        begin_capture(h);
        rc = wait_finger(h, parms->image_fmt, timeout, result, data);
        if (rc == DP_SUCCESS && result->success)
            *size = record_size(parms->image_fmt);
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

typedef struct {
    handle *h;
    DPFPDD_CAPTURE_PARAM parms;
    void *context;
    capture_callback callback;
    unsigned char *image;
} async_capture;

static void *async_thread(void *arg)
{
    async_capture *a = arg;
    DPFPDD_CAPTURE_CALLBACK_DATA_0 data;
    unsigned char *image = a->image;
    int32_t size = record_size(a->parms.image_fmt);
    memset(&data, 0, sizeof data);
    pthread_mutex_lock(&lock);
    data.error = wait_finger(a->h, a->parms.image_fmt, -1, &data.result, image);
    pthread_mutex_unlock(&lock);
    /* The handle may be closed from here on; the callback gets only this thread's copies. */
    data.size = sizeof data;
    data.parms = a->parms;
    data.image_size = data.result.success ? size : 0;
    data.image_data = data.result.success ? image : NULL;
    a->callback(a->context, 0, sizeof data, &data);
    free(image);
    free(a);
    return NULL;
}

int32_t dpfpdd_capture_async(void *dev, DPFPDD_CAPTURE_PARAM *parms, void *context, capture_callback callback)
{
    pthread_t thread;
    pthread_mutex_lock(&lock);
    handle *h = find(dev);
    int32_t rc = h == NULL ? DP_INVALID_DEVICE : !valid_parms(parms) || callback == NULL ? DP_INVALID_PARAMETER
        : h->pending ? DP_DEVICE_BUSY : DP_SUCCESS;
    async_capture *a = rc == DP_SUCCESS ? malloc(sizeof *a) : NULL;
    unsigned char *image = a != NULL ? malloc(record_size(parms->image_fmt)) : NULL;
    if (rc == DP_SUCCESS && image == NULL) {
        free(a);
        rc = DP_FAILURE;
    }
    if (rc == DP_SUCCESS) {
        *a = (async_capture){ h, *parms, context, callback, image };
        /* Pending from now on, so a second capture is refused before the thread runs. */
        begin_capture(h);
        if (pthread_create(&thread, NULL, async_thread, a) != 0) {
            free(image);
            free(a);
            h->pending = 0;
            h->users--;
            rc = DP_FAILURE;
        } else {
            pthread_detach(thread);
        }
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

int32_t dpfpdd_cancel(void *dev)
{
    pthread_mutex_lock(&lock);
    handle *h = find(dev);
    if (h != NULL && h->pending) {
        h->cancel = 1;
        pthread_cond_broadcast(&changed);
    }
    pthread_mutex_unlock(&lock);
    return h == NULL ? DP_INVALID_DEVICE : DP_SUCCESS;
}

static int32_t set_streaming(void *dev, int on)
{
    pthread_mutex_lock(&lock);
    handle *h = find(dev);
    if (h != NULL)
        h->streaming = on;
    pthread_mutex_unlock(&lock);
    return h == NULL ? DP_INVALID_DEVICE : DP_SUCCESS;
}

int32_t dpfpdd_start_stream(void *dev)
{
    return set_streaming(dev, 1);
}

int32_t dpfpdd_stop_stream(void *dev)
{
    return set_streaming(dev, 0);
}

int32_t dpfpdd_get_stream_image(void *dev, DPFPDD_CAPTURE_PARAM *parms, DPFPDD_CAPTURE_RESULT *result, int32_t *size, unsigned char *data)
{
    pthread_mutex_lock(&lock);
    handle *h = find(dev);
    int32_t rc = h != NULL && !h->streaming ? DP_FAILURE : check_capture(h, parms, size, data);
    if (rc == DP_SUCCESS && result == NULL)
        rc = DP_INVALID_PARAMETER;
    if (rc == DP_SUCCESS && (rc = take_frame(h, parms->image_fmt, finger_present(h->reader), result, data)) == DP_SUCCESS)
        *size = record_size(parms->image_fmt);
    pthread_mutex_unlock(&lock);
    return rc;
}

int32_t dpfpdd_get_device_status(void *dev, DPFPDD_DEV_STATUS *status)
{
    pthread_mutex_lock(&lock);
    handle *h = find(dev);
    if (h != NULL && status != NULL) {
        status->size = sizeof *status;
        status->status = h->pending ? STATUS_BUSY : STATUS_READY;
        status->finger_detected = finger_present(h->reader);
        status->data[0] = '\0';
    }
    pthread_mutex_unlock(&lock);
    return h == NULL ? DP_INVALID_DEVICE : status == NULL ? DP_INVALID_PARAMETER : DP_SUCCESS;
}

int32_t dpfpdd_calibrate(void *dev)
{
    pthread_mutex_lock(&lock);
    handle *h = find(dev);
    pthread_mutex_unlock(&lock);
    return h == NULL ? DP_INVALID_DEVICE : DP_SUCCESS;
}

int32_t dpfpdd_reset(void *dev)
{
    pthread_mutex_lock(&lock);
    handle *h = find(dev);
    if (h != NULL) {
        h->cancel = h->pending;
        h->streaming = 0;
        pthread_cond_broadcast(&changed);
    }
    pthread_mutex_unlock(&lock);
    return h == NULL ? DP_INVALID_DEVICE : DP_SUCCESS;
}

/* Index of an LED of the reader, LED_COUNT for all of them, -1 for none. */
static int led_index(int32_t id)
{
    if (id == LED_ALL)
        return LED_COUNT;
    for (int i = 0; i < LED_COUNT; i++)
        if (leds[i] == id)
            return i;
    return -1;
}

int32_t dpfpdd_led_config(void *dev, int32_t id, int32_t mode, void *reserved)
{
    int32_t rc = DP_SUCCESS;
    int led = led_index(id);
    (void)reserved;
    pthread_mutex_lock(&lock);
    handle *h = find(dev);
    if (h == NULL)
        rc = DP_INVALID_DEVICE;
    else if (led < 0 || (mode != LED_AUTO && mode != LED_CLIENT))
        rc = DP_INVALID_PARAMETER;
    else
        for (int i = 0; i < LED_COUNT; i++)
            if (led == LED_COUNT || led == i)
                h->led_mode[i] = mode;
    pthread_mutex_unlock(&lock);
    return rc;
}

int32_t dpfpdd_led_ctrl(void *dev, int32_t id, int32_t command)
{
    int32_t rc = DP_SUCCESS;
    int led = led_index(id);
    pthread_mutex_lock(&lock);
    handle *h = find(dev);
    if (h == NULL)
        rc = DP_INVALID_DEVICE;
    else if (led < 0 || (command != 0 && command != 1))
        rc = DP_INVALID_PARAMETER;
    /* An LED in AUTO mode belongs to the reader while a capture is pending. */
    for (int i = 0; rc == DP_SUCCESS && i < LED_COUNT; i++)
        if ((led == LED_COUNT || led == i) && h->pending && h->led_mode[i] == LED_AUTO)
            rc = DP_DEVICE_BUSY;
    for (int i = 0; rc == DP_SUCCESS && i < LED_COUNT; i++)
        if (led == LED_COUNT || led == i)
            h->led_on[i] = command;
    pthread_mutex_unlock(&lock);
    return rc;
}
