/*
 * Stand-in for dpfj, the fingerprint engine that DPUruNet calls (dpfj.dll). It exports what
 * src/NativeMethods.cs imports from dpfj.dll, with the same layouts. Every answer is computed
 * from the input: minutiae are found in the image (binarize, thin, crossing number), templates
 * are ANSI 378 / ISO 19794-2 records (the engine's own DP_REGISTRATION and DP_VERIFICATION
 * formats use the ANSI layout), and a compare aligns two minutia sets and turns the share that
 * pair up into a dissimilarity score.
 *
 * Compression: PNG is real PNG through libpng. WSQ is NOT the FBI/NIST WSQ codec, which is outside
 * what a stand-in does: COMPRESSION_WSQ_NIST gives the stand-in's own frame, a small header
 * (magic, width, height, dpi, quantization step) and the pixel values divided by the step,
 * deflated with zlib. Quality: NFIQ is the stand-in's own measure of ridge area and contrast on
 * the NFIQ scale, 1 (best) to 5 (worst), 0 for an image with no print.
 */
#include <math.h>
#include <png.h>
#include <stdlib.h>
#include <string.h>
#include <zlib.h>
#include "native.h"

#define FMD_DP_REGISTRATION 1
#define FMD_DP_VERIFICATION 2
#define FMD_ANSI 0x001B0001
#define FMD_ISO 0x01010001

#define PROBABILITY_ONE 0x7FFFFFFF
#define MATCH_THRESHOLD (PROBABILITY_ONE / 100000)
#define MAX_MINUTIAE 255
#define FEW_MINUTIAE 5
#define ENROLLMENT_SIZE 4

/* ---- image records (ANSI 381 / ISO 19794-4) ---- */

typedef struct {
    int header;                 /* record header length: 36 ANSI, 32 ISO */
    int cbeff, dpi, bpp, compression;
    int offset, length;         /* of the view asked for, header included */
    int finger, impression, width, height;
    const unsigned char *pixels;
} fid_view;

/* Parses the image record's header and view index; DP_INVALID_FID or DP_INVALID_PARAMETER. */
static int32_t parse_fid(int32_t format, const unsigned char *p, int32_t size, int index, fid_view *v)
{
    int o = format == FID_ANSI ? 4 : 0;
    memset(v, 0, sizeof *v);
    v->header = 32 + o;
    if ((format != FID_ANSI && format != FID_ISO) || p == NULL || size < v->header || memcmp(p, "FIR", 4) != 0
        || (int32_t)get(p + 8, 6) != size)
        return DP_INVALID_FID;
    v->cbeff = o ? (int)get(p + 14, 4) : 0;
    v->dpi = (int)get(p + 24 + o, 2);
    if (p[19 + o] == 2)                         /* scale units: pixels per cm */
        v->dpi = (int)lround(v->dpi * 2.54);
    v->bpp = p[28 + o];
    v->compression = p[29 + o];
    v->offset = v->header;
    for (int i = 0;; i++) {
        if (v->offset + 14 > size)
            return i == 0 ? DP_INVALID_FID : DP_INVALID_PARAMETER;
        v->length = (int)get(p + v->offset, 4);
        if (v->length < 14 || v->offset + v->length > size)
            return DP_INVALID_FID;
        if (i == index)
            break;
        v->offset += v->length;
    }
    const unsigned char *h = p + v->offset;
    v->finger = h[4];
    v->impression = h[8];
    v->width = (int)get(h + 9, 2);
    v->height = (int)get(h + 11, 2);
    v->pixels = h + 14;
    if (v->compression == 0 && (v->width <= 0 || v->height <= 0 || v->length - 14 < v->width * v->height * v->bpp / 8))
        return DP_INVALID_FID;
    return DP_SUCCESS;
}

/* ---- templates (ANSI 378 / ISO 19794-2) ---- */

typedef struct { int type, x, y, quality; double angle; } minutia;     /* angle in degrees */
typedef struct { int finger, number, impression, quality, count; minutia m[MAX_MINUTIAE]; } fmd_view;
typedef struct { int width, height, res, cbeff, equipment, views; fmd_view *view; } fmd;

static int ansi_layout(int32_t format)
{
    return format == FMD_ANSI || format == FMD_DP_REGISTRATION || format == FMD_DP_VERIFICATION;
}

static int fmd_header(int32_t format)
{
    return ansi_layout(format) ? 26 : 24;
}

/* Parses a template into t (t->view allocated); DP_INVALID_FMD when it does not parse. */
static int32_t parse_fmd(int32_t format, const unsigned char *p, int32_t size, fmd *t)
{
    int a = ansi_layout(format), o = a ? 2 : 0, at;
    memset(t, 0, sizeof *t);
    if ((!a && format != FMD_ISO) || p == NULL || size < fmd_header(format) || memcmp(p, "FMR", 4) != 0
        || (int32_t)get(p + 8, a ? 2 : 4) != size)
        return DP_INVALID_FMD;
    t->cbeff = a ? (int)get(p + 10, 4) : 0;
    t->equipment = (int)get(p + 12 + o, 2);
    t->width = (int)get(p + 14 + o, 2);
    t->height = (int)get(p + 16 + o, 2);
    t->res = (int)get(p + 18 + o, 2);
    t->views = p[22 + o];
    if ((t->view = calloc(t->views > 0 ? t->views : 1, sizeof *t->view)) == NULL)
        return DP_FAILURE;
    at = fmd_header(format);
    for (int i = 0; i < t->views; i++) {
        fmd_view *v = &t->view[i];
        if (at + 4 > size)
            goto invalid;
        v->finger = p[at];
        v->number = p[at + 1] >> 4;
        v->impression = p[at + 1] & 0xF;
        v->quality = p[at + 2];
        v->count = p[at + 3];
        at += 4;
        if (at + 6 * v->count + 2 > size)
            goto invalid;
        for (int k = 0; k < v->count; k++, at += 6) {
            minutia *m = &v->m[k];
            m->type = p[at] >> 6;
            m->x = (int)get(p + at, 2) & 0x3FFF;
            m->y = (int)get(p + at + 2, 2) & 0x3FFF;
            m->angle = a ? p[at + 4] * 2.0 : p[at + 4] * 360.0 / 256.0;
            m->quality = p[at + 5];
        }
        at += 2 + (int)get(p + at, 2);
    }
    if (at > size)
        goto invalid;
    return DP_SUCCESS;
invalid:
    free(t->view);
    t->view = NULL;
    return DP_INVALID_FMD;
}

