/* A stand-in for the native library AlraLioDevice.dll and the colour-measuring devices behind it,
   which cannot be had here. It holds one shared device center with two simulated devices, queues
   the commands sent to them and carries them out in the run loop, measures the samples named in
   the environment variable ALRALIO_SAMPLE, and writes its log to a file. Built by
   AlraLioDevice.targets as libAlraLioDevice.dll.so. */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdarg.h>
#include <stdatomic.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

enum { STRING, ARRAY, CENTER, DEVICE, COMMAND, RECEIPT, RESPONSE, SET, COLOR };
static const char *kind_names[] = { "string", "array", "device center", "device", "command", "receipt",
  "response", "measurement set", "colour" };
enum { CALIBRATE, SET_MODE, SET_ATTRIBUTE, GET_SUPPORTED_COMMANDS, MEASURE, COMMAND_KINDS };
static const char *command_names[] = { "Calibrate", "SetMode", "SetAttribute", "GetSupportedCommands", "Measure" };
enum { NO_ERROR, CANNOT_CALIBRATE_ON_BUTTON_PRESS, NO_SUCH_MODE, TIMED_OUT };
enum { LOG_ERROR, LOG_INFO, LOG_DEBUG };
static const char *level_names[] = { "ERROR", "INFO", "DEBUG" };

/* The fields of each kind of object. */
enum { SOURCE = 0 };
enum { NAME = 0, SERIAL, MODE, MODES };
enum { ARGUMENT = 0, VALUE };
enum { TICKET = 0 };
enum { RESPONSE_COMMAND = 0, RESPONSE_SET, RESPONSE_DATA };
enum { SPACE = 0, VALUES, RANGE, ILLUMINANT, OBSERVER };

#define ITEMS 64
#define FIELDS 5
#define WATCHERS 64
#define JOBS 256

/* Every handle is a counted object; its fields and items are references it owns. */
typedef struct obj
{
  int kind;
  atomic_int refs;
  char *text;                /* a string's text */
  int number;                /* a command's kind, a response's code, a device's calibration status */
  int calibrates;            /* a device calibrates on a calibrate command */
  int count;                 /* items in use */
  struct obj *item[ITEMS];   /* an array's or set's items; a device's or colour's attributes, name then value */
  struct obj *field[FIELDS]; /* by the enums above */
  struct obj *device;        /* the device a command goes to, which the center owns */
} obj;

typedef void (*observer_callback)(void *observer, obj *item);
typedef void (*response_callback)(obj *response, void *user_data);

typedef struct
{
  void *observer;
  char *name; /* null for every device */
  observer_callback callback;
  int background;
  unsigned pending; /* a device observer's devices not yet delivered, one bit a device */
} watcher;

typedef struct
{
  watcher w[WATCHERS];
  int count;
} watchers;

typedef struct
{
  obj *command, *receipt;
  response_callback callback;
  void *user_data;
  double deadline; /* zero for none */
} job;

typedef struct
{
  watcher w;
  obj *response;
} delivery;

static pthread_once_t once = PTHREAD_ONCE_INIT;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static obj *center;
static watchers device_watchers, response_watchers;
static job jobs[JOBS];
static int job_count, tickets, color_ids;
static atomic_int stopped;
static char *log_path;
static int log_level = LOG_INFO;

static void log_line(int level, const char *format, ...)
{
  if (!log_path || level > log_level) return;
  FILE *file = fopen(log_path, "a");
  if (!file) return;
  va_list args;
  va_start(args, format);
  fprintf(file, "%s ", level_names[level]);
  vfprintf(file, format, args);
  fputc('\n', file);
  va_end(args);
  fclose(file);
}

void XRLogSetOutputFile(const char *path)
{
  free(log_path);
  log_path = path ? strdup(path) : NULL;
}

void XRLogSetLevel(int level)
{
  log_level = level;
}

static obj *new_obj(int kind)
{
  obj *o = calloc(1, sizeof *o);
  o->kind = kind;
  atomic_init(&o->refs, 1);
  return o;
}

obj *XRRetain(obj *o)
{
  if (o) atomic_fetch_add(&o->refs, 1);
  return o;
}

void XRRelease(obj *o)
{
  if (!o || atomic_fetch_sub(&o->refs, 1) != 1) return;
  for (int i = 0; i < o->count; i++) XRRelease(o->item[i]);
  for (int i = 0; i < FIELDS; i++) XRRelease(o->field[i]);
  free(o->text);
  free(o);
}

