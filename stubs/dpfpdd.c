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
