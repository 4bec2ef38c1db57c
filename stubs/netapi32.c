/*
 * Stand-in for the Windows host's Netapi32.dll and advapi32.dll, so that ShareScope.Windows can
 * list shares and read share permissions when it runs under Mono on Linux. It is not part of
 * ShareScope: Mono loads it for ShareScope.Windows.dll only, through the dllmap in
 * ShareScope.Windows.dll.config.
 *
 * It serves the shares listed in the text file that SHARESCOPE_STUB_SHARES names, one share a line:
 *
 *   server|share|type|path|remark|current uses|owner SID|ACE|ACE|...
 *
 * where server is "." for this computer, type is SHARE_INFO_2's shi2_type, and each ACE is
 * "allow SID MASK FLAGS" or "deny SID MASK FLAGS" (MASK and FLAGS in C notation). A share with no
 * ACE has no DACL at all. Blank lines and lines starting with '#' are skipped.
 *
 * Functions: NetShareEnum (level 2), NetShareGetInfo (level 502), NetApiBufferFree and
 * GetSecurityDescriptorLength. Build: gcc -shared -fPIC -o libnetapi32.so netapi32.c
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define NERR_SUCCESS 0
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_BAD_NETPATH 53
#define ERROR_INVALID_LEVEL 124
#define NERR_NET_NAME_NOT_FOUND 2310

#define MAX_FIELDS 64
#define SE_DACL_PRESENT 0x0004
#define SE_SELF_RELATIVE 0x8000

typedef uint16_t wchar;

/* The layouts follow NativeMethods.cs; natural alignment gives the same offsets on 64-bit x86 and Arm. */
typedef struct {
    wchar *netname;
    uint32_t type;
    wchar *remark;
    uint32_t permissions;
    uint32_t max_uses;
    uint32_t current_uses;
    wchar *path;
    wchar *passwd;
} share_info_2;

/* SHARE_INFO_502 begins with the fields of SHARE_INFO_2. */
typedef struct {
    share_info_2 info;
    uint32_t reserved;
    void *security_descriptor;
} share_info_502;

typedef struct {
    char *fields[MAX_FIELDS];
    int count;
} share_line;

typedef struct {
    char *text;
    share_line *lines;
    int count;
    int capacity;
} share_file;

/* Reads and splits the share file; a missing file serves no server at all. */
static void load(share_file *file)
{
    const char *name = getenv("SHARESCOPE_STUB_SHARES");
    FILE *stream = name ? fopen(name, "rb") : NULL;
    file->text = NULL;
    file->lines = NULL;
    file->count = 0;
    file->capacity = 0;
    if (!stream) {
        return;
    }

    fseek(stream, 0, SEEK_END);
    long size = ftell(stream);
    fseek(stream, 0, SEEK_SET);
    file->text = calloc(1, (size_t)size + 1);
    if (file->text && fread(file->text, 1, (size_t)size, stream) != (size_t)size) {
        file->text[0] = '\0';
    }
    fclose(stream);
    if (!file->text) {
        return;
    }

    /* strtok_r: the auditor reads several servers at once, from several threads. */
    char *state = NULL;
    for (char *line = strtok_r(file->text, "\r\n", &state); line;
         line = strtok_r(NULL, "\r\n", &state)) {
        if (line[0] == '#' || line[strspn(line, " \t")] == '\0') {
            continue;
        }
        if (file->count == file->capacity) {
            int capacity = file->capacity ? file->capacity * 2 : 64;
            share_line *lines = realloc(file->lines, (size_t)capacity * sizeof *lines);
            if (!lines) {
                break;
            }
            file->lines = lines;
            file->capacity = capacity;
        }

        share_line *share = &file->lines[file->count];
        share->count = 0;
        for (char *field = line; field && share->count < MAX_FIELDS; ) {
            char *bar = strchr(field, '|');
            if (bar) {
                *bar = '\0';
            }
            share->fields[share->count++] = field;
            field = bar ? bar + 1 : NULL;
        }
        if (share->count >= 7) {
            file->count++;
        }
    }
}

static void release(share_file *file)
{
    free(file->lines);
    free(file->text);
}

static int same_text(const char *left, const char *right)
{
    for (; *left && *right; left++, right++) {
        if (tolower((unsigned char)*left) != tolower((unsigned char)*right)) {
            return 0;
        }
    }
    return *left == *right;
}

/* A null server is this computer ("."); a leading "\\" is dropped. Non-ASCII becomes '?'. */
static void server_name(const wchar *server, char *out, size_t size)
{
    size_t length = 0;
    if (!server) {
        snprintf(out, size, ".");
        return;
    }
    while (*server == '\\') {
        server++;
    }
    for (; *server && length + 1 < size; server++) {
        out[length++] = *server < 128 ? (char)*server : '?';
    }
    out[length] = '\0';
}