static obj *string(const char *text)
{
  obj *s = new_obj(STRING);
  s->text = strdup(text);
  return s;
}

static obj *number_string(long number)
{
  char text[24];
  snprintf(text, sizeof text, "%ld", number);
  return string(text);
}

static const char *text_of(obj *s)
{
  return s ? s->text : NULL;
}

obj *XRStringCreateWithCString(const char *text)
{
  return text ? string(text) : NULL;
}

const char *XRStringGetCString(obj *s)
{
  return text_of(s);
}

/* Takes over the caller's reference to the item. */
static obj *append(obj *array, obj *item)
{
  if (array->count < ITEMS) array->item[array->count++] = item;
  else XRRelease(item);
  return array;
}

static obj *array_of(const char **texts, int count)
{
  obj *array = new_obj(ARRAY);
  for (int i = 0; i < count; i++) append(array, string(texts[i]));
  return array;
}

int XRArrayGetCount(obj *array)
{
  return array ? array->count : 0;
}

obj *XRArrayGetItemAtIndex(obj *array, int index)
{
  return array->item[index];
}

static obj *attribute(obj *o, const char *name)
{
  for (int i = 0; i + 1 < o->count; i += 2)
    if (name && !strcmp(o->item[i]->text, name)) return o->item[i + 1];
  return NULL;
}

/* Takes over the caller's reference to the value. */
static void set_attribute(obj *o, const char *name, obj *value)
{
  for (int i = 0; i + 1 < o->count; i += 2)
    if (!strcmp(o->item[i]->text, name))
    {
      XRRelease(o->item[i + 1]);
      o->item[i + 1] = value;
      return;
    }
  append(o, string(name));
  append(o, value);
}

obj *XRCopyDescription(obj *o)
{
  char detail[400], text[512];
  switch (o->kind)
  {
    case STRING: snprintf(detail, sizeof detail, "\"%s\"", o->text); break;
    case CENTER: snprintf(detail, sizeof detail, "source %s", text_of(o->field[SOURCE])); break;
    case DEVICE: snprintf(detail, sizeof detail, "name %s, serial number %s", o->field[NAME]->text, o->field[SERIAL]->text); break;
    case COMMAND: snprintf(detail, sizeof detail, "%s", command_names[o->number]); break;
    case RECEIPT: snprintf(detail, sizeof detail, "ticket %s", o->field[TICKET]->text); break;
    case RESPONSE: snprintf(detail, sizeof detail, "code %d", o->number); break;
    case COLOR: snprintf(detail, sizeof detail, "%s", o->field[SPACE]->text); break;
    default: snprintf(detail, sizeof detail, "%d items", o->count);
  }
  snprintf(text, sizeof text, "%s %p, retain count %d: %s", kind_names[o->kind], (void *)o, atomic_load(&o->refs), detail);
  return string(text);
}

void XRShow(obj *o)
{
  obj *description = XRCopyDescription(o);
  printf("%s\n", description->text);
  fflush(stdout);
  XRRelease(description);
}

static obj *make_device(const char *name, const char *serial, const char **modes, int mode_count, int calibrates)
{
  obj *device = new_obj(DEVICE);
  device->field[NAME] = string(name);
  device->field[SERIAL] = string(serial);
  device->field[MODES] = array_of(modes, mode_count);
  device->field[MODE] = XRRetain(device->field[MODES]->item[0]);
  device->calibrates = calibrates;
  append(center, device);
  return device;
}

static void start(void)
{
  static const char *spectro_modes[] = { "Reflective", "Emissive", "Ambient" };
  static const char *colorimeter_modes[] = { "Reflective" };
  center = new_obj(CENTER);
  obj *spectro = make_device("Spectro-A", "SA-1001", spectro_modes, 3, 1);
  set_attribute(spectro, "DisplayName", string("Stand-in Spectro A"));
  set_attribute(spectro, "ModelName", string("SSA-100"));
  set_attribute(spectro, "ChipId", string("5A17C0DE"));
  set_attribute(spectro, "Firmware", string("2.4.1"));
  set_attribute(spectro, "Bootloader", string("1.0.3"));
  obj *colorimeter = make_device("Colorimeter-B", "SB-2002", colorimeter_modes, 1, 0);
  set_attribute(colorimeter, "Firmware", string("1.1.0"));
}

