/*
 * Stand-in for the fingerprint template library (dpfj), loaded as libdpfj.so in place of the
 * vendor's library, which a real installation supplies. dpfj_create_fmd_from_fid finds the
 * minutiae of an ANSI/INCITS 381-2004 image (ridges are the pixels darker than the mean, thinned
 * with Zhang-Suen; crossing number 1 is a ridge ending, 3 a bifurcation) and writes them as an
 * ANSI/INCITS 378-2004 template. dpfj_compare pairs minutiae of the same type within 4 pixels and
 * scores the unpaired share; it searches no shift or rotation, so a finger matches itself only
 * when laid the same way. Only the members the bridge calls.
 */
#include <stdlib.h>
#include <string.h>

#define DPFJ_SUCCESS 0
#define DPFJ_E_INVALID_PARAMETER -2
#define DPFJ_E_MORE_DATA -24
#define DPFJ_FORMAT_ANSI 1 /* ANSI 381-2004 images, ANSI 378-2004 templates */
#define DPFJ_PROBABILITY_ONE 0x7fffffff

#define FID_HEADER_SIZE 50
#define FMD_HEADER_SIZE 30 /* 26-byte record header and 4-byte finger view header */
#define MAX_MINUTIAE 255
#define BORDER 8
#define MATCH_DISTANCE 4

static unsigned int get_be(const unsigned char *p, int bytes)
{
    unsigned int value = 0;
    while (bytes-- > 0) value = (value << 8) | *p++;
    return value;
}

static void put_be(unsigned char *p, unsigned int value, int bytes)
{
    while (bytes-- > 0) { p[bytes] = (unsigned char)(value & 0xff); value >>= 8; }
}

/* The 8 neighbours clockwise from north; outside the image counts as background. */
static void neighbours(const unsigned char *img, int w, int h, int x, int y, int p[8])
{
    static const int dx[8] = { 0, 1, 1, 1, 0, -1, -1, -1 }, dy[8] = { -1, -1, 0, 1, 1, 1, 0, -1 };
    int i;
    for (i = 0; i < 8; i++) {
        int nx = x + dx[i], ny = y + dy[i];
        p[i] = nx >= 0 && ny >= 0 && nx < w && ny < h && img[ny * w + nx];
    }
}

/* Background-to-ridge steps around the pixel: the crossing number. */
static int transitions(const int p[8])
{
    int i, n = 0;
    for (i = 0; i < 8; i++) n += !p[i] && p[(i + 1) % 8];
    return n;
}

static void thin(unsigned char *img, int w, int h)
{
    unsigned char *marks = malloc((size_t)w * h);
    int changed = 1, step, x, y, i, p[8];
    while (changed) {
        changed = 0;
        for (step = 0; step < 2; step++) {
            memset(marks, 0, (size_t)w * h);
            for (y = 0; y < h; y++) {
                for (x = 0; x < w; x++) {
                    int count = 0;
                    if (!img[y * w + x]) continue;
                    neighbours(img, w, h, x, y, p);
                    for (i = 0; i < 8; i++) count += p[i];
                    if (count < 2 || count > 6 || transitions(p) != 1) continue;
                    if (step == 0 ? (p[0] && p[2] && p[4]) || (p[2] && p[4] && p[6])
                                  : (p[0] && p[2] && p[6]) || (p[0] && p[4] && p[6])) continue;
                    marks[y * w + x] = 1;
                }
            }
            for (i = 0; i < w * h; i++) {
                if (marks[i]) { img[i] = 0; changed = 1; }
            }
        }
    }
    free(marks);
}