/* Size of t written in format; writes it to out when out holds that much. */
static int32_t write_fmd(int32_t format, const fmd *t, unsigned char *out, int32_t cap)
{
    int a = ansi_layout(format), o = a ? 2 : 0;
    int32_t size = fmd_header(format);
    for (int i = 0; i < t->views; i++)
        size += 4 + 6 * t->view[i].count + 2;
    if (out == NULL || cap < size)
        return size;
    memset(out, 0, size);
    memcpy(out, "FMR\0 20", 8);
    put(out + 8, (uint32_t)size, a ? 2 : 4);
    if (a)
        put(out + 10, (uint32_t)t->cbeff, 4);
    put(out + 12 + o, (uint32_t)t->equipment, 2);
    put(out + 14 + o, (uint32_t)t->width, 2);
    put(out + 16 + o, (uint32_t)t->height, 2);
    put(out + 18 + o, (uint32_t)t->res, 2);
    put(out + 20 + o, (uint32_t)t->res, 2);
    out[22 + o] = (unsigned char)t->views;
    unsigned char *p = out + fmd_header(format);
    for (int i = 0; i < t->views; i++) {
        const fmd_view *v = &t->view[i];
        p[0] = (unsigned char)v->finger;
        p[1] = (unsigned char)(v->number << 4 | (v->impression & 0xF));
        p[2] = (unsigned char)v->quality;
        p[3] = (unsigned char)v->count;
        p += 4;
        for (int k = 0; k < v->count; k++, p += 6) {
            const minutia *m = &v->m[k];
            put(p, (uint32_t)(m->type << 14 | (m->x & 0x3FFF)), 2);
            put(p + 2, (uint32_t)(m->y & 0x3FFF), 2);
            p[4] = a ? (unsigned char)(lround(m->angle / 2.0) % 180) : (unsigned char)(lround(m->angle * 256.0 / 360.0) % 256);
            p[5] = (unsigned char)m->quality;
        }
        p += 2;                                 /* no extended data */
    }
    return size;
}

/* ---- feature extraction ---- */

#define BLOCK 8

/* Mean of the values in the box around (x, y) of radius r, from an integral image. */
static double box_mean(const double *sum, int w, int h, int x, int y, int r)
{
    int x0 = x - r < 0 ? 0 : x - r, y0 = y - r < 0 ? 0 : y - r;
    int x1 = x + r + 1 > w ? w : x + r + 1, y1 = y + r + 1 > h ? h : y + r + 1;
    double s = sum[y1 * (w + 1) + x1] - sum[y0 * (w + 1) + x1] - sum[y1 * (w + 1) + x0] + sum[y0 * (w + 1) + x0];
    return s / ((x1 - x0) * (y1 - y0));
}

/*
 * The print's blocks: mask[b] is the contrast (standard deviation) around block b, the block
 * and a block's margin, when it shows ridges, else 0. Returns the number of blocks with ridges.
 */
static int ridge_blocks(const unsigned char *img, int w, int h, int *mask)
{
    int bw = w / BLOCK, bh = h / BLOCK, found = 0;
    for (int by = 0; by < bh; by++)
        for (int bx = 0; bx < bw; bx++) {
            double s = 0, s2 = 0, n = 0;
            for (int y = by * BLOCK - BLOCK; y < (by + 2) * BLOCK; y++)
                for (int x = bx * BLOCK - BLOCK; x < (bx + 2) * BLOCK; x++)
                    if (x >= 0 && y >= 0 && x < w && y < h) {
                        s += img[y * w + x];
                        s2 += (double)img[y * w + x] * img[y * w + x];
                        n++;
                    }
            double mean = s / n, sd = sqrt(fmax(0, s2 / n - mean * mean));
            mask[by * bw + bx] = sd > 20 ? (int)sd : 0;
            found += sd > 20;
        }
    return found;
}

/* One Zhang-Suen thinning pass; returns how many pixels it removed. */
static int thin_pass(unsigned char *b, int w, int h, int step, unsigned char *drop)
{
    int removed = 0;
    memset(drop, 0, (size_t)w * h);
    for (int y = 1; y < h - 1; y++)
        for (int x = 1; x < w - 1; x++) {
            const unsigned char *c = b + y * w + x;
            if (!*c)
                continue;
            int n[8] = { c[-w], c[-w + 1], c[1], c[w + 1], c[w], c[w - 1], c[-1], c[-w - 1] };
            int count = 0, turns = 0;
            for (int i = 0; i < 8; i++) {
                count += n[i];
                turns += !n[i] && n[(i + 1) % 8];
            }
            if (count < 2 || count > 6 || turns != 1)
                continue;
            if (step == 0 ? (n[0] && n[2] && n[4]) || (n[2] && n[4] && n[6]) : (n[0] && n[2] && n[6]) || (n[0] && n[4] && n[6]))
                continue;
            drop[y * w + x] = 1;
            removed++;
        }
    for (int i = 0; i < w * h; i++)
        if (drop[i])
            b[i] = 0;
    return removed;
}

static const int dx8[8] = { 0, 1, 1, 1, 0, -1, -1, -1 }, dy8[8] = { -1, -1, 0, 1, 1, 1, 0, -1 };

/* Follows the skeleton from (x, y) through neighbour first for up to steps pixels; returns the end. */
static void trace(const unsigned char *s, int w, int h, int x, int y, int first, int steps, int *ex, int *ey)
{
    int px = x, py = y, cx = x + dx8[first], cy = y + dy8[first];
    for (int k = 1; k < steps; k++) {
        int next = -1;
        for (int i = 0; i < 8 && next < 0; i++) {
            int nx = cx + dx8[i], ny = cy + dy8[i];
            /* Never back to the start nor next to the pixel before: only forward along the ridge. */
            if (nx < 0 || ny < 0 || nx >= w || ny >= h || !s[ny * w + nx] || (nx == x && ny == y)
                || (abs(nx - px) <= 1 && abs(ny - py) <= 1))
                continue;
            next = i;
        }
        if (next < 0)
            break;
        px = cx;
        py = cy;
        cx += dx8[next];
        cy += dy8[next];
    }
    *ex = cx;
    *ey = cy;
}

