/* Stand-in for the libvosk speech recognizer: it takes typed text in place of speech. The "audio"
 * fed to a recognizer is UTF-8 text; a newline ends an utterance, so accept_waveform returns 1
 * there. result gives {"text": <the line>, "result": [{"word": ..., "conf": 1.0}, ...]} and
 * final_result gives {"text": ...} of everything fed since the last result. A model needs its
 * folder to exist. The grammar is taken and not applied. */
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { int unused; } VoskModel;
typedef struct { char *heard; size_t size; char *json; } VoskRecognizer;

void vosk_set_log_level(int level) { (void)level; }

VoskModel *vosk_model_new(const char *path) {
    struct stat info;
    if (stat(path, &info) != 0 || !S_ISDIR(info.st_mode)) return NULL;
    return calloc(1, sizeof(VoskModel));
}

void vosk_model_free(VoskModel *model) { free(model); }

VoskRecognizer *vosk_recognizer_new(VoskModel *model, float rate) {
    (void)rate;
    return model ? calloc(1, sizeof(VoskRecognizer)) : NULL;
}

VoskRecognizer *vosk_recognizer_new_grm(VoskModel *model, float rate, const char *grammar) {
    (void)grammar;
    return vosk_recognizer_new(model, rate);
}

void vosk_recognizer_set_words(VoskRecognizer *rec, int words) { (void)rec; (void)words; }

int vosk_recognizer_accept_waveform(VoskRecognizer *rec, const char *data, int length) {
    rec->heard = realloc(rec->heard, rec->size + length + 1);
    memcpy(rec->heard + rec->size, data, length);
    rec->size += length;
    rec->heard[rec->size] = 0;
    return memchr(data, '\n', length) != NULL;
}

/* Appends text to out as a JSON string, escaped. */
static size_t quote(char *out, const char *text, size_t length) {
    size_t n = 0;
    out[n++] = '"';
    for (size_t i = 0; i < length; i++) {
        unsigned char c = (unsigned char)text[i];
        if (c == '"' || c == '\\') { out[n++] = '\\'; out[n++] = c; }
        else if (c < 0x20) { static const char hex[] = "0123456789abcdef"; memcpy(out + n, "\\u00", 4); n += 4; out[n++] = hex[c >> 4]; out[n++] = hex[c & 15]; }
        else out[n++] = c;
    }
    out[n++] = '"';
    return n;
}

/* The utterance heard so far, without surrounding blanks and line ends, as JSON; then forgotten. */
static const char *answer(VoskRecognizer *rec, int words) {
    const char *text = rec->heard ? rec->heard : "";
    size_t start = 0, end = rec->size;
    while (start < end && strchr(" \t\r\n", text[start])) start++;
    while (end > start && strchr(" \t\r\n", text[end - 1])) end--;
    free(rec->json);
    rec->json = malloc(64 + (end - start) * 44); /* text and words escaped, six bytes a byte at most */
    size_t n = 0;
    n += strlen(strcpy(rec->json + n, "{\"text\": "));
    n += quote(rec->json + n, text + start, end - start);
    if (words) {
        n += strlen(strcpy(rec->json + n, ", \"result\": ["));
        for (size_t i = start, first = 1; i < end;) {
            while (i < end && strchr(" \t", text[i])) i++;
            size_t from = i;
            while (i < end && !strchr(" \t", text[i])) i++;
            if (i == from) break;
            if (!first) n += strlen(strcpy(rec->json + n, ", "));
            first = 0;
            n += strlen(strcpy(rec->json + n, "{\"word\": "));
            n += quote(rec->json + n, text + from, i - from);
            n += strlen(strcpy(rec->json + n, ", \"conf\": 1.0}"));
        }
        n += strlen(strcpy(rec->json + n, "]"));
    }
    strcpy(rec->json + n, "}");
    rec->size = 0;
    return rec->json;
}

const char *vosk_recognizer_result(VoskRecognizer *rec) { return answer(rec, 1); }

const char *vosk_recognizer_final_result(VoskRecognizer *rec) { return answer(rec, 0); }

void vosk_recognizer_reset(VoskRecognizer *rec) { rec->size = 0; }

void vosk_recognizer_free(VoskRecognizer *rec) {
    if (!rec) return;
    free(rec->heard);
    free(rec->json);
    free(rec);
}
