/*
 * Stand-in for the fingerprint reader driver (dpfpdd), loaded as libdpfpdd.so in place of the
 * vendor's driver, which a real installation supplies. There is no reader here: the attached
 * readers are read from DPFPDD_READERS ("name=serial;name=serial"), and a capture waits for the
 * finger image named by DPFPDD_FINGER, an 8-bit binary PGM, lays it on a 357 x 392, 500 dpi sensor
 * and returns it as an ANSI/INCITS 381-2004 record. Only the members the bridge calls.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define DPFPDD_SUCCESS 0
#define DPFPDD_E_FAILURE -1
#define DPFPDD_E_INVALID_PARAMETER -2
#define DPFPDD_E_MORE_DATA -24
#define DPFPDD_E_TIMEOUT -51

#define MAX_READERS 16
#define SENSOR_WIDTH 357
#define SENSOR_HEIGHT 392
#define SENSOR_RES 500
#define HEADER_SIZE 50
#define RECORD_SIZE (HEADER_SIZE + SENSOR_WIDTH * SENSOR_HEIGHT)

typedef struct { unsigned int size; char name[64]; char sn[64]; } DPFPDD_DEV_INFO;
typedef struct { unsigned int size, image_fmt, image_proc, image_res; } DPFPDD_CAPTURE_PARAM;
typedef struct { unsigned int size, width, height, res, bpp; } DPFPDD_IMAGE_INFO;
typedef struct { unsigned int size; int success; int quality; DPFPDD_IMAGE_INFO info; } DPFPDD_CAPTURE_RESULT;

static DPFPDD_DEV_INFO readers[MAX_READERS];

/* Parses DPFPDD_READERS into readers[] and returns how many there are. */
static unsigned int load_readers(void)
{
    const char *env = getenv("DPFPDD_READERS");
    unsigned int count = 0;
    char buf[4096], *save = NULL, *pair;
    if (env == NULL) return 0;
    snprintf(buf, sizeof buf, "%s", env);
    for (pair = strtok_r(buf, ";", &save); pair != NULL && count < MAX_READERS; pair = strtok_r(NULL, ";", &save)) {
        char *eq = strchr(pair, '=');
        if (eq != NULL) *eq = '\0';
        memset(&readers[count], 0, sizeof readers[count]);
        snprintf(readers[count].name, sizeof readers[count].name, "%s", pair);
        snprintf(readers[count].sn, sizeof readers[count].sn, "%s", eq != NULL ? eq + 1 : "");
        count++;
    }
    return count;
}

int dpfpdd_init(void) { return DPFPDD_SUCCESS; }

int dpfpdd_exit(void) { return DPFPDD_SUCCESS; }

int dpfpdd_query_devices(DPFPDD_DEV_INFO *dev_infos, unsigned int *dev_cnt)
{
    unsigned int count = load_readers(), i;
    if (count == 0) {
        *dev_cnt = 0;
        return DPFPDD_SUCCESS;
    }
    if (dev_infos == NULL || *dev_cnt < count) {
        *dev_cnt = count;
        return DPFPDD_E_MORE_DATA;
    }
    for (i = 0; i < count; i++)
        if (dev_infos[i].size != sizeof(DPFPDD_DEV_INFO)) return DPFPDD_E_INVALID_PARAMETER;
    for (i = 0; i < count; i++) {
        memcpy(dev_infos[i].name, readers[i].name, sizeof readers[i].name);
        memcpy(dev_infos[i].sn, readers[i].sn, sizeof readers[i].sn);
    }
    *dev_cnt = count;
    return DPFPDD_SUCCESS;
}

/* The handle is the reader's position in DPFPDD_READERS, counted from 1. */
int dpfpdd_open(const char *device_name, void **device_handle)
{
    unsigned int count = load_readers(), i;
    for (i = 0; i < count; i++) {
        if (device_name != NULL && strcmp(readers[i].name, device_name) == 0) {
            *device_handle = (void *)(size_t)(i + 1);
            return DPFPDD_SUCCESS;
        }
    }
    return DPFPDD_E_FAILURE;
}

int dpfpdd_close(void *device_handle) { return DPFPDD_SUCCESS; }

int dpfpdd_get_device_status(void *device_handle, unsigned int *status)
{
    *status = 0; /* ready */
    return DPFPDD_SUCCESS;
}

