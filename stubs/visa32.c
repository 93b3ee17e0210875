/*
 * Stand-in for the VISA library (visa32) and the USB power sensors PLS-06, PLS-26 and PLS-50
 * that it reaches. Exports only the calls that MiVisa binds.
 * VISA_STUB_SENSORS lists the attached sensors as MODEL:SERIAL pairs separated by commas;
 * VISA_STUB_INPUT_DBM is the CW power at their input, in dBm (-20 when unset).
 */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define VI_SUCCESS 0
#define VI_ERROR_RSRC_NFOUND ((int)0xBFFF0011)
#define VI_ERROR_TMO ((int)0xBFFF0015)
#define VI_ERROR_ALLOC ((int)0xBFFF003C)
#define VI_ATTR_TMO_VALUE 0x3FFF001A
#define MAX_SESSIONS 16

static const char *models[] = { "PLS-06", "PLS-26", "PLS-50" };

/* A resource manager (rm 0) or a sensor session opened through resource manager rm. */
static struct session
{
    int open, rm, timeout, errors, len, pos;
    const char *model;
    char serial[32];
    char reply[512];
} sessions[MAX_SESSIONS];

static int new_session(int rm, int *vi)
{
    for (int i = 1; i < MAX_SESSIONS; i++)
    {
        if (!sessions[i].open)
        {
            memset(&sessions[i], 0, sizeof sessions[i]);
            sessions[i].open = 1;
            sessions[i].rm = rm;
            *vi = i;
            return VI_SUCCESS;
        }
    }
    return VI_ERROR_ALLOC;
}

static int attached(const char *model, const char *serial)
{
    char want[64], list[1024];
    const char *env = getenv("VISA_STUB_SENSORS");
    snprintf(want, sizeof want, "%s:%s", model, serial);
    snprintf(list, sizeof list, "%s", env ? env : "");
    for (char *pair = strtok(list, ","); pair; pair = strtok(NULL, ","))
    {
        if (strcmp(pair, want) == 0)
            return 1;
    }
    return 0;
}

static double input_dbm(void)
{
    const char *env = getenv("VISA_STUB_INPUT_DBM");
    return env ? atof(env) : -20.0;
}

/* True when header matches pattern, each keyword in its long form or its short (upper case) one. */
static int is(const char *header, const char *pattern)
{
    const char *header_end = header + strcspn(header, "?"), *pattern_end = pattern + strcspn(pattern, "?");
    if (strcmp(header_end, pattern_end) != 0)
        return 0;
    while (pattern < pattern_end)
    {
        size_t hl = strcspn(header, ":?"), pl = strcspn(pattern, ":?"), sl = 0;
        while (sl < pl && (pattern[sl] < 'a' || pattern[sl] > 'z'))
            sl++;
        if (!((hl == pl || hl == sl) && strncasecmp(header, pattern, hl) == 0))
            return 0;
        header += hl + (header[hl] == ':');
        pattern += pl + (pattern[pl] == ':');
    }
    return header == header_end;
}

/* The sensor: runs one command line and leaves a query's reply waiting in the session. */
static void command(struct session *s, char *line)
{
    static const char *settings[] = { "SENSe:DETector:FUNCtion", "SENSe:AVERage:COUNt:AUTO",
        "SENSe:AVERage:COUNt", "SENSe:FREQuency", "SENSe:TRACe:RESolution", "SENSe:TRACe:TIME",
        "TRIGger:SEQuence:SOURce", "TRIGger:SEQuence:LEVel", "INITiate:CONTinuous",
        "INITiate:IMMediate", "*RST" };
    char *header = line + (line[0] == ':');
    header[strcspn(header, " ")] = 0;
    if (*header == 0)
        return;
    for (size_t i = 0; i < sizeof settings / sizeof settings[0]; i++)
    {
        if (is(header, settings[i]))
            return;
    }
    s->pos = 0;
    s->len = 0;
    if (is(header, "*CLS"))
        s->errors = 0;
    else if (is(header, "*IDN?"))
        s->len = sprintf(s->reply, "Stand-in,%s,%s,1.0\n", s->model, s->serial);
    else if (is(header, "*OPC?"))
        s->len = sprintf(s->reply, "1\n");
    else if (is(header, "UNIT:POWer?"))
        s->len = sprintf(s->reply, "DBM\n");
    else if (is(header, "FETCh:SCALar:POWer:AC?") || is(header, "FETCh?"))
        s->len = sprintf(s->reply, "%.2f\n", input_dbm());
    else if (is(header, "SYSTem:ERRor?") && s->errors > 0)
    {
        s->errors--;
        s->len = sprintf(s->reply, "-113,\"Undefined header\"\n");
    }
    else if (is(header, "SYSTem:ERRor?"))
        s->len = sprintf(s->reply, "0,\"No error\"\n");
    else if (is(header, "TRACe:DATA?"))
    {
        /* 100 samples of big-endian IEEE-754 float32 */
        float sample = (float)input_dbm();
        unsigned char bytes[4];
        memcpy(bytes, &sample, 4);
        s->len = sprintf(s->reply, "#3400");
        for (int k = 0; k < 100; k++)
        {
            for (int j = 0; j < 4; j++)
                s->reply[s->len++] = bytes[3 - j];
        }
        s->reply[s->len++] = '\n';
    }
    else
        s->errors++;
}