int dpfj_create_fmd_from_fid(int fid_format, const unsigned char *fid, int fid_size,
                             int fmd_format, unsigned char *fmd, int *fmd_size)
{
    int w, h, x, y, n = 0, size, p[8];
    unsigned int xres, yres;
    unsigned long long sum = 0;
    const unsigned char *pixels;
    unsigned char *ridge, minutiae[MAX_MINUTIAE][6];
    if (fid_format != DPFJ_FORMAT_ANSI || fmd_format != DPFJ_FORMAT_ANSI || fid == NULL || fmd_size == NULL
        || fid_size < FID_HEADER_SIZE || memcmp(fid, "FIR\0", 4) != 0)
        return DPFJ_E_INVALID_PARAMETER;
    w = (int)get_be(fid + 45, 2);
    h = (int)get_be(fid + 47, 2);
    if (w == 0 || h == 0 || fid_size < FID_HEADER_SIZE + w * h) return DPFJ_E_INVALID_PARAMETER;
    pixels = fid + FID_HEADER_SIZE;

    ridge = malloc((size_t)w * h);
    for (x = 0; x < w * h; x++) sum += pixels[x];
    for (x = 0; x < w * h; x++) ridge[x] = (unsigned long long)pixels[x] * w * h < sum;
    thin(ridge, w, h);
    for (y = BORDER; y < h - BORDER && n < MAX_MINUTIAE; y++) {
        for (x = BORDER; x < w - BORDER && n < MAX_MINUTIAE; x++) {
            int type;
            if (!ridge[y * w + x]) continue;
            neighbours(ridge, w, h, x, y, p);
            type = transitions(p);
            if (type != 1 && type != 3) continue;
            put_be(minutiae[n], (type == 1 ? 1u : 2u) << 14 | (unsigned int)x, 2);
            put_be(minutiae[n] + 2, (unsigned int)y, 2);
            minutiae[n][4] = 0; /* angle: none computed */
            minutiae[n][5] = 0; /* quality: none computed */
            n++;
        }
    }
    free(ridge);

    size = FMD_HEADER_SIZE + 6 * n + 2;
    if (fmd == NULL || *fmd_size < size) {
        *fmd_size = size;
        return DPFJ_E_MORE_DATA;
    }
    xres = get_be(fid + 28, 2);
    yres = get_be(fid + 30, 2);
    if (fid[23] == 1) { /* pixels per inch to pixels per cm */
        xres = (xres * 100 + 127) / 254;
        yres = (yres * 100 + 127) / 254;
    }
    memset(fmd, 0, size);
    memcpy(fmd, "FMR\0" " 20\0", 8);
    put_be(fmd + 8, (unsigned int)size, 2);
    put_be(fmd + 16, (unsigned int)w, 2);
    put_be(fmd + 18, (unsigned int)h, 2);
    put_be(fmd + 20, xres, 2);
    put_be(fmd + 22, yres, 2);
    fmd[24] = 1;                  /* number of finger views */
    fmd[26] = fid[40];            /* finger position */
    fmd[27] = fid[44] & 0x0f;     /* view number 0, impression type */
    fmd[29] = (unsigned char)n;
    memcpy(fmd + FMD_HEADER_SIZE, minutiae, 6 * (size_t)n); /* extended data length 0 follows */
    *fmd_size = size;
    return DPFJ_SUCCESS;
}

/* The number of minutiae in a valid ANSI 378 record, else -1. */
static int minutiae_count(int format, const unsigned char *fmd, int size, int view_idx)
{
    int length;
    if (format != DPFJ_FORMAT_ANSI || fmd == NULL || view_idx != 0 || size < FMD_HEADER_SIZE + 2
        || memcmp(fmd, "FMR\0", 4) != 0 || fmd[24] < 1)
        return -1;
    length = FMD_HEADER_SIZE + 6 * fmd[29] + 2;
    if ((int)get_be(fmd + 8, 2) != length || size < length) return -1;
    return fmd[29];
}

/* How many minutiae of a have one of the same type within MATCH_DISTANCE in b. */
static int paired(const unsigned char *a, int na, const unsigned char *b, int nb)
{
    int i, j, count = 0;
    for (i = 0; i < na; i++) {
        const unsigned char *m = a + FMD_HEADER_SIZE + 6 * i;
        for (j = 0; j < nb; j++) {
            const unsigned char *o = b + FMD_HEADER_SIZE + 6 * j;
            int dx = (int)(get_be(m, 2) & 0x3fff) - (int)(get_be(o, 2) & 0x3fff);
            int dy = (int)(get_be(m + 2, 2) & 0x3fff) - (int)(get_be(o + 2, 2) & 0x3fff);
            if ((m[0] >> 6) == (o[0] >> 6) && dx * dx + dy * dy <= MATCH_DISTANCE * MATCH_DISTANCE) {
                count++;
                break;
            }
        }
    }
    return count;
}

int dpfj_compare(int fmd_format1, const unsigned char *fmd1, int fmd1_size, int fmd1_view_idx,
                 int fmd_format2, const unsigned char *fmd2, int fmd2_size, int fmd2_view_idx,
                 int *match_score)
{
    int n1 = minutiae_count(fmd_format1, fmd1, fmd1_size, fmd1_view_idx);
    int n2 = minutiae_count(fmd_format2, fmd2, fmd2_size, fmd2_view_idx);
    int unpaired;
    if (n1 < 0 || n2 < 0 || match_score == NULL) return DPFJ_E_INVALID_PARAMETER;
    if (n1 + n2 == 0) {
        *match_score = DPFJ_PROBABILITY_ONE;
        return DPFJ_SUCCESS;
    }
    unpaired = (n1 - paired(fmd1, n1, fmd2, n2)) + (n2 - paired(fmd2, n2, fmd1, n1));
    *match_score = (int)((long long)DPFJ_PROBABILITY_ONE * unpaired / (n1 + n2));
    return DPFJ_SUCCESS;
}
