/*
 * Stand-in for the ITM agent (KE6AGENT) and its client library ke6cpcidll.dll, which are not on
 * this machine. The agent's requests are read from standard input, one a line:
 *     <attribute group> [<subnode>]     collect the attribute group (for that subnode)
 *     shutdown                          stop the provider
 * A group that the provider did not register is reported and the next line read. The end of the
 * input is a lost agent connection: cpdll_WaitForRequest fails.
 * Each row the provider sends is printed as "row: <value> | <value> ...", and the end of each reply
 * as "end: <attribute group> <subnode>, <n> rows".
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define CP_SHUTDOWN           0
#define CP_COLLECTDATA        1
#define CP_OK                 0
#define CP_SOCKET_OPEN_FAILED -2
#define CP_STATE_ERROR        -4
#define MAX_ATTR_GROUPS       64

typedef struct Request
{
    int *handle;
    int reqType;
    char *id;
    char *requestStartedID;
    void *requestInfoHead;
    char *action;
    int shuttingDown;
    char *subnode;
} Request;

static char *attrGroups[MAX_ATTR_GROUPS];
static int *attrHandles[MAX_ATTR_GROUPS];
static int attrGroupCount = 0;
static int lastRequestId = 0;
static const char *currentGroup = "";
static char currentSubnode[512] = "";
static int rowsSent = 0;

/* print a UTF-16 string as UTF-8 */
static void printUtf16(const uint16_t *s)
{
    for (; s != NULL && *s != 0; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80)
            putchar(c);
        else if (c < 0x800)
            printf("%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000)
            printf("%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else
            printf("%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
}

int cpdll_OpenConnection(void)
{
    return CP_OK;
}

int cpdll_CloseConnection(void)
{
    printf("connection closed\n");
    fflush(stdout);
    return CP_OK;
}

int cpdll_RegisterAttrGroup(const char *attrGroup, int version, int *handle)
{
    if (attrGroupCount == MAX_ATTR_GROUPS)
        return CP_STATE_ERROR;
    attrGroups[attrGroupCount] = strdup(attrGroup);
    attrHandles[attrGroupCount++] = handle;
    return CP_OK;
}

int cpdll_RegistrationComplete(void)
{
    printf("%d attribute groups registered\n", attrGroupCount);
    fflush(stdout);
    return CP_OK;
}

int cpdll_WaitForRequest(Request **req)
{
    char line[1024], name[512], subnode[512], id[16];
    int fields, i;
    while (fgets(line, sizeof line, stdin) != NULL)
    {
        fields = sscanf(line, "%511s %511s", name, subnode);
        if (fields < 1)
            continue;
        for (i = 0; i < attrGroupCount && strcmp(attrGroups[i], name) != 0; i++)
            ;
        if (i == attrGroupCount && strcmp(name, "shutdown") != 0)
        {
            printf("unknown attribute group <%s>\n", name);
            fflush(stdout);
            continue;
        }
        *req = calloc(1, sizeof(Request));
        snprintf(id, sizeof id, "%d", ++lastRequestId);
        (*req)->id = strdup(id);
        if (i == attrGroupCount)
        {
            (*req)->reqType = CP_SHUTDOWN;
            (*req)->shuttingDown = 1;
            return CP_OK;
        }
        (*req)->reqType = CP_COLLECTDATA;
        (*req)->handle = attrHandles[i];
        (*req)->subnode = fields > 1 ? strdup(subnode) : NULL;
        currentGroup = attrGroups[i];
        strcpy(currentSubnode, fields > 1 ? subnode : "");
        rowsSent = 0;
        return CP_OK;
    }
    return CP_SOCKET_OPEN_FAILED;
}

int cpdll_SetAttributeValues(uint16_t **attrValue, int arrayLen, uint16_t *id)
{
    printf("row: ");
    for (int i = 0; i < arrayLen; i++)
    {
        printUtf16(attrValue[i]);
        printf(i + 1 < arrayLen ? " | " : "\n");
    }
    fflush(stdout);
    rowsSent++;
    return CP_OK;
}

int cpdll_SendData(const char *id)
{
    printf("end: %s %s, %d rows\n", currentGroup, currentSubnode, rowsSent);
    fflush(stdout);
    return CP_OK;
}

void cpdll_FreeRequest(Request *req)
{
    free(req->id);
    free(req->subnode);
    free(req);
}