static int server_known(const share_file *file, const char *server)
{
    for (int i = 0; i < file->count; i++) {
        if (same_text(file->lines[i].fields[0], server)) {
            return 1;
        }
    }
    return 0;
}

/* Number of UTF-16 units for UTF-8 text, without the terminator. */
static size_t utf16_length(const char *text)
{
    size_t units = 0;
    for (const unsigned char *p = (const unsigned char *)text; *p; p++) {
        if ((*p & 0xC0) != 0x80) {
            units += (*p >= 0xF0) ? 2 : 1;
        }
    }
    return units;
}

/* Copies UTF-8 text into UTF-16 at *cursor and advances it past the terminator. */
static wchar *put_string(char **cursor, const char *text)
{
    wchar *start = (wchar *)*cursor;
    wchar *out = start;
    const unsigned char *p = (const unsigned char *)text;
    while (*p) {
        uint32_t code;
        int extra;
        if (*p < 0x80) { code = *p; extra = 0; }
        else if (*p < 0xE0) { code = *p & 0x1F; extra = 1; }
        else if (*p < 0xF0) { code = *p & 0x0F; extra = 2; }
        else { code = *p & 0x07; extra = 3; }
        p++;
        for (; extra > 0 && (*p & 0xC0) == 0x80; extra--, p++) {
            code = (code << 6) | (*p & 0x3F);
        }
        if (code >= 0x10000) {
            code -= 0x10000;
            *out++ = (wchar)(0xD800 | (code >> 10));
            *out++ = (wchar)(0xDC00 | (code & 0x3FF));
        } else {
            *out++ = (wchar)code;
        }
    }
    *out++ = 0;
    *cursor = (char *)out;
    return start;
}

static size_t string_bytes(const share_line *share)
{
    return (utf16_length(share->fields[1]) + utf16_length(share->fields[3]) + utf16_length(share->fields[4]) + 3)
        * sizeof(wchar);
}

static void fill_info(const share_line *share, char **cursor, share_info_2 *info)
{
    memset(info, 0, sizeof *info);
    info->netname = put_string(cursor, share->fields[1]);
    info->type = (uint32_t)strtoul(share->fields[2], NULL, 0);
    info->path = put_string(cursor, share->fields[3]);
    info->remark = put_string(cursor, share->fields[4]);
    info->max_uses = UINT32_MAX;
    info->current_uses = (uint32_t)strtoul(share->fields[5], NULL, 0);
}

/* Writes the binary form of a SID such as "S-1-5-21-1-2-3-1107"; returns its size, or 0 when malformed. */
static size_t put_sid(const char *text, uint8_t *out)
{
    char *end;
    if (!text || (text[0] != 'S' && text[0] != 's') || text[1] != '-') {
        return 0;
    }
    unsigned long revision = strtoul(text + 2, &end, 10);
    if (*end != '-') {
        return 0;
    }
    uint64_t authority = strtoull(end + 1, &end, 10);
    int count = 0;
    uint32_t sub[15];
    while (*end == '-' && count < 15) {
        sub[count++] = (uint32_t)strtoul(end + 1, &end, 10);
    }
    if (*end != '\0' || count == 0) {
        return 0;
    }
    if (out) {
        out[0] = (uint8_t)revision;
        out[1] = (uint8_t)count;
        for (int i = 0; i < 6; i++) {
            out[2 + i] = (uint8_t)(authority >> (8 * (5 - i)));
        }
        for (int i = 0; i < count; i++) {
            memcpy(out + 8 + 4 * i, &sub[i], 4);
        }
    }
    return 8 + 4 * (size_t)count;
}

/*
 * Builds a self-relative security descriptor from the owner and the ACE fields; returns its size.
 * With out NULL it only measures. Malformed ACEs are left out.
 */
static size_t put_descriptor(const share_line *share, uint8_t *out)
{
    size_t offset = 20;
    uint16_t control = SE_SELF_RELATIVE;
    uint32_t owner = 0;
    uint32_t dacl = 0;
    size_t owner_size = put_sid(share->fields[6], NULL);
    if (owner_size) {
        owner = (uint32_t)offset;
        if (out) {
            put_sid(share->fields[6], out + offset);
        }
        offset += owner_size;
    }

    if (share->count > 7) {
        size_t acl = offset;
        uint16_t aces = 0;
        control |= SE_DACL_PRESENT;
        dacl = (uint32_t)acl;
        offset += 8;
        for (int i = 7; i < share->count; i++) {
            char effect[8], sid[200];
            long mask, flags;
            if (sscanf(share->fields[i], "%7s %199s %li %li", effect, sid, &mask, &flags) != 4) {
                continue;
            }
            size_t sid_size = put_sid(sid, NULL);
            if (!sid_size) {
                continue;
            }
            if (out) {
                uint16_t ace_size = (uint16_t)(8 + sid_size);
                uint32_t access = (uint32_t)mask;
                out[offset] = same_text(effect, "deny") ? 1 : 0;
                out[offset + 1] = (uint8_t)flags;
                memcpy(out + offset + 2, &ace_size, 2);
                memcpy(out + offset + 4, &access, 4);
                put_sid(sid, out + offset + 8);
            }
            offset += 8 + sid_size;
            aces++;
        }
        if (out) {
            uint16_t acl_size = (uint16_t)(offset - acl);
            out[acl] = 2;
            out[acl + 1] = 0;
            memcpy(out + acl + 2, &acl_size, 2);
            memcpy(out + acl + 4, &aces, 2);
            memset(out + acl + 6, 0, 2);
        }
    }

    if (out) {
        memset(out, 0, 20);
        out[0] = 1;
        memcpy(out + 2, &control, 2);
        memcpy(out + 4, &owner, 4);
        memcpy(out + 16, &dacl, 4);
    }
    return offset;
}

