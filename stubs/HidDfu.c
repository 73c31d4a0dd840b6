/* Stand-in for the vendor's DFU library that writes a firmware image to a dongle. It keeps a copy
 * of the image and "writes" one block of it on each hidDfuGetProgress, which reports the share
 * written (0-100). hidDfuGetResult is 0 once the whole image is written, non-zero when the image
 * was empty or the upgrade was stopped. Every other call returns 0 for success. */
#include <stdlib.h>
#include <string.h>

#define BLOCK_SIZE 4096

static unsigned char *image;
static unsigned char *written_image;
static int image_length;
static int written;
static int connected;
static int started;
static int stopped;

int hidDfuConnect(int vid, int pid, int endpoint, int usage_page)
{
    connected = 1;
    return 0;
}

int hidDfuUpgradeFileByte(const unsigned char *data, int length)
{
    if (!connected || length < 0) {
        return -1;
    }
    free(image);
    free(written_image);
    image = malloc(length + 1);
    written_image = calloc(length + 1, 1);
    memcpy(image, data, length);
    image_length = length;
    written = 0;
    started = 1;
    stopped = 0;
    return 0;
}

unsigned char hidDfuGetProgress(void)
{
    if (!started) {
        return 0;
    }
    if (!stopped && written < image_length) {
        int block = image_length - written < BLOCK_SIZE ? image_length - written : BLOCK_SIZE;
        memcpy(written_image + written, image + written, block);
        written += block;
    }
    if (stopped || image_length == 0) {
        return 100;
    }
    return (unsigned char)((long)written * 100 / image_length);
}

int hidDfuGetResult(void)
{
    return started && !stopped && image_length > 0 && written == image_length ? 0 : -1;
}

int hidDfuStop(int timeout_ms)
{
    stopped = 1;
    return 0;
}

int hidDfuDisconnect(void)
{
    connected = 0;
    return 0;
}

/* For tests, not part of the vendor's library: copies what was written to the dongle and returns
 * its length. */
int hidDfuStubWrittenImage(unsigned char *out, int capacity)
{
    int length = written < capacity ? written : capacity;
    if (length > 0) {
        memcpy(out, written_image, length);
    }
    return length;
}
