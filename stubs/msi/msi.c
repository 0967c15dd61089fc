/*
 * A plain stand-in for Windows Installer's msi.dll, which these machines lack.
 * It holds only what DTF's Session calls for Log, its property indexer and
 * EvaluateCondition, so that a custom action can run on a host that does
 * Windows Installer's part. Built with gcc into libmsi.so beside the assembly.
 * Strings are UTF-16, as DTF marshals them.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_MORE_DATA 234
#define FIRST_RECORD_HANDLE 0x100000

typedef struct Property
{
    int session;
    uint16_t *name;
    uint16_t *value;
    struct Property *next;
} Property;

typedef struct Record
{
    int handle;
    unsigned int count;
    uint16_t **fields;
    struct Record *next;
} Record;

static Property *properties;
static Record *records;
static int nextRecordHandle = FIRST_RECORD_HANDLE;
static const uint16_t empty[1];

static size_t Length(const uint16_t *text)
{
    size_t length = 0;
    while (text[length] != 0)
    {
        length++;
    }
    return length;
}

static uint16_t *Copy(const uint16_t *text)
{
    size_t size = (Length(text) + 1) * sizeof(uint16_t);
    return memcpy(malloc(size), text, size);
}

static int Equal(const uint16_t *left, const uint16_t *right)
{
    size_t length = Length(left);
    return length == Length(right) && memcmp(left, right, length * sizeof(uint16_t)) == 0;
}

static Property *FindProperty(int hInstall, const uint16_t *name)
{
    Property *property;
    for (property = properties; property != NULL; property = property->next)
    {
        if (property->session == hInstall && Equal(property->name, name))
        {
            return property;
        }
    }
    return NULL;
}

static const uint16_t *PropertyValue(int hInstall, const uint16_t *name)
{
    Property *property = FindProperty(hInstall, name);
    return property != NULL ? property->value : empty;
}

static Record *FindRecord(int hRecord)
{
    Record *record;
    for (record = records; record != NULL; record = record->next)
    {
        if (record->handle == hRecord)
        {
            return record;
        }
    }
    return NULL;
}

/* Writes a UTF-16 line to standard output as UTF-8. */
static void PrintLine(const uint16_t *text)
{
    for (; *text != 0; text++)
    {
        unsigned int c = *text;
        if (c < 0x80)
        {
            putchar(c);
        }
        else if (c < 0x800)
        {
            putchar(0xC0 | (c >> 6));
            putchar(0x80 | (c & 0x3F));
        }
        else
        {
            putchar(0xE0 | (c >> 12));
            putchar(0x80 | ((c >> 6) & 0x3F));
            putchar(0x80 | (c & 0x3F));
        }
    }
    putchar('\n');
    fflush(stdout);
}

/* Every action that runs here is an immediate one. */
int MsiGetMode(int hInstall, unsigned int iRunMode)
{
    return 0;
}

int MsiCreateRecord(unsigned int cParams)
{
    Record *record = malloc(sizeof(Record));
    record->handle = nextRecordHandle++;
    record->count = cParams;
    record->fields = calloc(cParams + 1, sizeof(uint16_t *));
    record->next = records;
    records = record;
    return record->handle;
}

unsigned int MsiRecordGetFieldCount(int hRecord)
{
    Record *record = FindRecord(hRecord);
    return record != NULL ? record->count : (unsigned int)-1;
}

unsigned int MsiRecordSetString(int hRecord, unsigned int iField, const uint16_t *szValue)
{
    Record *record = FindRecord(hRecord);
    if (record == NULL || iField > record->count)
    {
        return 1;
    }
    free(record->fields[iField]);
    record->fields[iField] = Copy(szValue != NULL ? szValue : empty);
    return 0;
}

unsigned int MsiCloseHandle(int hAny)
{
    Record **link;
    for (link = &records; *link != NULL; link = &(*link)->next)
    {
        if ((*link)->handle == hAny)
        {
            Record *record = *link;
            unsigned int field;
            *link = record->next;
            for (field = 0; field <= record->count; field++)
            {
                free(record->fields[field]);
            }
            free(record->fields);
            free(record);
            break;
        }
    }
    return 0;
}

/* The log: field 0 of the record is the line. */
int MsiProcessMessage(int hInstall, unsigned int eMessageType, int hRecord)
{
    Record *record = FindRecord(hRecord);
    if (record != NULL && record->fields[0] != NULL)
    {
        PrintLine(record->fields[0]);
    }
    return 1;
}

unsigned int MsiSetProperty(int hInstall, const uint16_t *szName, const uint16_t *szValue)
{
    Property *property = FindProperty(hInstall, szName);
    if (property == NULL)
    {
        property = malloc(sizeof(Property));
        property->session = hInstall;
        property->name = Copy(szName);
        property->next = properties;
        properties = property;
    }
    else
    {
        free(property->value);
    }
    property->value = Copy(szValue != NULL ? szValue : empty);
    return 0;
}

unsigned int MsiGetProperty(int hInstall, const uint16_t *szName, uint16_t *szValueBuf, unsigned int *pcchValueBuf)
{
    const uint16_t *value = PropertyValue(hInstall, szName);
    unsigned int length = Length(value);
    if (*pcchValueBuf <= length)
    {
        *pcchValueBuf = length;
        return ERROR_MORE_DATA;
    }
    memcpy(szValueBuf, value, (length + 1) * sizeof(uint16_t));
    *pcchValueBuf = length;
    return 0;
}

/* A condition here is a property name: true when that property is set. */
unsigned int MsiEvaluateCondition(int hInstall, const uint16_t *szCondition)
{
    return PropertyValue(hInstall, szCondition)[0] != 0 ? 1 : 0;
}