int NetShareEnum(const wchar *server, int level, void **buffer, int prefmaxlen, int *entriesread,
    int *totalentries, int *resume)
{
    share_file file;
    char name[256];
    int count = 0;
    size_t size = 0;
    (void)prefmaxlen;

    *buffer = NULL;
    *entriesread = 0;
    *totalentries = 0;
    if (level != 2) {
        return ERROR_INVALID_LEVEL;
    }

    load(&file);
    server_name(server, name, sizeof name);
    for (int i = 0; i < file.count; i++) {
        if (same_text(file.lines[i].fields[0], name)) {
            count++;
            size += sizeof(share_info_2) + string_bytes(&file.lines[i]);
        }
    }
    if (count == 0) {
        release(&file);
        return ERROR_BAD_NETPATH;
    }

    /* One buffer holds the records and then their strings, so NetApiBufferFree frees it all. */
    share_info_2 *records = malloc(size);
    if (!records) {
        release(&file);
        return ERROR_NOT_ENOUGH_MEMORY;
    }
    char *cursor = (char *)(records + count);
    for (int i = 0, filled = 0; i < file.count; i++) {
        if (same_text(file.lines[i].fields[0], name)) {
            fill_info(&file.lines[i], &cursor, &records[filled++]);
        }
    }
    release(&file);

    *buffer = records;
    *entriesread = count;
    *totalentries = count;
    if (resume) {
        *resume = 0;
    }
    return NERR_SUCCESS;
}

int NetShareGetInfo(const wchar *server, const wchar *netname, int level, void **buffer)
{
    share_file file;
    char name[256], share_name[256];
    *buffer = NULL;
    if (level != 502) {
        return ERROR_INVALID_LEVEL;
    }

    load(&file);
    server_name(server, name, sizeof name);
    server_name(netname, share_name, sizeof share_name);
    if (!server_known(&file, name)) {
        release(&file);
        return ERROR_BAD_NETPATH;
    }

    for (int i = 0; i < file.count; i++) {
        share_line *share = &file.lines[i];
        if (!same_text(share->fields[0], name) || !same_text(share->fields[1], share_name)) {
            continue;
        }

        size_t strings = string_bytes(share);
        size_t descriptor_offset = (sizeof(share_info_502) + strings + 7) & ~(size_t)7;
        share_info_502 *info = malloc(descriptor_offset + put_descriptor(share, NULL));
        if (!info) {
            release(&file);
            return ERROR_NOT_ENOUGH_MEMORY;
        }

        char *cursor = (char *)(info + 1);
        fill_info(share, &cursor, &info->info);
        info->reserved = 0;
        info->security_descriptor = (char *)info + descriptor_offset;
        put_descriptor(share, info->security_descriptor);
        release(&file);
        *buffer = info;
        return NERR_SUCCESS;
    }

    release(&file);
    return NERR_NET_NAME_NOT_FOUND;
}

int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return NERR_SUCCESS;
}

/* Measures a self-relative descriptor: the end of whichever part lies furthest from its start. */
uint32_t GetSecurityDescriptorLength(const uint8_t *descriptor)
{
    uint32_t owner, group, sacl, dacl, length = 20;
    uint16_t acl_size;
    memcpy(&owner, descriptor + 4, 4);
    memcpy(&group, descriptor + 8, 4);
    memcpy(&sacl, descriptor + 12, 4);
    memcpy(&dacl, descriptor + 16, 4);
    if (owner && owner + 8 + 4u * descriptor[owner + 1] > length) {
        length = owner + 8 + 4u * descriptor[owner + 1];
    }
    if (group && group + 8 + 4u * descriptor[group + 1] > length) {
        length = group + 8 + 4u * descriptor[group + 1];
    }
    if (sacl) {
        memcpy(&acl_size, descriptor + sacl + 2, 2);
        if (sacl + acl_size > length) {
            length = sacl + acl_size;
        }
    }
    if (dacl) {
        memcpy(&acl_size, descriptor + dacl + 2, 2);
        if (dacl + acl_size > length) {
            length = dacl + acl_size;
        }
    }
    return length;
}