/* Direction, in degrees counter-clockwise from the x axis, of the vector from (x0, y0) to (x1, y1). */
static double direction(int x0, int y0, int x1, int y1)
{
    double d = atan2(-(double)(y1 - y0), (double)(x1 - x0)) * 180.0 / M_PI;
    return d < 0 ? d + 360.0 : d;
}

static double angle_gap(double a, double b)
{
    double d = fabs(fmod(a - b, 360.0));
    return d > 180.0 ? 360.0 - d : d;
}

static int by_quality(const void *a, const void *b)
{
    const minutia *p = a, *q = b;
    return q->quality != p->quality ? q->quality - p->quality : p->y != q->y ? p->y - q->y : p->x - q->x;
}

/*
 * Finds the minutiae of an 8-bit image: binarize (the smoothed image against its local mean),
 * thin, crossing number (1 a ridge ending, 3 a bifurcation), drop those near the print's edge
 * and pairs too close to be real, angle from the ridge direction. Keeps at most max, the
 * clearest first. Returns the count, -1 when out of memory; *quality gets the share of the
 * image that shows ridges.
 */
static int find_minutiae(const unsigned char *img, int w, int h, minutia *out, int max, int *quality)
{
    int bw = w / BLOCK, bh = h / BLOCK, count = 0;
    int *mask = calloc((size_t)(bw > 0 ? bw : 1) * (bh > 0 ? bh : 1), sizeof *mask);
    double *sum = calloc((size_t)(w + 1) * (h + 1), sizeof *sum);
    unsigned char *bin = calloc((size_t)w * h, 1), *tmp = malloc((size_t)w * h);
    minutia *found = malloc(sizeof *found * 4096);
    if (mask == NULL || sum == NULL || bin == NULL || tmp == NULL || found == NULL) {
        count = -1;
        goto done;
    }
    *quality = bw * bh > 0 ? ridge_blocks(img, w, h, mask) * 100 / (bw * bh) : 0;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            sum[(y + 1) * (w + 1) + x + 1] = img[y * w + x] + sum[y * (w + 1) + x + 1] + sum[(y + 1) * (w + 1) + x] - sum[y * (w + 1) + x];
    for (int y = 1; y < h - 1; y++)
        for (int x = 1; x < w - 1; x++)
            if (x / BLOCK < bw && y / BLOCK < bh && mask[(y / BLOCK) * bw + x / BLOCK])
                bin[y * w + x] = box_mean(sum, w, h, x, y, 1) < box_mean(sum, w, h, x, y, 7);
    while (thin_pass(bin, w, h, 0, tmp) + thin_pass(bin, w, h, 1, tmp) > 0)
        ;
    int n = 0;
    for (int y = 1; y < h - 1; y++)
        for (int x = 1; x < w - 1 && n < 4096; x++) {
            if (!bin[y * w + x])
                continue;
            /* Only where every block within two blocks shows ridges: away from the print's edge. */
            int inside = 1;
            for (int by = y / BLOCK - 2; by <= y / BLOCK + 2 && inside; by++)
                for (int bx = x / BLOCK - 2; bx <= x / BLOCK + 2 && inside; bx++)
                    inside = bx >= 0 && by >= 0 && bx < bw && by < bh && mask[by * bw + bx];
            if (!inside)
                continue;
            int starts[8], turns = 0;
            for (int i = 0; i < 8; i++)
                if (!bin[(y + dy8[i]) * w + x + dx8[i]] && bin[(y + dy8[(i + 1) % 8]) * w + x + dx8[(i + 1) % 8]])
                    starts[turns++] = (i + 1) % 8;
            if (turns != 1 && turns != 3)
                continue;
            minutia *m = &found[n++];
            int ex[3], ey[3];
            for (int i = 0; i < turns; i++)
                trace(bin, w, h, x, y, starts[i], 10, &ex[i], &ey[i]);
            m->type = turns == 1 ? 1 : 2;
            m->x = x;
            m->y = y;
            m->quality = mask[(y / BLOCK) * bw + x / BLOCK] > 100 ? 100 : mask[(y / BLOCK) * bw + x / BLOCK];
            if (turns == 1) {
                m->angle = direction(ex[0], ey[0], x, y);
            } else {
                /* The two branches closest in direction are the fork; the third is the stem. */
                int stem = 0;
                double best = 361;
                for (int i = 0; i < 3; i++) {
                    int j = (i + 1) % 3, k = (i + 2) % 3;
                    double gap = angle_gap(direction(x, y, ex[j], ey[j]), direction(x, y, ex[k], ey[k]));
                    if (gap < best) {
                        best = gap;
                        stem = i;
                    }
                }
                m->angle = direction(ex[stem], ey[stem], x, y);
            }
        }
    /* Minutiae closer than a ridge's width to another are breaks and spurs, not features. */
    for (int i = 0; i < n; i++) {
        int keep = 1;
        for (int j = 0; j < n && keep; j++)
            keep = i == j || (found[i].x - found[j].x) * (found[i].x - found[j].x) + (found[i].y - found[j].y) * (found[i].y - found[j].y) >= 36;
        if (keep)
            found[count++] = found[i];
    }
    qsort(found, count, sizeof *found, by_quality);
    if (count > max)
        count = max;
    memcpy(out, found, sizeof *out * count);
done:
    free(mask);
    free(sum);
    free(bin);
    free(tmp);
    free(found);
    return count;
}

/*
 * Extracts a one-view template from pixels and writes it in format_out: DP_MORE_DATA with the
 * size when out is missing or holds no minutia, else as many minutiae as out holds.
 */
static int32_t extract(const unsigned char *img, int w, int h, int dpi, int finger, int impression, int cbeff,
    int32_t format_out, unsigned char *out, int32_t *size_out)
{
    fmd t = { w, h, (int)lround(dpi / 2.54), cbeff, 0, 1, NULL };
    int quality;
    if (size_out == NULL || w <= 0 || h <= 0 || dpi <= 0
        || (!ansi_layout(format_out) && format_out != FMD_ISO))
        return DP_INVALID_PARAMETER;
    if ((t.view = calloc(1, sizeof *t.view)) == NULL)
        return DP_FAILURE;
    int32_t rc = DP_SUCCESS;
    int count = find_minutiae(img, w, h, t.view->m, MAX_MINUTIAE, &quality);
    t.view->finger = finger;
    t.view->impression = impression;
    t.view->quality = quality < 1 ? 1 : quality;
    t.view->count = count;
    int32_t empty = fmd_header(format_out) + 6;
    if (count < 0) {
        rc = DP_FAILURE;
    } else if (count < FEW_MINUTIAE) {
        rc = DP_TOO_SMALL_AREA;
    } else if (out == NULL || *size_out < empty + 6) {
        *size_out = write_fmd(format_out, &t, NULL, 0);
        rc = DP_MORE_DATA;
    } else {
        if (*size_out < write_fmd(format_out, &t, NULL, 0))
            t.view->count = (*size_out - empty) / 6;
        *size_out = write_fmd(format_out, &t, out, *size_out);
    }
    free(t.view);
    return rc;
}

