/*
 * Stand-in for Windows' winmm.dll (the Windows multimedia device), for running the program
 * under Mono off Windows. It is not a player: it keeps the state of each opened alias and
 * answers the MCI commands that AudioEngine sends, and PlaySound, which WindowsSoundGuard calls.
 * A WAV file counts as playing for the length its header gives; any other file plays until it
 * is stopped. Every call writes one line to standard error.
 * Build: gcc -shared -fPIC -o stubs/libwinmm.so stubs/winmm.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MAX_ALIASES 8
#define TEXT_SIZE 1024

struct device {
    char alias[128];
    long length_ms;   /* -1 when the length cannot be read */
    long end_ms;      /* position where playback ends, -1 for none */
    double started;   /* seconds, monotonic */
    int playing;
};

static struct device devices[MAX_ALIASES];
static char last_error[TEXT_SIZE] = "";

static double now_seconds(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

/* UTF-16 (two bytes a character, as Mono passes it) to UTF-8. */
static void from_utf16(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

/* ASCII text into the caller's UTF-16 buffer of length characters. */
static void to_utf16(const char *text, uint16_t *out, unsigned length)
{
    unsigned i = 0;
    if (!out || length == 0) return;
    for (; text[i] && i + 1 < length; i++) out[i] = (unsigned char)text[i];
    out[i] = 0;
}

/* Next word of the command; a quoted word may hold spaces, and "" inside it stands for ". */
static const char *next_word(const char *s, char *word, size_t size)
{
    size_t n = 0;
    while (*s == ' ') s++;
    if (*s == '"') {
        for (s++; *s && n + 1 < size; s++) {
            if (*s == '"') { if (s[1] != '"') { s++; break; } s++; }
            word[n++] = *s;
        }
    } else {
        while (*s && *s != ' ' && n + 1 < size) word[n++] = *s++;
    }
    word[n] = 0;
    return s;
}

static uint32_t le32(const unsigned char *b) { return b[0] | b[1] << 8 | b[2] << 16 | (uint32_t)b[3] << 24; }

/* Length of a WAV file from its "fmt " byte rate and its "data" size, or -1. */
static long wav_length_ms(FILE *file)
{
    unsigned char head[12], chunk[8], fmt[16];
    uint32_t byte_rate = 0;
    if (fread(head, 1, 12, file) != 12 || memcmp(head, "RIFF", 4) || memcmp(head + 8, "WAVE", 4)) return -1;
    while (fread(chunk, 1, 8, file) == 8) {
        uint32_t size = le32(chunk + 4);
        if (!memcmp(chunk, "fmt ", 4) && size >= 16) {
            if (fread(fmt, 1, 16, file) != 16) return -1;
            byte_rate = le32(fmt + 8);
            size -= 16;
        } else if (!memcmp(chunk, "data", 4)) {
            return byte_rate ? (long)((uint64_t)size * 1000 / byte_rate) : -1;
        }
        if (fseek(file, size + (size & 1), SEEK_CUR)) return -1;
    }
    return -1;
}

static struct device *find(const char *alias)
{
    for (int i = 0; i < MAX_ALIASES; i++)
        if (devices[i].alias[0] && !strcmp(devices[i].alias, alias)) return &devices[i];
    return NULL;
}

static int fail(int code, const char *text)
{
    snprintf(last_error, sizeof last_error, "%s", text);
    return code;
}

static int is_playing(struct device *d)
{
    if (d->playing && d->end_ms >= 0 && (now_seconds() - d->started) * 1000 >= d->end_ms) d->playing = 0;
    return d->playing;
}

/* Runs one command; text for the caller's result buffer goes into answer. */
static int run(const char *command, char *answer, size_t size)
{
    char verb[64], alias[128] = "", word[TEXT_SIZE] = "", path[TEXT_SIZE];
    const char *rest = next_word(command, verb, sizeof verb);
    struct device *d;

    if (!strcmp(verb, "getlasterror")) { snprintf(answer, size, "%s", last_error); return 0; }
    if (!strcmp(verb, "open")) {
        rest = next_word(rest, path, sizeof path);
        for (rest = next_word(rest, word, sizeof word); word[0]; rest = next_word(rest, word, sizeof word))
            if (!strcmp(word, "alias")) { next_word(rest, alias, sizeof alias); break; }
        if (!alias[0]) return fail(1, "The command needs an alias.");
        if (find(alias)) return fail(2, "The alias is already open.");
        FILE *file = fopen(path, "rb");
        if (!file) return fail(3, "The file cannot be found.");
        for (d = devices; d < devices + MAX_ALIASES && d->alias[0]; d++) {}
        if (d == devices + MAX_ALIASES) { fclose(file); return fail(4, "Too many open devices."); }
        memset(d, 0, sizeof *d);
        snprintf(d->alias, sizeof d->alias, "%s", alias);
        d->length_ms = wav_length_ms(file);
        fclose(file);
        return 0;
    }

    rest = next_word(rest, alias, sizeof alias);
    if (!(d = find(alias))) return fail(5, "The alias is not open.");
    if (!strcmp(verb, "setaudio")) {
        next_word(rest, word, sizeof word);
        return strcmp(word, "volume") ? fail(6, "Unknown setaudio item.") : 0;
    }
    if (!strcmp(verb, "play")) {
        d->end_ms = d->length_ms;
        for (rest = next_word(rest, word, sizeof word); word[0]; rest = next_word(rest, word, sizeof word)) {
            if (!strcmp(word, "to")) {
                rest = next_word(rest, word, sizeof word);
                long to = atol(word);
                if (d->end_ms < 0 || to < d->end_ms) d->end_ms = to;
            }
        }
        d->started = now_seconds();
        d->playing = 1;
        return 0;
    }
    if (!strcmp(verb, "status")) {
        next_word(rest, word, sizeof word);
        if (strcmp(word, "mode")) return fail(7, "Unknown status item.");
        snprintf(answer, size, "%s", is_playing(d) ? "playing" : "stopped");
        return 0;
    }
    if (!strcmp(verb, "stop")) { d->playing = 0; return 0; }
    if (!strcmp(verb, "close")) { memset(d, 0, sizeof *d); return 0; }
    return fail(8, "Unknown command.");
}

int mciSendStringW(const uint16_t *command, uint16_t *result, unsigned length, void *callback)
{
    char text[TEXT_SIZE], answer[TEXT_SIZE] = "";
    (void)callback;
    from_utf16(command, text, sizeof text);
    int code = run(text, answer, sizeof answer);
    to_utf16(answer, result, length);
    fprintf(stderr, "winmm: mciSendString \"%s\" -> %d%s%s\n", text, code, answer[0] ? " " : "", answer);
    return code;
}

int PlaySoundW(const uint16_t *sound, void *module, unsigned flags)
{
    char text[TEXT_SIZE] = "";
    (void)module;
    from_utf16(sound, text, sizeof text);
    fprintf(stderr, "winmm: PlaySound %s (flags %u) -> 1\n", sound ? text : "null (stop)", flags);
    return 1;
}
