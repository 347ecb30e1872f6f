/*
 * Stand-in for the Blast agent's native wavedll.dll, which cannot be had on these machines.
 * It is not the agent: it answers the calls that EvteTo.Horizon.WaveLib.Net declares, from a
 * plain text status file that stands for the running agent. The file's path is taken from the
 * environment variable WAVE_STATUS_FILE; its lines are "name=value" ("#" starts a comment), e.g.
 *
 *    session.bandwidthBytesPerSecond=250000
 *    session.rttSeconds=0.035
 *    encoder.encoderName=H264
 *    transport.primaryProtocol=2
 *
 * Names are "<component>.<field>" with the fields of Wave.cs's status structs; "session" alone
 * is the header's session id. A field that the file does not name is zero.
 * It also exports SetDllDirectory, which Mono looks up in the process for "kernel32.dll", so this
 * library must be preloaded (stubs/run.sh does that).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define WAVE_TRUE 1
#define WAVE_FALSE 0
#define INVALID_HANDLE ((void *)(intptr_t)-1)

enum field_type { U64, U32, I32, DBL, BOOL4, STR64, STR100 };

struct field {
   const char *name;
   enum field_type type;
};

struct component {
   int id;
   const char *prefix;
   const struct field *fields;
   int count;
};

static const struct field session_fields[] = {
   { "statusFlags", U64 }, { "bandwidthBytesPerSecond", DBL }, { "rttSeconds", DBL }, { "packetLossPercent", DBL },
};
static const struct field encoder_fields[] = {
   { "statusFlags", U64 }, { "encoderName", STR64 }, { "audioOn", U32 }, { "rttSeconds", DBL }, { "bandwidth", DBL },
   { "throughput", DBL }, { "frameInterval", DBL }, { "frameBufferChangeInterval", DBL }, { "pollInterval", DBL },
   { "audioStarted", BOOL4 },
};
static const struct field transport_fields[] = {
   { "statusFlags", U64 }, { "brokerProtocol", U32 }, { "primaryProtocol", U32 }, { "secondaryProtocol", U32 },
   { "clientFacingPort", I32 }, { "startPort", I32 }, { "endPort", I32 },
};
static const struct field config_fields[] = {
   { "dataSize", U32 }, { "serialNumber", U32 },
};
static const struct field display_fields[] = {
   { "statusFlags", U64 }, { "currentScreens", STR100 }, { "currentNrScreens", U32 },
   { "requestedScreens", STR100 }, { "requestedNrScreens", U32 },
};

#define COUNT(a) (int)(sizeof(a) / sizeof((a)[0]))
static const struct component components[] = {
   { 0x1004, "session", session_fields, COUNT(session_fields) },
   { 0x1005, "encoder", encoder_fields, COUNT(encoder_fields) },
   { 0x100B, "transport", transport_fields, COUNT(transport_fields) },
   { 0x100A, "config", config_fields, COUNT(config_fields) },
   { 0x100C, "display", display_fields, COUNT(display_fields) },
};

/* The header every status struct starts with: component, command, size, session. */
#define HEADER_SIZE 16

static int field_size(enum field_type type)
{
   switch (type) {
   case U64: case DBL: return 8;
   case STR64: return 64;
   case STR100: return 100;
   default: return 4;
   }
}

static int struct_size(const struct component *c)
{
   int size = HEADER_SIZE;
   for (int i = 0; i < c->count; i++)
      size += field_size(c->fields[i].type);
   return size;
}

struct wave {
   char path[4096];
};

static int exists(const char *path)
{
   struct stat st;
   return path != NULL && stat(path, &st) == 0;
}

static int is_directory(const char *path)
{
   struct stat st;
   return path != NULL && stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

int SetDllDirectory(const char *path)
{
   return is_directory(path) ? WAVE_TRUE : WAVE_FALSE;
}

int WaveDll_InitLog(const char *logName, const char *logDir)
{
   (void)logName;
   return is_directory(logDir) ? WAVE_TRUE : WAVE_FALSE;
}

void *WaveDll_Init(void)
{
   const char *path = getenv("WAVE_STATUS_FILE");
   if (!exists(path) || strlen(path) >= sizeof(((struct wave *)0)->path))
      return INVALID_HANDLE;
   struct wave *wave = calloc(1, sizeof(struct wave));
   if (wave == NULL)
      return INVALID_HANDLE;
   strcpy(wave->path, path);
   return wave;
}

int WaveDll_Exit(void *handle)
{
   if (handle == NULL || handle == INVALID_HANDLE)
      return WAVE_FALSE;
   free(handle);
   return WAVE_TRUE;
}

static void put_field(unsigned char *at, enum field_type type, const char *text)
{
   switch (type) {
   case U64: { uint64_t v = strtoull(text, NULL, 0); memcpy(at, &v, 8); break; }
   case DBL: { double v = strtod(text, NULL); memcpy(at, &v, 8); break; }
   case U32: case BOOL4: { uint32_t v = (uint32_t)strtoul(text, NULL, 0); memcpy(at, &v, 4); break; }
   case I32: { int32_t v = (int32_t)strtol(text, NULL, 0); memcpy(at, &v, 4); break; }
   case STR64: case STR100: strncpy((char *)at, text, field_size(type) - 1); break;
   }
}

/* Fills the named field, or the header's session id, of component c from one "name=value" line. */
static void put_line(const struct component *c, unsigned char *buffer, char *line)
{
   char *value = strchr(line, '=');
   if (line[0] == '#' || value == NULL)
      return;
   *value++ = '\0';
   value[strcspn(value, "\r\n")] = '\0';

   if (strcmp(line, "session") == 0) {
      put_field(buffer + 12, U32, value);
      return;
   }
   size_t prefix = strlen(c->prefix);
   if (strncmp(line, c->prefix, prefix) != 0 || line[prefix] != '.')
      return;
   int offset = HEADER_SIZE;
   for (int i = 0; i < c->count; i++) {
      if (strcmp(line + prefix + 1, c->fields[i].name) == 0) {
         put_field(buffer + offset, c->fields[i].type, value);
         return;
      }
      offset += field_size(c->fields[i].type);
   }
}

int WaveDll_GetStatus(void *handle, int componentId, void *buffer, int *size)
{
   const struct component *c = NULL;
   if (handle == NULL || handle == INVALID_HANDLE || buffer == NULL || size == NULL)
      return WAVE_FALSE;
   for (int i = 0; i < COUNT(components); i++)
      if (components[i].id == componentId)
         c = &components[i];
   if (c == NULL || *size < struct_size(c))
      return WAVE_FALSE;

   FILE *file = fopen(((struct wave *)handle)->path, "r");
   if (file == NULL)
      return WAVE_FALSE;

   unsigned char *out = buffer;
   uint32_t header[4] = { (uint32_t)componentId, 0, (uint32_t)struct_size(c), 0 };
   memset(out, 0, struct_size(c));
   memcpy(out, header, sizeof(header));
   char line[512];
   while (fgets(line, sizeof(line), file) != NULL)
      put_line(c, out, line);
   fclose(file);

   *size = struct_size(c);
   return WAVE_TRUE;
}