int32_t dpfj_create_fmd_from_raw(const unsigned char *image, int32_t size, int32_t width, int32_t height, int32_t dpi,
    int32_t position, int32_t cbeff_id, int32_t format_out, unsigned char *fmd_out, int32_t *size_out)
{
    if (image == NULL || width <= 0 || height <= 0 || size < width * height)
        return DP_INVALID_PARAMETER;
    return extract(image, width, height, dpi, position, 0, cbeff_id, format_out, fmd_out, size_out);
}

int32_t dpfj_create_fmd_from_fid(int32_t format_in, const unsigned char *fid, int32_t size, int32_t format_out,
    unsigned char *fmd_out, int32_t *size_out)
{
    fid_view v;
    int32_t rc = parse_fid(format_in, fid, size, 0, &v);
    if (rc != DP_SUCCESS || v.compression != 0 || v.bpp != 8)
        return DP_INVALID_FID;
    return extract(v.pixels, v.width, v.height, v.dpi, v.finger, v.impression, v.cbeff, format_out, fmd_out, size_out);
}

/* ---- comparison ---- */

#define MATCH_DISTANCE 10
#define MATCH_ANGLE 30.0

/* How many minutiae of a pair up with those of b once a is moved by (tx, ty). */
static int paired(const fmd_view *a, const fmd_view *b, int tx, int ty)
{
    unsigned char used[MAX_MINUTIAE] = { 0 };
    int pairs = 0;
    for (int i = 0; i < a->count; i++) {
        int best = -1, best_d = MATCH_DISTANCE * MATCH_DISTANCE + 1;
        for (int j = 0; j < b->count; j++) {
            int dx = a->m[i].x + tx - b->m[j].x, dy = a->m[i].y + ty - b->m[j].y, d = dx * dx + dy * dy;
            if (!used[j] && d < best_d && angle_gap(a->m[i].angle, b->m[j].angle) <= MATCH_ANGLE) {
                best = j;
                best_d = d;
            }
        }
        if (best >= 0) {
            used[best] = 1;
            pairs++;
        }
    }
    return pairs;
}

#define SHIFT_BIN 8
#define SHIFT_BINS 128          /* translations up to 512 pixels either way */
#define SHIFTS_TRIED 10

/*
 * Dissimilarity of two views. Every pair of minutiae of like direction votes for the translation
 * that lays one on the other; the mean translation of each of the busiest bins is tried, and the
 * best pairs up m minutiae. s = m^2 / (na * nb) is the share that pair up, and the score
 * PROBABILITY_ONE * (1 - s)^10 is 0 for the same view and falls fast as s grows.
 */
static int32_t view_score(const fmd_view *a, const fmd_view *b)
{
    int best = 0;
    int (*votes)[3] = calloc(SHIFT_BINS * SHIFT_BINS, sizeof *votes);    /* count, sum of dx, sum of dy */
    if (votes == NULL || a->count == 0 || b->count == 0) {
        free(votes);
        return PROBABILITY_ONE;
    }
    for (int i = 0; i < a->count; i++)
        for (int j = 0; j < b->count; j++) {
            int dx = b->m[j].x - a->m[i].x, dy = b->m[j].y - a->m[i].y;
            int half = SHIFT_BIN * SHIFT_BINS / 2, bx = (dx + half) / SHIFT_BIN, by = (dy + half) / SHIFT_BIN;
            if (dx < -half || dy < -half || dx >= half || dy >= half || angle_gap(a->m[i].angle, b->m[j].angle) > MATCH_ANGLE)
                continue;
            int *bin = votes[by * SHIFT_BINS + bx];
            bin[0]++;
            bin[1] += dx;
            bin[2] += dy;
        }
    for (int k = 0; k < SHIFTS_TRIED; k++) {
        int top = 0;
        for (int i = 1; i < SHIFT_BINS * SHIFT_BINS; i++)
            top = votes[i][0] > votes[top][0] ? i : top;
        if (votes[top][0] == 0)
            break;
        int n = votes[top][0];
        int m = paired(a, b, (int)lround((double)votes[top][1] / n), (int)lround((double)votes[top][2] / n));
        best = m > best ? m : best;
        votes[top][0] = 0;
    }
    free(votes);
    double s = (double)best * best / ((double)a->count * b->count);
    return (int32_t)lround(PROBABILITY_ONE * pow(1.0 - s, 10));
}

/* Parses a template and picks its view index: DP_INVALID_FMD, or DP_INVALID_PARAMETER for a view it lacks. */
static int32_t parse_view(int32_t format, const unsigned char *p, int32_t size, int index, fmd *t, const fmd_view **v)
{
    int32_t rc = parse_fmd(format, p, size, t);
    if (rc == DP_SUCCESS && (index < 0 || index >= t->views)) {
        free(t->view);
        t->view = NULL;
        rc = DP_INVALID_PARAMETER;
    }
    *v = rc == DP_SUCCESS ? &t->view[index] : NULL;
    return rc;
}

int32_t dpfj_compare(int32_t format1, const unsigned char *fmd1, int32_t size1, int32_t index1,
    int32_t format2, const unsigned char *fmd2, int32_t size2, int32_t index2, int32_t *score)
{
    fmd t1, t2;
    const fmd_view *v1, *v2;
    if (score == NULL)
        return DP_INVALID_PARAMETER;
    int32_t rc = parse_view(format1, fmd1, size1, index1, &t1, &v1);
    if (rc != DP_SUCCESS)
        return rc;
    rc = parse_view(format2, fmd2, size2, index2, &t2, &v2);
    if (rc == DP_SUCCESS) {
        *score = view_score(v1, v2);
        free(t2.view);
    }
    free(t1.view);
    return rc;
}

typedef struct { int32_t size, fmd_idx, view_idx; } DPFJ_CANDIDATE;
typedef struct { int32_t score; DPFJ_CANDIDATE c; } ranked;

