/* Stand-in for the Futronic fingerprint scanner and its SDK (ftrapi.dll and ftrScanAPI.dll),
 * written from the C# declarations that call it. The finger on the sensor is the file named by
 * the environment variable FTRAPI_FINGER: its bytes are the finger's image, and no variable or
 * no file means no finger. A capture that takes the finger removes the file (the finger is lifted). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define IMAGE_WIDTH 320
#define IMAGE_HEIGHT 480
#define IMAGE_SIZE (IMAGE_WIDTH * IMAGE_HEIGHT)
#define TEMPLATE_SIZE 32

#define FTR_PARAM_IMAGE_WIDTH 1
#define FTR_PARAM_IMAGE_HEIGHT 2
#define FTR_PARAM_IMAGE_SIZE 3
#define FTR_PARAM_CB_CONTROL 5
#define FTR_PARAM_MAX_TEMPLATE_SIZE 6
#define FTR_RETCODE_OK 0
#define FTR_RETCODE_ERROR 1
#define FTR_RETCODE_CANCELED_BY_USER 8
#define FTR_CB_RESP_CANCEL 1
#define FTR_STATE_SIGNAL_PROVIDED 2
#define FTR_SIGNAL_TOUCH_SENSOR 1

#pragma pack(push, 1)
typedef struct { uint32_t dwSize; unsigned char *pData; } FTR_DATA;
typedef struct { uint32_t dwSize; uint32_t dwQuality; } FTR_ENROLL_DATA;
typedef struct { unsigned char KeyValue[16]; FTR_DATA *pData; } FTR_IDENTIFY_RECORD;
typedef struct { uint32_t TotalNumber; FTR_IDENTIFY_RECORD *pMembers; } FTR_IDENTIFY_ARRAY;
typedef struct { unsigned char KeyValue[16]; uint32_t far_attained; } FTR_MATCHED_X_RECORD;
typedef struct { uint32_t TotalNumber; FTR_MATCHED_X_RECORD *pMembers; } FTR_MATCHED_X_ARRAY;
typedef struct { int nWidth; int nHeight; int nImageSize; } FTRSCAN_IMAGE_SIZE;
#pragma pack(pop)

typedef void (*FTR_CB_STATE_CONTROL)(void *context, uint32_t stateMask, uint32_t *response,
                                     uint32_t signal, void *bitmap);

static intptr_t params[16];
static unsigned char base_template[TEMPLATE_SIZE];
static uint32_t base_size;

/* Reads the finger's image into image (IMAGE_SIZE bytes, the rest zero); 0 when no finger is there. */
static int read_finger(unsigned char *image, size_t *length)
{
    const char *path = getenv("FTRAPI_FINGER");
    FILE *file = path ? fopen(path, "rb") : NULL;
    if (!file)
        return 0;
    memset(image, 0, IMAGE_SIZE);
    *length = fread(image, 1, IMAGE_SIZE, file);
    fclose(file);
    return 1;
}

uint32_t FTRInitialize(void) { return FTR_RETCODE_OK; }

void FTRTerminate(void) { /* nothing is held open */ }

uint32_t FTRSetParam(uint32_t param, intptr_t value)
{
    if (param >= sizeof params / sizeof params[0])
        return FTR_RETCODE_ERROR;
    params[param] = value;
    return FTR_RETCODE_OK;
}

uint32_t FTRGetParam(uint32_t param, uint32_t *value)
{
    switch (param) {
    case FTR_PARAM_IMAGE_WIDTH: *value = IMAGE_WIDTH; break;
    case FTR_PARAM_IMAGE_HEIGHT: *value = IMAGE_HEIGHT; break;
    case FTR_PARAM_IMAGE_SIZE: *value = IMAGE_SIZE; break;
    case FTR_PARAM_MAX_TEMPLATE_SIZE: *value = TEMPLATE_SIZE; break;
    default: return FTR_RETCODE_ERROR;
    }
    return FTR_RETCODE_OK;
}

uint32_t FTREnrollX(void *context, uint32_t purpose, FTR_DATA *tmpl, FTR_ENROLL_DATA *data)
{
    FTR_CB_STATE_CONTROL callback = (FTR_CB_STATE_CONTROL)params[FTR_PARAM_CB_CONTROL];
    unsigned char *image = malloc(IMAGE_SIZE);
    size_t length = 0;
    uint32_t response = 0;

    for (;;) {
        if (callback) {
            callback(context, 0, &response, 0, NULL);
            if (response == FTR_CB_RESP_CANCEL) {
                free(image);
                return FTR_RETCODE_CANCELED_BY_USER;
            }
        }
        if (read_finger(image, &length))
            break;
        usleep(100000);
    }
    if (callback)
        callback(context, FTR_STATE_SIGNAL_PROVIDED, &response, FTR_SIGNAL_TOUCH_SENSOR, NULL);
    unlink(getenv("FTRAPI_FINGER"));

    /* The template: eight FNV-1a hashes of the whole image, each from its own seed. */
    unsigned char digest[TEMPLATE_SIZE];
    size_t inked = 0;
    for (size_t i = 0; i < length; i++)
        inked += image[i] != 0;
    for (uint32_t lane = 0; lane < TEMPLATE_SIZE / 4; lane++) {
        uint32_t hash = 2166136261u ^ lane;
        for (size_t i = 0; i < length; i++)
            hash = (hash ^ image[i]) * 16777619u;
        memcpy(digest + lane * 4, &hash, 4);
    }
    uint32_t size = tmpl->dwSize < TEMPLATE_SIZE ? tmpl->dwSize : TEMPLATE_SIZE;
    memcpy(tmpl->pData, digest, size);
    tmpl->dwSize = size;
    data->dwQuality = 1 + (uint32_t)(length ? 9 * inked / length : 0);
    free(image);
    return FTR_RETCODE_OK;
}

uint32_t FTRSetBaseTemplate(FTR_DATA *tmpl)
{
    base_size = tmpl->dwSize < TEMPLATE_SIZE ? tmpl->dwSize : TEMPLATE_SIZE;
    memcpy(base_template, tmpl->pData, base_size);
    return FTR_RETCODE_OK;
}

uint32_t FTRIdentifyN(FTR_IDENTIFY_ARRAY *records, uint32_t *matchCount, FTR_MATCHED_X_ARRAY *matches)
{
    uint32_t found = 0;
    for (uint32_t i = 0; i < records->TotalNumber && found < matches->TotalNumber; i++) {
        FTR_DATA *candidate = records->pMembers[i].pData;
        if (candidate->dwSize == base_size && memcmp(candidate->pData, base_template, base_size) == 0) {
            memcpy(matches->pMembers[found].KeyValue, records->pMembers[i].KeyValue, 16);
            matches->pMembers[found].far_attained = 0;
            found++;
        }
    }
    *matchCount = found;
    return FTR_RETCODE_OK;
}

int ftrScanInitialize(void) { return 1; }

void ftrScanTerminate(void) { }

void *ftrScanOpenDevice(void)
{
    static int device;
    return &device;
}

int ftrScanCloseDevice(void *device) { return 1; }

int ftrScanGetImageSize(void *device, FTRSCAN_IMAGE_SIZE *size)
{
    size->nWidth = IMAGE_WIDTH;
    size->nHeight = IMAGE_HEIGHT;
    size->nImageSize = IMAGE_SIZE;
    return 1;
}

int ftrScanGetFrame(void *device, unsigned char *buffer, void *frameParameters)
{
    size_t length;
    return read_finger(buffer, &length);
}