/* Reads one PGM header number, skipping whitespace and comments. */
static int pgm_number(FILE *f)
{
    int c = fgetc(f), n = 0;
    while (c == '#' || c == ' ' || c == '\t' || c == '\r' || c == '\n') {
        if (c == '#') while (c != '\n' && c != EOF) c = fgetc(f);
        c = fgetc(f);
    }
    if (c < '0' || c > '9') return -1;
    while (c >= '0' && c <= '9') { n = n * 10 + (c - '0'); c = fgetc(f); }
    return n; /* the single whitespace after the number has been read */
}

/* Lays the PGM at its top-left onto the sensor's pixels, cropped, the rest white. */
static int read_finger(FILE *f, unsigned char *pixels)
{
    int width, height, maxval, x, y;
    memset(pixels, 255, SENSOR_WIDTH * SENSOR_HEIGHT);
    if (fgetc(f) != 'P' || fgetc(f) != '5') return DPFPDD_E_FAILURE;
    width = pgm_number(f);
    height = pgm_number(f);
    maxval = pgm_number(f);
    if (width <= 0 || height <= 0 || maxval != 255) return DPFPDD_E_FAILURE;
    for (y = 0; y < height; y++) {
        for (x = 0; x < width; x++) {
            int c = fgetc(f);
            if (c == EOF) return DPFPDD_E_FAILURE;
            if (x < SENSOR_WIDTH && y < SENSOR_HEIGHT) pixels[y * SENSOR_WIDTH + x] = (unsigned char)c;
        }
    }
    return DPFPDD_SUCCESS;
}

static void put_be(unsigned char *p, unsigned long value, int bytes)
{
    while (bytes-- > 0) { p[bytes] = (unsigned char)(value & 0xff); value >>= 8; }
}

/* ANSI/INCITS 381-2004: 36-byte general header and 14-byte finger image header. */
static void write_header(unsigned char *r)
{
    memset(r, 0, HEADER_SIZE);
    memcpy(r, "FIR\0" "010\0", 8);
    put_be(r + 8, RECORD_SIZE, 6);
    r[22] = 1;                      /* number of fingers */
    r[23] = 1;                      /* scale units: pixels per inch */
    put_be(r + 24, SENSOR_RES, 2);  /* scan resolution h, v */
    put_be(r + 26, SENSOR_RES, 2);
    put_be(r + 28, SENSOR_RES, 2);  /* image resolution h, v */
    put_be(r + 30, SENSOR_RES, 2);
    r[32] = 8;                      /* pixel depth */
    put_be(r + 36, 14 + SENSOR_WIDTH * SENSOR_HEIGHT, 4);
    r[41] = 1;                      /* count of views */
    r[42] = 1;                      /* view number */
    put_be(r + 45, SENSOR_WIDTH, 2);
    put_be(r + 47, SENSOR_HEIGHT, 2);
}

int dpfpdd_capture(void *device_handle, unsigned int priority, int timeout, DPFPDD_CAPTURE_PARAM *capture_param,
                   DPFPDD_CAPTURE_RESULT *capture_result, unsigned int *image_size, unsigned char *image_data)
{
    const char *path = getenv("DPFPDD_FINGER");
    struct timespec start, now;
    FILE *f = NULL;
    int result;
    if (image_data == NULL || *image_size < RECORD_SIZE) {
        *image_size = RECORD_SIZE;
        return DPFPDD_E_MORE_DATA;
    }
    clock_gettime(CLOCK_MONOTONIC, &start);
    while (path == NULL || (f = fopen(path, "rb")) == NULL) {
        clock_gettime(CLOCK_MONOTONIC, &now);
        if ((now.tv_sec - start.tv_sec) * 1000 + (now.tv_nsec - start.tv_nsec) / 1000000 >= timeout)
            return DPFPDD_E_TIMEOUT;
        usleep(20000);
    }
    result = read_finger(f, image_data + HEADER_SIZE);
    fclose(f);
    if (result != DPFPDD_SUCCESS) return result;
    write_header(image_data);
    *image_size = RECORD_SIZE;
    capture_result->success = 1;
    capture_result->quality = 0;
    capture_result->info.width = SENSOR_WIDTH;
    capture_result->info.height = SENSOR_HEIGHT;
    capture_result->info.res = SENSOR_RES;
    capture_result->info.bpp = 8;
    return DPFPDD_SUCCESS;
}