static int by_score(const void *a, const void *b)
{
    const ranked *p = a, *q = b;
    return p->score != q->score ? (p->score < q->score ? -1 : 1) : p->c.fmd_idx != q->c.fmd_idx ? p->c.fmd_idx - q->c.fmd_idx : p->c.view_idx - q->c.view_idx;
}

/* The probe against every view of each gallery entry: those below threshold, best first. */
int32_t dpfj_identify(int32_t format1, const unsigned char *fmd1, int32_t size1, int32_t index1, int32_t format,
    int32_t count, unsigned char **images, const int32_t *sizes, int32_t threshold, int32_t *candidate_count,
    DPFJ_CANDIDATE *candidates)
{
    fmd probe, entry;
    const fmd_view *v;
    ranked *found = NULL;
    int filled = 0, room = 0;
    if (candidate_count == NULL || *candidate_count <= 0 || candidates == NULL || count < 0 || (count > 0 && (images == NULL || sizes == NULL)))
        return DP_INVALID_PARAMETER;
    int32_t rc = parse_view(format1, fmd1, size1, index1, &probe, &v);
    for (int i = 0; i < count && rc == DP_SUCCESS; i++) {
        if ((rc = parse_fmd(format, images[i], sizes[i], &entry)) != DP_SUCCESS)
            break;
        for (int k = 0; k < entry.views && rc == DP_SUCCESS; k++) {
            int32_t score = view_score(v, &entry.view[k]);
            if (score >= threshold)
                continue;
            if (filled == room) {
                ranked *more = realloc(found, sizeof *found * (room = room * 2 + 8));
                if (more == NULL) {
                    rc = DP_FAILURE;
                    break;
                }
                found = more;
            }
            found[filled++] = (ranked){ score, { sizeof(DPFJ_CANDIDATE), i, k } };
        }
        free(entry.view);
    }
    if (rc == DP_SUCCESS) {
        qsort(found, filled, sizeof *found, by_score);
        if (filled > *candidate_count)
            filled = *candidate_count;
        for (int i = 0; i < filled; i++)
            candidates[i] = found[i].c;
        *candidate_count = filled;
    }
    free(found);
    free(probe.view);
    return rc;
}

/* The stand-in has a single engine, which every call uses; selecting leaves it in place. */
int32_t dpfj_select_engine(void *dev, int32_t engine)
{
    (void)dev;
    (void)engine;
    return DP_SUCCESS;
}

/* ---- enrollment ---- */

static struct {
    int open, count;
    int32_t format;
    fmd pool[ENROLLMENT_SIZE];   /* each holds the one view pooled */
} enrollment;

static void drop_pool(void)
{
    for (int i = 0; i < enrollment.count; i++)
        free(enrollment.pool[i].view);
    memset(&enrollment, 0, sizeof enrollment);
}

int32_t dpfj_start_enrollment(int32_t format)
{
    if (!ansi_layout(format) && format != FMD_ISO)
        return DP_INVALID_PARAMETER;
    drop_pool();
    enrollment.open = 1;
    enrollment.format = format;
    return DP_SUCCESS;
}

int32_t dpfj_finish_enrollment(void)
{
    drop_pool();
    return DP_SUCCESS;
}

/*
 * Pools the view index of a template: DP_MORE_DATA until four are pooled, then DP_SUCCESS;
 * DP_ENROLLMENT_INVALID_SET for one that does not match the first one pooled.
 */
int32_t dpfj_add_to_enrollment(int32_t format, const unsigned char *image, int32_t size, int32_t index)
{
    fmd t;
    const fmd_view *v;
    if (!enrollment.open)
        return DP_FAILURE;
    if (enrollment.count == ENROLLMENT_SIZE)
        return DP_SUCCESS;
    int32_t rc = parse_view(format, image, size, index, &t, &v);
    if (rc != DP_SUCCESS)
        return rc;
    if (enrollment.count > 0 && view_score(&enrollment.pool[0].view[0], v) > MATCH_THRESHOLD) {
        free(t.view);
        return DP_ENROLLMENT_INVALID_SET;
    }
    if (index > 0)
        t.view[0] = *v;
    t.views = 1;
    enrollment.pool[enrollment.count++] = t;
    return enrollment.count < ENROLLMENT_SIZE ? DP_MORE_DATA : DP_SUCCESS;
}

/* The pooled template that agrees best with the others, in the enrollment's format; two phases. */
int32_t dpfj_create_enrollment_fmd(unsigned char *fmd_out, int32_t *size)
{
    int best = 0;
    double best_sum = INFINITY;
    if (size == NULL)
        return DP_INVALID_PARAMETER;
    if (!enrollment.open || enrollment.count < ENROLLMENT_SIZE)
        return DP_ENROLLMENT_NOT_READY;
    for (int i = 0; i < ENROLLMENT_SIZE; i++) {
        double sum = 0;
        for (int j = 0; j < ENROLLMENT_SIZE; j++)
            sum += i == j ? 0 : view_score(&enrollment.pool[i].view[0], &enrollment.pool[j].view[0]);
        if (sum < best_sum) {
            best_sum = sum;
            best = i;
        }
    }
    int32_t needed = write_fmd(enrollment.format, &enrollment.pool[best], NULL, 0);
    if (fmd_out == NULL || *size < needed) {
        *size = needed;
        return DP_MORE_DATA;
    }
    *size = write_fmd(enrollment.format, &enrollment.pool[best], fmd_out, *size);
    return DP_SUCCESS;
}

/* ---- conversion ---- */

/* ANSI to ISO and back, and the DP formats to either; two phases. */
int32_t dpfj_fmd_convert(int32_t format_in, const unsigned char *fmd_in, int32_t size_in, int32_t format_out,
    unsigned char *fmd_out, int32_t *size_out)
{
    fmd t;
    if (size_out == NULL || (format_out != FMD_ANSI && format_out != FMD_ISO))
        return DP_INVALID_PARAMETER;
    int32_t rc = parse_fmd(format_in, fmd_in, size_in, &t);
    if (rc != DP_SUCCESS)
        return rc;
    int32_t needed = write_fmd(format_out, &t, NULL, 0);
    if (fmd_out == NULL || *size_out < needed) {
        *size_out = needed;
        rc = DP_MORE_DATA;
    } else {
        *size_out = write_fmd(format_out, &t, fmd_out, *size_out);
    }
    free(t.view);
    return rc;
}