obj *XRDeviceCenterGetDistributedCenter(void)
{
  pthread_once(&once, start);
  return center;
}

void XRDeviceCenterRegisterSourceName(obj *c, obj *name)
{
  pthread_mutex_lock(&lock);
  XRRelease(c->field[SOURCE]);
  c->field[SOURCE] = XRRetain(name);
  pthread_mutex_unlock(&lock);
  log_line(LOG_INFO, "source registered: %s", text_of(name));
}

static int same_name(const char *a, const char *b)
{
  return a == b || (a && b && !strcmp(a, b));
}

static int find(watchers *table, void *observer, const char *name)
{
  for (int i = 0; i < table->count; i++)
    if (table->w[i].observer == observer && same_name(table->w[i].name, name)) return i;
  return -1;
}

/* Called with the lock held. */
static watcher *watch(watchers *table, void *observer, obj *name, observer_callback callback, int background, const char *what)
{
  const char *n = text_of(name);
  if (find(table, observer, n) >= 0 || table->count == WATCHERS)
  {
    log_line(LOG_ERROR, "%s observer for %s refused: already registered", what, n ? n : "every device");
    return NULL;
  }
  table->w[table->count] = (watcher){ observer, n ? strdup(n) : NULL, callback, background, 0 };
  return &table->w[table->count++];
}

static void unwatch(watchers *table, void *observer, obj *name)
{
  pthread_mutex_lock(&lock);
  int i = find(table, observer, text_of(name));
  if (i >= 0)
  {
    free(table->w[i].name);
    table->w[i] = table->w[--table->count];
  }
  pthread_mutex_unlock(&lock);
}

signed char XRDeviceCenterRegisterDeviceObserver(obj *c, void *observer, obj *name, observer_callback callback)
{
  pthread_mutex_lock(&lock);
  watcher *w = watch(&device_watchers, observer, name, callback, 0, "device");
  for (int i = 0; w && i < center->count; i++)
    if (!w->name || !strcmp(w->name, center->item[i]->field[NAME]->text)) w->pending |= 1u << i;
  pthread_mutex_unlock(&lock);
  return w != NULL;
}

void XRDeviceCenterUnregisterDeviceObserver(obj *c, void *observer, obj *name)
{
  unwatch(&device_watchers, observer, name);
}

signed char XRDeviceCenterRegisterCommandResponseObserver(obj *c, void *observer, obj *name, observer_callback callback,
  signed char background)
{
  pthread_mutex_lock(&lock);
  watcher *w = watch(&response_watchers, observer, name, callback, background, "command response");
  pthread_mutex_unlock(&lock);
  return w != NULL;
}

void XRDeviceCenterUnregisterCommandResponseObserver(obj *c, void *observer, obj *name)
{
  unwatch(&response_watchers, observer, name);
}

static double now(void)
{
  struct timespec t;
  clock_gettime(CLOCK_MONOTONIC, &t);
  return t.tv_sec + t.tv_nsec / 1e9;
}

static obj *send(obj *device, int kind, obj *argument, obj *value, response_callback callback, void *user_data, double timeout)
{
  obj *command = new_obj(COMMAND), *receipt = new_obj(RECEIPT);
  command->device = device;
  command->number = kind;
  command->field[ARGUMENT] = XRRetain(argument);
  command->field[VALUE] = XRRetain(value);
  pthread_mutex_lock(&lock);
  receipt->field[TICKET] = number_string(++tickets);
  int queued = job_count < JOBS;
  if (queued) jobs[job_count++] = (job){ command, receipt, callback, user_data, timeout > 0 ? now() + timeout : 0 };
  pthread_mutex_unlock(&lock);
  log_line(queued ? LOG_DEBUG : LOG_ERROR, "%s sent to %s, ticket %s%s", command_names[kind], device->field[NAME]->text,
    receipt->field[TICKET]->text, queued ? "" : ": refused, the queue is full");
  if (queued) return receipt;
  XRRelease(command);
  XRRelease(receipt);
  return NULL;
}

