/*
 * STAND-IN for the Windows kernel32 private-profile (INI file) functions that IniFile calls, built
 * off Windows as libkernel32.so beside the assemblies so Mono's DllImport("kernel32") finds it.
 * It reads and writes the file on every call, with the Windows rules the callers rely on:
 *  - sections and keys match without case; names and values lose surrounding blanks; lines that
 *    start with ';' are comments;
 *  - GetPrivateProfileString returns the count of characters copied, without the final null. A
 *    missing file, section or key gives the default. A value that does not fit is cut to size - 1
 *    characters (count size - 1). A null section gives every section name, each ending in a null,
 *    plus a final null; a list that does not fit ends in two nulls and counts size - 2. A null key
 *    lists the section's key names the same way;
 *  - WritePrivateProfileString replaces the key's line, adds it at the end of its section or adds
 *    the section at the end of the file, creating the file on the first write. A null value
 *    deletes the key and a null key deletes the whole section. Lines are written with CRLF.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

typedef struct
{
    char **lines;
    int count;
} IniLines;

static char *trim(char *text)
{
    char *end;
    while (isspace((unsigned char)*text)) text++;
    end = text + strlen(text);
    while (end > text && isspace((unsigned char)end[-1])) end--;
    *end = '\0';
    return text;
}

/* Reads the file into lines without their line ends; a missing file gives no lines. */
static int read_lines(const char *path, IniLines *ini)
{
    FILE *file = fopen(path, "rb");
    char *line = NULL;
    size_t capacity = 0;
    ssize_t length;

    ini->lines = NULL;
    ini->count = 0;
    if (file == NULL) return 0;
    while ((length = getline(&line, &capacity, file)) >= 0)
    {
        while (length > 0 && (line[length - 1] == '\n' || line[length - 1] == '\r')) line[--length] = '\0';
        ini->lines = realloc(ini->lines, sizeof(char *) * (ini->count + 1));
        ini->lines[ini->count++] = strdup(line);
    }
    free(line);
    fclose(file);
    return 1;
}

static void free_lines(IniLines *ini)
{
    for (int i = 0; i < ini->count; i++) free(ini->lines[i]);
    free(ini->lines);
}

/* The section name of a "[name]" line in a scratch copy, or NULL for any other line. */
static char *section_of(const char *line, char *scratch, size_t size)
{
    char *text, *close;
    snprintf(scratch, size, "%s", line);
    text = trim(scratch);
    if (*text != '[' || (close = strrchr(text, ']')) == NULL) return NULL;
    *close = '\0';
    return trim(text + 1);
}

/* Splits a "key=value" line into trimmed parts in a scratch copy; 0 for comments and other lines. */
static int key_of(const char *line, char *scratch, size_t size, char **key, char **value)
{
    char *text, *equals;
    snprintf(scratch, size, "%s", line);
    text = trim(scratch);
    if (*text == ';' || *text == '[' || (equals = strchr(text, '=')) == NULL) return 0;
    *equals = '\0';
    *key = trim(text);
    *value = trim(equals + 1);
    return 1;
}

/* Appends a name and its null to a list buffer; returns 0 once the buffer is full. */
static int add_name(char *buffer, int size, int *used, const char *name)
{
    int length = (int)strlen(name);
    if (*used + length + 2 > size) return 0;
    memcpy(buffer + *used, name, length + 1);
    *used += length + 1;
    return 1;
}

/* Ends a null-separated list: a final null, or, when cut, two nulls and a count of size - 2. */
static int end_list(char *buffer, int size, int used, int complete)
{
    if (size < 2)
    {
        if (size == 1) buffer[0] = '\0';
        return 0;
    }
    if (complete)
    {
        buffer[used] = '\0';
        return used;
    }
    buffer[size - 2] = '\0';
    buffer[size - 1] = '\0';
    return size - 2;
}

static int copy_value(char *buffer, int size, const char *value)
{
    int length = (int)strlen(value);
    if (size <= 0) return 0;
    if (length > size - 1) length = size - 1;
    memcpy(buffer, value, length);
    buffer[length] = '\0';
    return length;
}

int GetPrivateProfileString(const char *section, const char *key, const char *defaultValue, char *buffer, int size, const char *path)
{
    IniLines ini;
    char scratch[32768];
    char *name, *lineKey, *lineValue;
    int inSection = 0, used = 0, complete = 1, result = -1;

    read_lines(path, &ini);
    for (int i = 0; i < ini.count && complete; i++)
    {
        if ((name = section_of(ini.lines[i], scratch, sizeof scratch)) != NULL)
        {
            if (section == NULL) complete = add_name(buffer, size, &used, name);
            inSection = section != NULL && strcasecmp(name, section) == 0;
            continue;
        }
        if (!inSection || !key_of(ini.lines[i], scratch, sizeof scratch, &lineKey, &lineValue)) continue;
        if (key == NULL)
        {
            complete = add_name(buffer, size, &used, lineKey);
        }
        else if (strcasecmp(lineKey, key) == 0)
        {
            result = copy_value(buffer, size, lineValue);
            break;
        }
    }
    free_lines(&ini);

    if (section == NULL || key == NULL) return end_list(buffer, size, used, complete);
    return result >= 0 ? result : copy_value(buffer, size, defaultValue == NULL ? "" : defaultValue);
}

long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    IniLines ini;
    char scratch[32768];
    char *name, *lineKey, *lineValue, *newLine = NULL;
    int inSection = 0, sectionFound = 0, done = 0;
    FILE *file;

    if (section == NULL) return 0;
    read_lines(path, &ini);
    if (key != NULL && value != NULL)
    {
        newLine = malloc(strlen(key) + strlen(value) + 2);
        sprintf(newLine, "%s=%s", key, value);
    }

    file = fopen(path, "wb");
    if (file == NULL)
    {
        free_lines(&ini);
        free(newLine);
        return 0;
    }

    for (int i = 0; i < ini.count; i++)
    {
        if ((name = section_of(ini.lines[i], scratch, sizeof scratch)) != NULL)
        {
            if (inSection && !done && newLine != NULL) fprintf(file, "%s\r\n", newLine);
            if (inSection) done = 1;
            inSection = strcasecmp(name, section) == 0;
            sectionFound |= inSection;
            if (inSection && key == NULL) continue;
        }
        else if (inSection)
        {
            if (key == NULL) continue;
            if (!done && key_of(ini.lines[i], scratch, sizeof scratch, &lineKey, &lineValue) && strcasecmp(lineKey, key) == 0)
            {
                if (newLine != NULL) fprintf(file, "%s\r\n", newLine);
                done = 1;
                continue;
            }
        }
        fprintf(file, "%s\r\n", ini.lines[i]);
    }
    if (!done && newLine != NULL)
    {
        if (!sectionFound) fprintf(file, "[%s]\r\n", section);
        fprintf(file, "%s\r\n", newLine);
    }
    free(newLine);
    fclose(file);
    free_lines(&ini);
    return 1;
}