/*
 * The stand-in knows no legacy image format: it takes an ANSI or ISO image record, tells which
 * by walking its views, and writes it in format_out with the image resolution set to the one
 * given and, when asked, each view's pixels turned 180 degrees; two phases.
 */
int32_t dpfj_dp_fid_convert(const unsigned char *fid_in, int32_t size_in, int32_t format_out, int32_t resolution,
    int32_t rotate180, unsigned char *fid_out, int32_t *size_out)
{
    fid_view v;
    int32_t format_in = parse_fid(FID_ANSI, fid_in, size_in, 0, &v) == DP_SUCCESS ? FID_ANSI
        : parse_fid(FID_ISO, fid_in, size_in, 0, &v) == DP_SUCCESS ? FID_ISO : 0;
    if (format_in == 0 || (rotate180 && (v.compression != 0 || v.bpp != 8)))
        return DP_INVALID_FID;
    if (size_out == NULL || (format_out != FID_ANSI && format_out != FID_ISO))
        return DP_INVALID_PARAMETER;
    int o_in = format_in == FID_ANSI ? 4 : 0, o_out = format_out == FID_ANSI ? 4 : 0;
    int32_t needed = size_in - o_in + o_out;
    if (fid_out == NULL || *size_out < needed) {
        *size_out = needed;
        return DP_MORE_DATA;
    }
    memset(fid_out, 0, 32 + o_out);
    memcpy(fid_out, fid_in, 14);
    put(fid_out + 8, (uint32_t)needed, 6);
    if (o_out)
        put(fid_out + 14, (uint32_t)v.cbeff, 4);
    memcpy(fid_out + 14 + o_out, fid_in + 14 + o_in, 18);
    if (resolution > 0) {
        put(fid_out + 24 + o_out, (uint32_t)resolution, 2);
        put(fid_out + 26 + o_out, (uint32_t)resolution, 2);
    }
    memcpy(fid_out + 32 + o_out, fid_in + 32 + o_in, size_in - 32 - o_in);
    for (int at = 32 + o_out, length; rotate180 && at + 14 <= needed; at += length) {
        length = (int)get(fid_out + at, 4);
        if (length < 14 || at + length > needed)
            return DP_INVALID_FID;
        int pixels = (int)(get(fid_out + at + 9, 2) * get(fid_out + at + 11, 2));
        pixels = pixels < length - 14 ? pixels : length - 14;
        unsigned char *p = fid_out + at + 14;
        for (int i = 0, j = pixels - 1; i < j; i++, j--) {
            unsigned char c = p[i];
            p[i] = p[j];
            p[j] = c;
        }
    }
    *size_out = needed;
    return DP_SUCCESS;
}

/* ---- compression ---- */

#define COMPRESSION_WSQ_NIST 1
#define COMPRESSION_PNG 3
#define FID_COMPRESSION_WSQ 2
#define FID_COMPRESSION_PNG 5
#define WSQ_HEADER 11

typedef struct { unsigned char *data; size_t size, cap; } buffer;

static int append(buffer *b, const void *data, size_t n)
{
    if (b->size + n > b->cap) {
        size_t cap = (b->size + n) * 2;
        unsigned char *more = realloc(b->data, cap);
        if (more == NULL)
            return -1;
        b->data = more;
        b->cap = cap;
    }
    memcpy(b->data + b->size, data, n);
    b->size += n;
    return 0;
}

typedef struct { int value, tolerance; } target;   /* value <= 0: none */

/* Between start and finish; the WSQ targets and the output of the last call. */
static struct {
    int started;
    target bitrate_x100, size;
    buffer out;
} compression;

int32_t dpfj_start_compression(void)
{
    compression.started = 1;
    return DP_SUCCESS;
}

int32_t dpfj_finish_compression(void)
{
    free(compression.out.data);
    memset(&compression, 0, sizeof compression);
    return DP_SUCCESS;
}

/* Sets a target; -1 clears it. */
static int32_t set_target(target *t, int32_t value, int32_t tolerance)
{
    if (value <= 0 && value != -1)
        return DP_INVALID_PARAMETER;
    *t = (target){ value, tolerance > 0 ? tolerance : 0 };
    return DP_SUCCESS;
}

int32_t dpfj_set_wsq_bitrate(int32_t bitrate_x100, int32_t tolerance)
{
    return set_target(&compression.bitrate_x100, bitrate_x100, tolerance);
}

int32_t dpfj_set_wsq_size(int32_t size, int32_t tolerance)
{
    return set_target(&compression.size, size, tolerance);
}

static void png_append(png_structp png, png_bytep data, png_size_t n)
{
    if (append(png_get_io_ptr(png), data, n) != 0)
        png_error(png, "out of memory");
}

static void png_flush(png_structp png)
{
    (void)png;
}

/* Appends 8-bit gray pixels as a PNG file to out; 0 on success. */
static int png_encode(const unsigned char *pixels, int w, int h, int dpi, buffer *out)
{
    png_structp png = png_create_write_struct(PNG_LIBPNG_VER_STRING, NULL, NULL, NULL);
    png_infop info = png != NULL ? png_create_info_struct(png) : NULL;
    if (info == NULL || setjmp(png_jmpbuf(png))) {
        png_destroy_write_struct(&png, &info);
        return -1;
    }
    png_set_write_fn(png, out, png_append, png_flush);
    png_set_IHDR(png, info, w, h, 8, PNG_COLOR_TYPE_GRAY, PNG_INTERLACE_NONE, PNG_COMPRESSION_TYPE_DEFAULT, PNG_FILTER_TYPE_DEFAULT);
    if (dpi > 0)
        png_set_pHYs(png, info, (png_uint_32)lround(dpi / 0.0254), (png_uint_32)lround(dpi / 0.0254), PNG_RESOLUTION_METER);
    png_write_info(png, info);
    for (int y = 0; y < h; y++)
        png_write_row(png, pixels + (size_t)y * w);
    png_write_end(png, NULL);
    png_destroy_write_struct(&png, &info);
    return 0;
}

typedef struct { const unsigned char *p; size_t size, at; } source;

static void png_take(png_structp png, png_bytep data, png_size_t n)
{
    source *s = png_get_io_ptr(png);
    if (s->at + n > s->size)
        png_error(png, "truncated");
    memcpy(data, s->p + s->at, n);
    s->at += n;
}