/* One colour for each sample in ALRALIO_SAMPLE: a colour space name and its values, samples separated by ';'. */
static obj *measure(obj *device)
{
  static const char *copied[] = { "DeviceFileID", "TextTag", "AudioFileName" };
  const char *sample = getenv("ALRALIO_SAMPLE");
  char *samples = strdup(sample ? sample : "Lab 50 0 0"), *rest = samples, *part, *save, *space, *value;
  obj *set = new_obj(SET);
  while ((part = strsep(&rest, ";")))
  {
    if (!(space = strtok_r(part, " \t", &save))) continue;
    obj *color = new_obj(COLOR), *values = new_obj(ARRAY), *range = new_obj(ARRAY);
    while ((value = strtok_r(NULL, " \t", &save))) append(values, string(value));
    if (!strcmp(space, "Reflectance"))
    {
      append(range, number_string(400));
      append(range, number_string(400 + 10 * (values->count - 1)));
      append(range, number_string(10));
    }
    color->field[SPACE] = string(space);
    color->field[VALUES] = values;
    color->field[RANGE] = range;
    color->field[ILLUMINANT] = string("D50");
    color->field[OBSERVER] = string("2");
    set_attribute(color, "ColorId", number_string(++color_ids));
    set_attribute(color, "DateSince1970", number_string(time(NULL)));
    for (int i = 0; i < 3; i++)
    {
      obj *copy = attribute(device, copied[i]);
      if (copy) set_attribute(color, copied[i], XRRetain(copy));
    }
    append(set, color);
  }
  free(samples);
  return set;
}

static void *deliver_in_background(void *argument)
{
  delivery *d = argument;
  d->w.callback(d->w.observer, d->response);
  XRRelease(d->response);
  free(d);
  return NULL;
}

static void deliver(obj *device, obj *response, job *j)
{
  watcher to[WATCHERS];
  int count = 0;
  pthread_mutex_lock(&lock);
  for (int i = 0; i < response_watchers.count; i++)
    if (!response_watchers.w[i].name || !strcmp(response_watchers.w[i].name, device->field[NAME]->text))
      to[count++] = response_watchers.w[i];
  pthread_mutex_unlock(&lock);
  for (int i = 0; i < count; i++)
  {
    if (!to[i].background)
    {
      to[i].callback(to[i].observer, response);
      continue;
    }
    pthread_t thread;
    delivery *d = malloc(sizeof *d);
    *d = (delivery){ to[i], XRRetain(response) };
    pthread_create(&thread, NULL, deliver_in_background, d);
    pthread_detach(thread);
  }
  if (j->callback) j->callback(response, j->user_data);
  log_line(response->number ? LOG_ERROR : LOG_INFO, "%s response from %s, ticket %s, delivered with code %d",
    command_names[j->command->number], device->field[NAME]->text, j->receipt->field[TICKET]->text, response->number);
}

static void carry_out(job *j)
{
  obj *device = j->command->device, *response = new_obj(RESPONSE), *mode = NULL;
  const char *argument = text_of(j->command->field[ARGUMENT]);
  response->field[RESPONSE_COMMAND] = j->command;
  if (j->deadline && now() > j->deadline) response->number = TIMED_OUT;
  else switch (j->command->number)
  {
    case CALIBRATE:
      if (device->calibrates) device->number = 1;
      else response->number = CANNOT_CALIBRATE_ON_BUTTON_PRESS;
      break;
    case SET_MODE:
      for (int i = 0; i < device->field[MODES]->count; i++)
        if (same_name(device->field[MODES]->item[i]->text, argument)) mode = device->field[MODES]->item[i];
      if (!mode)
      {
        response->number = NO_SUCH_MODE;
        break;
      }
      XRRelease(device->field[MODE]);
      device->field[MODE] = XRRetain(mode);
      break;
    case SET_ATTRIBUTE:
      set_attribute(device, argument, XRRetain(j->command->field[VALUE]));
      break;
    case GET_SUPPORTED_COMMANDS:
      response->field[RESPONSE_DATA] = array_of(command_names, COMMAND_KINDS);
      break;
    case MEASURE:
      response->field[RESPONSE_SET] = measure(device);
      break;
  }
  deliver(device, response, j);
  XRRelease(j->receipt);
  XRRelease(response);
}

/* Delivers the devices and carries out the commands queued at this moment, on the calling thread. */
void XRDeviceCenterRunLoopOnce(obj *c)
{
  struct { watcher w; obj *device; } notes[WATCHERS * 2];
  job taken[JOBS];
  int note_count = 0, job_taken;
  pthread_mutex_lock(&lock);
  for (int i = 0; i < device_watchers.count; i++)
    for (int k = 0; k < center->count; k++)
      if (device_watchers.w[i].pending & (1u << k))
      {
        notes[note_count].w = device_watchers.w[i];
        notes[note_count++].device = center->item[k];
        device_watchers.w[i].pending &= ~(1u << k);
      }
  job_taken = job_count;
  memcpy(taken, jobs, sizeof(job) * job_count);
  job_count = 0;
  pthread_mutex_unlock(&lock);
  for (int i = 0; i < note_count; i++) notes[i].w.callback(notes[i].w.observer, notes[i].device);
  for (int i = 0; i < job_taken; i++) carry_out(&taken[i]);
}