/* Copies up to count bytes of the waiting reply; nothing waiting is a timeout. */
static int take(struct session *s, char *buf, unsigned int count, unsigned int *got)
{
    unsigned int n = (unsigned int)(s->len - s->pos);
    *got = 0;
    if (n == 0)
        return VI_ERROR_TMO;
    *got = n < count ? n : count;
    memcpy(buf, s->reply + s->pos, *got);
    s->pos += *got;
    return VI_SUCCESS;
}

static int write_lines(int vi, const char *text)
{
    char copy[1024];
    snprintf(copy, sizeof copy, "%s", text);
    for (char *next, *line = copy; line; line = next)
    {
        next = strchr(line, '\n');
        if (next)
            *next++ = 0;
        command(&sessions[vi], line);
    }
    return VI_SUCCESS;
}

/* "%T": the whole waiting reply as a string, the one read format the programs use. */
static int read_text(int vi, char *arg)
{
    unsigned int got;
    int status = take(&sessions[vi], arg, sizeof sessions[vi].reply, &got);
    arg[got] = 0;
    return status;
}

int viOpenDefaultRM(int *sesn)
{
    return new_session(0, sesn);
}

int viOpen(int sesn, const char *name, short mode, int timeout, int *vi)
{
    unsigned int vendor, product;
    char serial[32];
    int end = -1;
    (void)mode;
    (void)timeout;
    sscanf(name, "USB0::0x%x::0x%x::%31[^:]::0::INSTR%n", &vendor, &product, serial, &end);
    if (end < 0 || name[end] != 0 || vendor != 0x2b70 || product < 0x20 || product > 0x22
        || !attached(models[product - 0x20], serial))
        return VI_ERROR_RSRC_NFOUND;
    int status = new_session(sesn, vi);
    if (status == VI_SUCCESS)
    {
        sessions[*vi].model = models[product - 0x20];
        strcpy(sessions[*vi].serial, serial);
    }
    return status;
}

int viClose(int vi)
{
    for (int i = 1; i < MAX_SESSIONS; i++)
    {
        if (sessions[i].rm == vi)
            sessions[i].open = 0;
    }
    sessions[vi].open = 0;
    return VI_SUCCESS;
}

int viSetAttribute(int vi, int attr, int value)
{
    if (attr == VI_ATTR_TMO_VALUE)
        sessions[vi].timeout = value;
    return VI_SUCCESS;
}

int viStatusDesc(int vi, int status, char *desc)
{
    (void)vi;
    if (status == VI_SUCCESS)
        strcpy(desc, "VI_SUCCESS: the call completed.");
    else if (status == VI_ERROR_RSRC_NFOUND)
        strcpy(desc, "VI_ERROR_RSRC_NFOUND: no attached device answers to this resource name.");
    else if (status == VI_ERROR_TMO)
        strcpy(desc, "VI_ERROR_TMO: no reply was waiting to be read.");
    else if (status == VI_ERROR_ALLOC)
        strcpy(desc, "VI_ERROR_ALLOC: no free session is left.");
    else
        sprintf(desc, "Unknown status 0x%08X.", (unsigned int)status);
    return VI_SUCCESS;
}

int viPrintf(int vi, const char *fmt, ...)
{
    char text[1024];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(text, sizeof text, fmt, ap);
    va_end(ap);
    return write_lines(vi, text);
}

int viScanf(int vi, const char *fmt, ...)
{
    va_list ap;
    (void)fmt;
    va_start(ap, fmt);
    int status = read_text(vi, va_arg(ap, char *));
    va_end(ap);
    return status;
}

/* The write format is sent as it is; the read format's argument is the first one. */
int viQueryf(int vi, const char *writeFmt, const char *readFmt, ...)
{
    va_list ap;
    (void)readFmt;
    write_lines(vi, writeFmt);
    va_start(ap, readFmt);
    int status = read_text(vi, va_arg(ap, char *));
    va_end(ap);
    return status;
}

int viRead(int vi, unsigned char *buf, unsigned int count, unsigned int *retCount)
{
    return take(&sessions[vi], (char *)buf, count, retCount);
}