/* Decodes an 8-bit gray PNG file into *pixels (malloc'd); 0 on success. */
static int png_decode(const unsigned char *p, size_t size, unsigned char **pixels, int *w, int *h, int *dpi)
{
    source s = { p, size, 0 };
    unsigned char *volatile image = NULL;
    png_uint_32 x_ppm, y_ppm;
    int unit;
    if (p == NULL || size < 8 || png_sig_cmp(p, 0, 8) != 0)
        return -1;
    png_structp png = png_create_read_struct(PNG_LIBPNG_VER_STRING, NULL, NULL, NULL);
    png_infop info = png != NULL ? png_create_info_struct(png) : NULL;
    if (info == NULL || setjmp(png_jmpbuf(png))) {
        png_destroy_read_struct(&png, &info, NULL);
        free(image);
        return -1;
    }
    png_set_read_fn(png, &s, png_take);
    png_read_info(png, info);
    if (png_get_bit_depth(png, info) != 8 || png_get_color_type(png, info) != PNG_COLOR_TYPE_GRAY
        || png_get_interlace_type(png, info) != PNG_INTERLACE_NONE)
        png_error(png, "not 8-bit gray");
    *w = (int)png_get_image_width(png, info);
    *h = (int)png_get_image_height(png, info);
    *dpi = png_get_pHYs(png, info, &x_ppm, &y_ppm, &unit) && unit == PNG_RESOLUTION_METER ? (int)lround(x_ppm * 0.0254) : 0;
    if ((image = malloc((size_t)*w * *h)) == NULL)
        png_error(png, "out of memory");
    for (int y = 0; y < *h; y++)
        png_read_row(png, image + (size_t)y * *w, NULL);
    png_read_end(png, NULL);
    png_destroy_read_struct(&png, &info, NULL);
    *pixels = image;
    return 0;
}

/* Appends the stand-in's WSQ frame of the pixels with quantization step to out; 0 on success. */
static int frame_encode(const unsigned char *pixels, int w, int h, int dpi, int step, buffer *out)
{
    size_t n = (size_t)w * h;
    uLongf packed = compressBound(n);
    unsigned char header[WSQ_HEADER], *divided = malloc(n), *deflated = malloc(packed);
    int rc = -1;
    if (divided != NULL && deflated != NULL) {
        for (size_t i = 0; i < n; i++)
            divided[i] = (unsigned char)(pixels[i] / step);
        memcpy(header, "SWSQ", 4);
        put(header + 4, (uint32_t)w, 2);
        put(header + 6, (uint32_t)h, 2);
        put(header + 8, (uint32_t)dpi, 2);
        header[10] = (unsigned char)step;
        if (compress2(deflated, &packed, divided, n, Z_BEST_COMPRESSION) == Z_OK
            && append(out, header, WSQ_HEADER) == 0 && append(out, deflated, packed) == 0)
            rc = 0;
    }
    free(divided);
    free(deflated);
    return rc;
}

/* Whether the frame just written meets the targets set. */
static int meets_targets(size_t written, int w, int h)
{
    target bitrate = compression.bitrate_x100, size = compression.size;
    return (bitrate.value <= 0 || written * 8.0 * 100 / ((double)w * h) <= bitrate.value + bitrate.tolerance)
        && (size.value <= 0 || written <= (size_t)size.value + size.tolerance);
}

/*
 * With no target the step is 1 (lossless); with one, the smallest step whose output meets it,
 * found by halving the range since the output shrinks as the step grows (255 when none does).
 */
static int wsq_encode(const unsigned char *pixels, int w, int h, int dpi, buffer *out)
{
    size_t start = out->size;
    int low = 1, high = 255;                /* low fails; high meets, or is the last resort */
    if (frame_encode(pixels, w, h, dpi, 1, out) != 0)
        return -1;
    if (meets_targets(out->size - start, w, h))
        return 0;
    while (high - low > 1) {
        int step = (low + high) / 2;
        out->size = start;
        if (frame_encode(pixels, w, h, dpi, step, out) != 0)
            return -1;
        if (meets_targets(out->size - start, w, h))
            high = step;
        else
            low = step;
    }
    out->size = start;
    return frame_encode(pixels, w, h, dpi, high, out);
}

/* Decodes the stand-in's WSQ frame into *pixels (malloc'd), multiplying back by the step; 0 on success. */
static int wsq_decode(const unsigned char *p, size_t size, unsigned char **pixels, int *w, int *h, int *dpi)
{
    if (p == NULL || size < WSQ_HEADER || memcmp(p, "SWSQ", 4) != 0 || p[10] == 0)
        return -1;
    *w = (int)get(p + 4, 2);
    *h = (int)get(p + 6, 2);
    *dpi = (int)get(p + 8, 2);
    uLongf n = (uLongf)*w * *h;
    unsigned char *image = malloc(n > 0 ? n : 1);
    if (image == NULL || uncompress(image, &n, p + WSQ_HEADER, size - WSQ_HEADER) != Z_OK || n != (uLongf)*w * *h) {
        free(image);
        return -1;
    }
    for (uLongf i = 0; i < n; i++)
        image[i] = (unsigned char)(image[i] * p[10]);
    *pixels = image;
    return 0;
}

static int encode(int32_t alg, const unsigned char *pixels, int w, int h, int dpi, buffer *out)
{
    return alg == COMPRESSION_PNG ? png_encode(pixels, w, h, dpi, out) : wsq_encode(pixels, w, h, dpi, out);
}

static int decode(int32_t alg, const unsigned char *p, size_t size, unsigned char **pixels, int *w, int *h, int *dpi)
{
    return alg == COMPRESSION_PNG ? png_decode(p, size, pixels, w, h, dpi) : wsq_decode(p, size, pixels, w, h, dpi);
}

/* DP_SUCCESS when a compress or expand call with algorithm alg may run now; the last output is dropped. */
static int32_t begin_processing(int32_t alg)
{
    if (!compression.started)
        return DP_FAILURE;
    if (alg != COMPRESSION_PNG && alg != COMPRESSION_WSQ_NIST)
        return DP_INVALID_PARAMETER;
    compression.out.size = 0;
    return DP_SUCCESS;
}