void XRDeviceCenterRunLoop(obj *c)
{
  atomic_store(&stopped, 0);
  while (!atomic_load(&stopped))
  {
    XRDeviceCenterRunLoopOnce(c);
    usleep(10000);
  }
}

void XRDeviceCenterStopRunLoop(obj *c)
{
  atomic_store(&stopped, 1);
}

obj *XRDeviceGetName(obj *device)
{
  return device->field[NAME];
}

obj *XRDeviceGetSerialNumber(obj *device)
{
  return device->field[SERIAL];
}

obj *XRDeviceGetAttribute(obj *device, obj *key)
{
  return attribute(device, text_of(key));
}

/* The simulated devices are always at hand. */
signed char XRDeviceGetAvailable(obj *device)
{
  return 1;
}

signed char XRDeviceGetEnabled(obj *device)
{
  return 1;
}

signed char XRDeviceGetConnected(obj *device)
{
  return 1;
}

int XRDeviceGetCalibrationStatus(obj *device)
{
  return device->number;
}

obj *XRDeviceGetMode(obj *device)
{
  return device->field[MODE];
}

obj *XRDeviceGetModes(obj *device)
{
  return device->field[MODES];
}

obj *XRDeviceSendCalibrateCommand(obj *device)
{
  return send(device, CALIBRATE, NULL, NULL, NULL, NULL, 0);
}

obj *XRDeviceSendSetModeCommand(obj *device, obj *mode)
{
  return send(device, SET_MODE, mode, NULL, NULL, NULL, 0);
}

obj *XRDeviceSendCommand(obj *device, obj *command)
{
  return send(device, command->number, command->field[ARGUMENT], command->field[VALUE], NULL, NULL, 0);
}

obj *XRDeviceSendSetAttributeCommand(obj *device, obj *key, obj *value)
{
  return send(device, SET_ATTRIBUTE, key, value, NULL, NULL, 0);
}

obj *XRDeviceSendGetSupportedCommandsCommand(obj *device)
{
  return send(device, GET_SUPPORTED_COMMANDS, NULL, NULL, NULL, NULL, 0);
}

obj *XRDeviceSendMeasureCommand(obj *device)
{
  return send(device, MEASURE, NULL, NULL, NULL, NULL, 0);
}

void XRDeviceSendCommandWithCallback(obj *device, obj *command, response_callback callback, void *user_data, double timeout)
{
  send(device, command->number, command->field[ARGUMENT], command->field[VALUE], callback, user_data, timeout);
}

obj *XRReceiptGetTicket(obj *receipt)
{
  return receipt->field[TICKET];
}

obj *XRDeviceCommandResponseCopyCommand(obj *response)
{
  return XRRetain(response->field[RESPONSE_COMMAND]);
}

int XRDeviceCommandResponseGetCode(obj *response)
{
  return response->number;
}

obj *XRDeviceCommandResponseCopyMeasurementSet(obj *response)
{
  return XRRetain(response->field[RESPONSE_SET]);
}

obj *XRDeviceCommandResponseGetData(obj *response)
{
  return response->field[RESPONSE_DATA];
}

int XRMeasurementSetGetCount(obj *set)
{
  return set->count;
}

obj *XRMeasurementSetGetMeasurementAtIndex(obj *set, int index)
{
  return set->item[index];
}

obj *XRMeasurementColorGetColorSpace(obj *color)
{
  return color->field[SPACE];
}

obj *XRMeasurementColorCopyValues(obj *color)
{
  return XRRetain(color->field[VALUES]);
}

obj *XRMeasurementColorCopySpectralRange(obj *color)
{
  return XRRetain(color->field[RANGE]);
}

obj *XRMeasurementColorGetIlluminant(obj *color)
{
  return color->field[ILLUMINANT];
}

obj *XRMeasurementColorGetObserver(obj *color)
{
  return color->field[OBSERVER];
}

obj *XRMeasurementColorGetAttribute(obj *color, obj *name)
{
  return attribute(color, text_of(name));
}
