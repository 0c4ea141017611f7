/*
 * Stand-in for kernel32's QueryDosDevice and DefineDosDevice, for running CleanGhostPort off Windows.
 * The DOS device table lives in the text file named by KERNEL32_DOS_DEVICES: one line per name,
 * "NAME<TAB>TARGET<TAB>TARGET...", its targets newest first.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define DDD_REMOVE_DEFINITION 0x2
#define DDD_EXACT_MATCH_ON_REMOVE 0x4
#define MAX_NAMES 256
#define MAX_TARGETS 16
#define MAX_LEN 1024

typedef struct { char name[MAX_LEN]; char targets[MAX_TARGETS][MAX_LEN]; int count; } Entry;

static Entry table[MAX_NAMES];
static int entries;

static const char *table_path(void) { return getenv("KERNEL32_DOS_DEVICES"); }

static void load(void)
{
    char line[MAX_LEN * 4];
    FILE *f = table_path() ? fopen(table_path(), "r") : NULL;
    entries = 0;
    if (!f) return;
    while (entries < MAX_NAMES && fgets(line, sizeof line, f)) {
        Entry *e = &table[entries];
        char *field = strtok(line, "\t\r\n");
        if (!field) continue;
        snprintf(e->name, MAX_LEN, "%s", field);
        e->count = 0;
        while (e->count < MAX_TARGETS && (field = strtok(NULL, "\t\r\n")))
            snprintf(e->targets[e->count++], MAX_LEN, "%s", field);
        entries++;
    }
    fclose(f);
}

static int save(void)
{
    FILE *f = table_path() ? fopen(table_path(), "w") : NULL;
    if (!f) return 0;
    for (int i = 0; i < entries; i++) {
        if (table[i].count == 0) continue;
        fputs(table[i].name, f);
        for (int t = 0; t < table[i].count; t++) fprintf(f, "\t%s", table[i].targets[t]);
        fputc('\n', f);
    }
    fclose(f);
    return 1;
}

static Entry *find(const char *name)
{
    for (int i = 0; i < entries; i++)
        if (table[i].count > 0 && strcasecmp(table[i].name, name) == 0) return &table[i];
    return NULL;
}

/* Copies the name's targets, newest first, each ending in NUL and the list in a second NUL; 0 when unknown. */
unsigned int QueryDosDevice(const char *name, char *target, unsigned int max)
{
    load();
    Entry *e = name ? find(name) : NULL;
    unsigned int used = 0;
    if (!e) return 0;
    for (int t = 0; t < e->count; t++) {
        size_t len = strlen(e->targets[t]) + 1;
        if (used + len + 1 > max) return 0;
        memcpy(target + used, e->targets[t], len);
        used += len;
    }
    target[used++] = '\0';
    return used;
}

/* Pushes a target onto the name, or removes one: the exact target, else the newest (or the first whose prefix matches). */
int DefineDosDevice(unsigned int flags, const char *name, const char *target)
{
    load();
    Entry *e = find(name);
    if (!(flags & DDD_REMOVE_DEFINITION)) {
        if (!target) return 0;
        if (!e) {
            if (entries == MAX_NAMES) return 0;
            e = &table[entries++];
            snprintf(e->name, MAX_LEN, "%s", name);
            e->count = 0;
        }
        if (e->count == MAX_TARGETS) return 0;
        memmove(e->targets[1], e->targets[0], sizeof e->targets[0] * e->count++);
        snprintf(e->targets[0], MAX_LEN, "%s", target);
        return save();
    }
    if (!e) return 0;
    int hit = -1;
    for (int t = 0; t < e->count && hit < 0; t++) {
        if (!target) hit = t;
        else if (flags & DDD_EXACT_MATCH_ON_REMOVE) { if (strcmp(e->targets[t], target) == 0) hit = t; }
        else if (strncmp(e->targets[t], target, strlen(target)) == 0) hit = t;
    }
    if (hit < 0) return 0;
    memmove(e->targets[hit], e->targets[hit + 1], sizeof e->targets[0] * (e->count - hit - 1));
    e->count--;
    return save();
}