int32_t dpfj_compress_raw(const unsigned char *data, int32_t size, int32_t width, int32_t height, int32_t dpi,
    int32_t bpp, int32_t alg)
{
    int32_t rc = begin_processing(alg);
    if (rc != DP_SUCCESS)
        return rc;
    if (data == NULL || width <= 0 || height <= 0 || bpp != 8 || size < width * height)
        return DP_INVALID_PARAMETER;
    return encode(alg, data, width, height, dpi, &compression.out) == 0 ? DP_SUCCESS : DP_FAILURE;
}

int32_t dpfj_expand_raw(const unsigned char *data, int32_t size, int32_t alg, int32_t *width, int32_t *height,
    int32_t *dpi, int32_t *bpp)
{
    unsigned char *pixels;
    int w, h, d;
    int32_t rc = begin_processing(alg);
    if (rc != DP_SUCCESS)
        return rc;
    if (width == NULL || height == NULL || dpi == NULL || bpp == NULL)
        return DP_INVALID_PARAMETER;
    if (decode(alg, data, size, &pixels, &w, &h, &d) != 0)
        return DP_FAILURE;
    rc = append(&compression.out, pixels, (size_t)w * h) == 0 ? DP_SUCCESS : DP_FAILURE;
    free(pixels);
    *width = w;
    *height = h;
    *dpi = d;
    *bpp = 8;
    return rc;
}

/*
 * Rewrites an image record view by view: compressing, uncompressed 8-bit pixels become the
 * codec's data under compression code 2 (WSQ) or 5 (PNG); expanding reverses it. The header is
 * kept, with the record and view lengths updated.
 */
static int32_t process_fid(int32_t format, const unsigned char *fid, int32_t size, int32_t alg, int expand)
{
    fid_view v;
    int code = alg == COMPRESSION_PNG ? FID_COMPRESSION_PNG : FID_COMPRESSION_WSQ;
    int32_t rc = begin_processing(alg);
    if (rc == DP_SUCCESS)
        rc = parse_fid(format, fid, size, 0, &v);
    if (rc == DP_SUCCESS && (v.bpp != 8 || v.compression != (expand ? code : 0)))
        rc = DP_INVALID_FID;
    if (rc != DP_SUCCESS)
        return rc;
    buffer *out = &compression.out;
    if (append(out, fid, v.header) != 0)
        rc = DP_FAILURE;
    else
        out->data[29 + v.header - 32] = (unsigned char)(expand ? 0 : code);
    for (int i = 0; rc == DP_SUCCESS && parse_fid(format, fid, size, i, &v) == DP_SUCCESS; i++) {
        size_t at = out->size;
        unsigned char *pixels = NULL;
        int w = v.width, h = v.height, dpi;
        if (append(out, fid + v.offset, 14) != 0) {
            rc = DP_FAILURE;
        } else if (expand) {
            rc = decode(alg, v.pixels, v.length - 14, &pixels, &w, &h, &dpi) != 0 || w != v.width || h != v.height ? DP_INVALID_FID
                : append(out, pixels, (size_t)w * h) != 0 ? DP_FAILURE : DP_SUCCESS;
            free(pixels);
        } else if (encode(alg, v.pixels, w, h, v.dpi, out) != 0) {
            rc = DP_FAILURE;
        }
        if (rc == DP_SUCCESS)
            put(out->data + at, (uint32_t)(out->size - at), 4);
    }
    if (rc == DP_SUCCESS)
        put(out->data + 8, (uint32_t)out->size, 6);
    else
        out->size = 0;
    return rc;
}

int32_t dpfj_compress_fid(int32_t format, const unsigned char *fid, int32_t size, int32_t alg)
{
    return process_fid(format, fid, size, alg, 0);
}

int32_t dpfj_expand_fid(int32_t format, const unsigned char *fid, int32_t size, int32_t alg)
{
    return process_fid(format, fid, size, alg, 1);
}

/* The last call's output: DP_MORE_DATA and its size when given no buffer, then a copy. */
int32_t dpfj_get_processed_data(unsigned char *data, int32_t *size)
{
    if (size == NULL)
        return DP_INVALID_PARAMETER;
    if (!compression.started || compression.out.size == 0)
        return DP_FAILURE;
    *size = (int32_t)compression.out.size;
    if (data == NULL)
        return DP_MORE_DATA;
    memcpy(data, compression.out.data, compression.out.size);
    return DP_SUCCESS;
}

/* ---- quality ---- */

/*
 * The stand-in's NFIQ: 0 when no block shows ridges, else from the share of the image's blocks
 * that show ridge contrast times how strong that contrast is (full at a deviation of 64):
 * 1 (best) at half the image or more, down to 5.
 */
static int32_t nfiq(const unsigned char *pixels, int w, int h, int32_t alg, int32_t *score)
{
    int bw = w / BLOCK, bh = h / BLOCK;
    if (score == NULL || (alg != 0 && alg != 1) || bw <= 0 || bh <= 0)
        return DP_INVALID_PARAMETER;
    int *mask = malloc(sizeof *mask * bw * bh);
    if (mask == NULL)
        return DP_FAILURE;
    int blocks = ridge_blocks(pixels, w, h, mask);
    double contrast = 0;
    for (int i = 0; i < bw * bh; i++)
        contrast += mask[i];
    free(mask);
    if (blocks == 0) {
        *score = 0;
        return DP_SUCCESS;
    }
    double value = (double)blocks / (bw * bh) * fmin(1.0, contrast / blocks / 64.0);
    *score = value >= 0.5 ? 1 : value >= 0.35 ? 2 : value >= 0.2 ? 3 : value >= 0.1 ? 4 : 5;
    return DP_SUCCESS;
}

int32_t dpfj_quality_nfiq_from_fid(int32_t format, const unsigned char *fid, int32_t size, int32_t view, int32_t alg, int32_t *score)
{
    fid_view v;
    int32_t rc = parse_fid(format, fid, size, view, &v);
    if (rc == DP_SUCCESS && (v.compression != 0 || v.bpp != 8))
        rc = DP_INVALID_FID;
    return rc != DP_SUCCESS ? rc : nfiq(v.pixels, v.width, v.height, alg, score);
}

int32_t dpfj_quality_nfiq_from_raw(const unsigned char *data, int32_t size, int32_t width, int32_t height, int32_t dpi,
    int32_t bpp, int32_t alg, int32_t *score)
{
    (void)dpi;
    if (data == NULL || width <= 0 || height <= 0 || bpp != 8 || size < width * height)
        return DP_INVALID_PARAMETER;
    return nfiq(data, width, height, alg, score);
}
