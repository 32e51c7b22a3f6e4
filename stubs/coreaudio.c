/*
 * Stand-in for Windows Core Audio (the MMDevice API and the WASAPI audio client) and the ole32 entry
 * point that reaches it, CoCreateInstance (which Mono's mscorlib calls to create a [ComImport] class).
 * Built as libole32.so; Mono loads it for DllImport("ole32.dll") when its folder is on LD_LIBRARY_PATH
 * (mscorlib's imports are looked for beside mscorlib and on the library path, not beside the program).
 *
 * CoCreateInstance answers only the MMDeviceEnumerator class with a C object implementing
 * IMMDeviceEnumerator. It knows two active endpoints:
 *   - a capture endpoint, "Microphone (Stand-in Audio)", that records a steady 440 Hz tone at
 *     amplitude 0.25 (about -12 dBFS);
 *   - a render endpoint, "Speakers (Stand-in Audio)", that always plays a 1 kHz tone at amplitude 0.5;
 *     a loopback client on it records that tone.
 * Each endpoint has a friendly name (IPropertyStore), an id, an audio client (IAudioClient with
 * IAudioCaptureClient, shared mode, polled) and a peak meter (IAudioMeterInformation). Samples are
 * produced at real-time pace from CLOCK_MONOTONIC, and capture times are given in 100 ns units of
 * the same clock, which is what Mono's Stopwatch counts.
 *
 * Calling convention note: NAudio declares most of these methods without [PreserveSig], so the
 * runtime passes one more pointer after the declared arguments (the managed return value) and
 * throws on a failing HRESULT. Those methods take a trailing `int *ret` here and set it to 0.
 */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_NOTFOUND ((HRESULT)0x80070490)
#define CLASS_E_NOAGGREGATION ((HRESULT)0x80040110)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define AUDCLNT_E_NOT_INITIALIZED ((HRESULT)0x88890001)
#define AUDCLNT_E_ALREADY_INITIALIZED ((HRESULT)0x88890002)
#define AUDCLNT_E_WRONG_ENDPOINT_TYPE ((HRESULT)0x88890003)
#define AUDCLNT_E_NOT_STOPPED ((HRESULT)0x88890005)
#define AUDCLNT_E_UNSUPPORTED_FORMAT ((HRESULT)0x88890008)
#define AUDCLNT_E_OUT_OF_ORDER ((HRESULT)0x88890007)
#define AUDCLNT_E_INVALID_SIZE ((HRESULT)0x88890009)
#define AUDCLNT_E_EXCLUSIVE_MODE_NOT_ALLOWED ((HRESULT)0x8889000E)
#define AUDCLNT_S_BUFFER_EMPTY ((HRESULT)0x08890001)

#define AUDCLNT_STREAMFLAGS_LOOPBACK 0x00020000u
#define AUDCLNT_STREAMFLAGS_EVENTCALLBACK 0x00040000u
#define AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM 0x80000000u
#define AUDCLNT_BUFFERFLAGS_DATA_DISCONTINUITY 0x1u

#define E_RENDER 0
#define E_CAPTURE 1
#define E_ALL 2
#define DEVICE_STATE_ACTIVE 1u
#define VT_LPWSTR 31

#define MIX_RATE 48000
#define MIX_CHANNELS 2

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID CLSID_MMDeviceEnumerator = {0xBCDE0395, 0xE52F, 0x467C, {0x8E, 0x3D, 0xC4, 0x57, 0x92, 0x91, 0x69, 0x2E}};
static const GUID IID_IMMDeviceEnumerator = {0xA95664D2, 0x9614, 0x4F35, {0xA7, 0x46, 0xDE, 0x8D, 0xB6, 0x36, 0x17, 0xE6}};
static const GUID IID_IMMDeviceCollection = {0x0BD7A1BE, 0x7A1A, 0x44DB, {0x83, 0x97, 0xCC, 0x53, 0x92, 0x38, 0x7B, 0x5E}};
static const GUID IID_IMMDevice = {0xD666063F, 0x1587, 0x4E43, {0x81, 0xF1, 0xB9, 0x48, 0xE8, 0x07, 0x36, 0x3F}};
static const GUID IID_IPropertyStore = {0x886D8EEB, 0x8CF2, 0x4446, {0x8D, 0x02, 0xCD, 0xBA, 0x1D, 0xBD, 0xCF, 0x99}};
static const GUID IID_IAudioClient = {0x1CB9AD4C, 0xDBFA, 0x4C32, {0xB1, 0x78, 0xC2, 0xF5, 0x68, 0xA7, 0x03, 0xB2}};
static const GUID IID_IAudioCaptureClient = {0xC8ADBD64, 0xE71E, 0x48A0, {0xA4, 0xDE, 0x18, 0x5C, 0x39, 0x5C, 0xD3, 0x17}};
static const GUID IID_IAudioMeterInformation = {0xC02216F6, 0x8C67, 0x4B5B, {0x9D, 0x00, 0xD0, 0x08, 0xE7, 0x3E, 0x00, 0x64}};
/* PKEY_Device_FriendlyName = {a45c254e-df1c-4efd-8020-67d146a850e0}, 14 */
static const GUID FMTID_Device_FriendlyName = {0xA45C254E, 0xDF1C, 0x4EFD, {0x80, 0x20, 0x67, 0xD1, 0x46, 0xA8, 0x50, 0xE0}};
static const GUID KSDATAFORMAT_SUBTYPE_IEEE_FLOAT = {0x00000003, 0x0000, 0x0010, {0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71}};

static int same_guid(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }

#pragma pack(push, 2)
typedef struct {
    uint16_t tag, channels;
    uint32_t rate, bytes_per_sec;
    uint16_t block_align, bits, extra;
    uint16_t valid_bits;
    uint32_t channel_mask;
    GUID sub_format;
} WAVEFORMATEXTENSIBLE;
#pragma pack(pop)

typedef struct { GUID fmtid; uint32_t pid; } PROPERTYKEY;
typedef struct { uint16_t vt, r1, r2, r3; void *value; void *value2; } PROPVARIANT;

static int64_t now_100ns(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * 10000000 + ts.tv_nsec / 100;
}

static uint16_t *wide(const char *s)
{
    size_t n = strlen(s);
    uint16_t *w = malloc((n + 1) * 2);
    for (size_t i = 0; i <= n; i++) w[i] = (unsigned char)s[i];
    return w;
}

static void set_ret(int *ret) { if (ret) *ret = 0; }

/* ---- endpoints ---- */

typedef struct Device {
    const void *vtbl;
    int flow;
    const char *id, *name;
    double frequency, amplitude;
    int active_streams; /* started clients; a capture endpoint's meter reads only while one runs */
} Device;

/* ---- objects with a reference count ---- */

typedef struct { const void *vtbl; int refs; } Object;

static uint32_t object_add_ref(Object *o) { return (uint32_t)__sync_add_and_fetch(&o->refs, 1); }

typedef struct { Object base; int count; Device *items[2]; } Collection;
typedef struct { Object base; Device *device; } PropertyStore;
typedef struct { Object base; Device *device; } Meter;
typedef struct AudioClient {
    Object base;
    Device *device;
    pthread_mutex_t lock;
    int initialized, started, loopback, is_float;
    WAVEFORMATEXTENSIBLE format;
    int64_t buffer_frames;
    int64_t start_time;   /* 100 ns, when Start was called */
    int64_t consumed;     /* frames handed out and released */
    int64_t pending;      /* frames of the packet given by GetBuffer, not yet released */
    int discontinuity;
    uint8_t *packet;      /* the data of the packet handed out by GetBuffer */
} AudioClient;
typedef struct { Object base; AudioClient *client; } CaptureClient;

static uint32_t object_release(Object *o)
{
    int refs = __sync_sub_and_fetch(&o->refs, 1);
    if (refs == 0) free(o);
    return (uint32_t)refs;
}

static void *new_object(size_t size, const void *vtbl)
{
    Object *o = calloc(1, size);
    o->vtbl = vtbl;
    o->refs = 1;
    return o;
}

/* ---- IMMDevice ---- */

static HRESULT new_audio_client(Device *device, void **out);
static HRESULT new_meter(Device *device, void **out);
static HRESULT new_property_store(Device *device, void **out);

/* Endpoints live for the whole process: their reference count stays at 1. */
static HRESULT device_qi(Device *self, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    if (same_guid(iid, &IID_IUnknown) || same_guid(iid, &IID_IMMDevice)) { *out = self; return S_OK; }
    *out = NULL;
    return E_NOINTERFACE;
}
static uint32_t device_add_ref(Device *self) { (void)self; return 1; }
static uint32_t device_release(Device *self) { (void)self; return 1; }

static HRESULT device_activate(Device *self, const GUID *iid, uint32_t ctx, void *params, void **out, int *ret)
{
    (void)ctx; (void)params;
    set_ret(ret);
    if (!out) return E_POINTER;
    *out = NULL;
    if (same_guid(iid, &IID_IAudioClient)) return new_audio_client(self, out);
    if (same_guid(iid, &IID_IAudioMeterInformation)) return new_meter(self, out);
    return E_NOINTERFACE;
}

static HRESULT device_open_property_store(Device *self, uint32_t access, void **out, int *ret)
{
    (void)access;
    set_ret(ret);
    if (!out) return E_POINTER;
    return new_property_store(self, out);
}

static HRESULT device_get_id(Device *self, uint16_t **out, int *ret)
{
    set_ret(ret);
    if (!out) return E_POINTER;
    *out = wide(self->id); /* freed by the caller with CoTaskMemFree, which is free() under Mono */
    return S_OK;
}

static HRESULT device_get_state(Device *self, uint32_t *out, int *ret)
{
    (void)self;
    set_ret(ret);
    if (!out) return E_POINTER;
    *out = DEVICE_STATE_ACTIVE;
    return S_OK;
}

static const void *device_vtbl[] = {
    device_qi, device_add_ref, device_release,
    device_activate, device_open_property_store, device_get_id, device_get_state,
};

static Device microphone = {device_vtbl, E_CAPTURE, "{0.0.1.00000000}.{5f2c1a10-7b3e-4d1a-9c6e-2a8b4c0d1e01}",
                            "Microphone (Stand-in Audio)", 440.0, 0.25, 0};
static Device speakers = {device_vtbl, E_RENDER, "{0.0.0.00000000}.{5f2c1a10-7b3e-4d1a-9c6e-2a8b4c0d1e02}",
                          "Speakers (Stand-in Audio)", 1000.0, 0.5, 0};
static Device *devices[] = {&speakers, &microphone};

/* ---- IPropertyStore: the friendly name ---- */

static HRESULT store_qi(PropertyStore *self, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    if (same_guid(iid, &IID_IUnknown) || same_guid(iid, &IID_IPropertyStore)) {
        object_add_ref(&self->base);
        *out = self;
        return S_OK;
    }
    *out = NULL;
    return E_NOINTERFACE;
}

static HRESULT store_get_count(PropertyStore *self, int32_t *count, int *ret)
{
    (void)self;
    set_ret(ret);
    if (!count) return E_POINTER;
    *count = 1;
    return S_OK;
}

static HRESULT store_get_at(PropertyStore *self, int32_t index, PROPERTYKEY *key, int *ret)
{
    (void)self;
    set_ret(ret);
    if (!key) return E_POINTER;
    if (index != 0) return E_INVALIDARG;
    key->fmtid = FMTID_Device_FriendlyName;
    key->pid = 14;
    return S_OK;
}

static HRESULT store_get_value(PropertyStore *self, const PROPERTYKEY *key, PROPVARIANT *value, int *ret)
{
    set_ret(ret);
    if (!key || !value) return E_POINTER;
    memset(value, 0, sizeof *value);
    if (same_guid(&key->fmtid, &FMTID_Device_FriendlyName) && key->pid == 14) {
        value->vt = VT_LPWSTR;
        value->value = wide(self->device->name);
    }
    /* An unknown key gives an empty value (VT_EMPTY) and S_OK, as the property system does. */
    return S_OK;
}

static HRESULT store_set_value(PropertyStore *self, const PROPERTYKEY *key, const PROPVARIANT *value, int *ret)
{
    (void)self; (void)key; (void)value;
    set_ret(ret);
    return E_NOTIMPL; /* opened read-only */
}

static HRESULT store_commit(PropertyStore *self, int *ret) { (void)self; set_ret(ret); return E_NOTIMPL; }

static const void *store_vtbl[] = {
    store_qi, object_add_ref, object_release,
    store_get_count, store_get_at, store_get_value, store_set_value, store_commit,
};

static HRESULT new_property_store(Device *device, void **out)
{
    PropertyStore *store = new_object(sizeof *store, store_vtbl);
    store->device = device;
    *out = store;
    return S_OK;
}

/* ---- IAudioMeterInformation ---- */

static float meter_peak(Device *device)
{
    if (device->flow == E_CAPTURE && __sync_fetch_and_add(&device->active_streams, 0) == 0) return 0.0f;
    return (float)device->amplitude;
}

static HRESULT meter_qi(Meter *self, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    if (same_guid(iid, &IID_IUnknown) || same_guid(iid, &IID_IAudioMeterInformation)) {
        object_add_ref(&self->base);
        *out = self;
        return S_OK;
    }
    *out = NULL;
    return E_NOINTERFACE;
}

static HRESULT meter_get_peak_value(Meter *self, float *peak, int *ret)
{
    set_ret(ret);
    if (!peak) return E_POINTER;
    *peak = meter_peak(self->device);
    return S_OK;
}

static HRESULT meter_get_channel_count(Meter *self, int32_t *count, int *ret)
{
    (void)self;
    set_ret(ret);
    if (!count) return E_POINTER;
    *count = MIX_CHANNELS;
    return S_OK;
}

static HRESULT meter_get_channels_peak_values(Meter *self, int32_t count, float *peaks, int *ret)
{
    set_ret(ret);
    if (!peaks) return E_POINTER;
    if (count != MIX_CHANNELS) return E_INVALIDARG;
    for (int i = 0; i < count; i++) peaks[i] = meter_peak(self->device);
    return S_OK;
}

static HRESULT meter_query_hardware_support(Meter *self, int32_t *mask, int *ret)
{
    (void)self;
    set_ret(ret);
    if (!mask) return E_POINTER;
    *mask = 0; /* metered in software */
    return S_OK;
}

static const void *meter_vtbl[] = {
    meter_qi, object_add_ref, object_release,
    meter_get_peak_value, meter_get_channel_count, meter_get_channels_peak_values, meter_query_hardware_support,
};

static HRESULT new_meter(Device *device, void **out)
{
    Meter *meter = new_object(sizeof *meter, meter_vtbl);
    meter->device = device;
    *out = meter;
    return S_OK;
}

/* ---- IAudioClient ---- */

static void mix_format(WAVEFORMATEXTENSIBLE *f)
{
    memset(f, 0, sizeof *f);
    f->tag = 0xFFFE;
    f->channels = MIX_CHANNELS;
    f->rate = MIX_RATE;
    f->bits = 32;
    f->block_align = MIX_CHANNELS * 4;
    f->bytes_per_sec = MIX_RATE * f->block_align;
    f->extra = 22;
    f->valid_bits = 32;
    f->channel_mask = 3; /* front left, front right */
    f->sub_format = KSDATAFORMAT_SUBTYPE_IEEE_FLOAT;
}

/* Reads the 18-byte WAVEFORMATEX head only: the runtime may pass an extensible format by its base
 * layout, so the sample type of WAVE_FORMAT_EXTENSIBLE (0xFFFE) is told by its bit depth. */
static int read_format(const WAVEFORMATEXTENSIBLE *in, WAVEFORMATEXTENSIBLE *out, int *is_float)
{
    if (!in || in->channels == 0 || in->rate < 8000 || in->rate > 384000) return 0;
    if (in->tag == 3 && in->bits == 32) *is_float = 1;
    else if (in->tag == 1 && in->bits == 16) *is_float = 0;
    else if (in->tag == 0xFFFE && (in->bits == 32 || in->bits == 16)) *is_float = in->bits == 32;
    else return 0;
    if (in->block_align != in->channels * in->bits / 8) return 0;
    memset(out, 0, sizeof *out);
    memcpy(out, in, 18);
    return 1;
}

static HRESULT client_qi(AudioClient *self, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    if (same_guid(iid, &IID_IUnknown) || same_guid(iid, &IID_IAudioClient)) {
        object_add_ref(&self->base);
        *out = self;
        return S_OK;
    }
    *out = NULL;
    return E_NOINTERFACE;
}

static uint32_t client_release(AudioClient *self)
{
    int refs = __sync_sub_and_fetch(&self->base.refs, 1);
    if (refs == 0) {
        if (self->started) __sync_sub_and_fetch(&self->device->active_streams, 1);
        pthread_mutex_destroy(&self->lock);
        free(self->packet);
        free(self);
    }
    return (uint32_t)refs;
}

static HRESULT client_initialize(AudioClient *self, int share_mode, uint32_t flags, int64_t buffer_duration,
                                 int64_t periodicity, const WAVEFORMATEXTENSIBLE *format, const GUID *session)
{
    (void)periodicity; (void)session;
    HRESULT hr = S_OK;
    WAVEFORMATEXTENSIBLE f;
    int is_float = 0;
    pthread_mutex_lock(&self->lock);
    if (self->initialized) hr = AUDCLNT_E_ALREADY_INITIALIZED;
    else if (share_mode != 0) hr = AUDCLNT_E_EXCLUSIVE_MODE_NOT_ALLOWED;
    else if (!format) hr = E_POINTER;
    else if ((flags & AUDCLNT_STREAMFLAGS_LOOPBACK) && self->device->flow != E_RENDER) hr = AUDCLNT_E_WRONG_ENDPOINT_TYPE;
    /* Only capture streams exist here: a render stream would need IAudioRenderClient. */
    else if (!(flags & AUDCLNT_STREAMFLAGS_LOOPBACK) && self->device->flow == E_RENDER) hr = E_NOTIMPL;
    /* Event mode would need an event handle signalled from another thread; only polling is offered. */
    else if (flags & AUDCLNT_STREAMFLAGS_EVENTCALLBACK) hr = E_NOTIMPL;
    else if (!read_format(format, &f, &is_float)) hr = AUDCLNT_E_UNSUPPORTED_FORMAT;
    else if (!(flags & AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM) &&
             (f.rate != MIX_RATE || f.channels != MIX_CHANNELS || !is_float)) hr = AUDCLNT_E_UNSUPPORTED_FORMAT;
    if (hr == S_OK) {
        self->format = f;
        self->is_float = is_float;
        self->loopback = (flags & AUDCLNT_STREAMFLAGS_LOOPBACK) != 0;
        if (buffer_duration < 100000) buffer_duration = 100000; /* at least one 10 ms period */
        self->buffer_frames = buffer_duration * f.rate / 10000000;
        self->packet = malloc((size_t)(f.rate / 100 * f.block_align));
        self->initialized = 1;
    }
    pthread_mutex_unlock(&self->lock);
    return hr;
}

static HRESULT client_get_buffer_size(AudioClient *self, uint32_t *frames, int *ret)
{
    set_ret(ret);
    if (!frames) return E_POINTER;
    if (!self->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    *frames = (uint32_t)self->buffer_frames;
    return S_OK;
}

static HRESULT client_get_stream_latency(AudioClient *self, int64_t *latency)
{
    if (!latency) return E_POINTER;
    if (!self->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    *latency = 100000;
    return S_OK;
}

/* Frames recorded since Start and not yet handed out; a buffer overrun drops the oldest frames and
 * flags the next packet as a discontinuity. Caller holds the lock. */
static int64_t available_frames(AudioClient *self)
{
    if (!self->started) return 0;
    int64_t produced = (now_100ns() - self->start_time) * self->format.rate / 10000000;
    int64_t waiting = produced - self->consumed;
    if (waiting > self->buffer_frames && self->pending == 0) {
        self->consumed = produced - self->buffer_frames;
        self->discontinuity = 1;
        waiting = self->buffer_frames;
    }
    return waiting;
}

static HRESULT client_get_current_padding(AudioClient *self, int32_t *padding, int *ret)
{
    set_ret(ret);
    if (!padding) return E_POINTER;
    if (!self->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    pthread_mutex_lock(&self->lock);
    *padding = (int32_t)available_frames(self);
    pthread_mutex_unlock(&self->lock);
    return S_OK;
}

static HRESULT client_is_format_supported(AudioClient *self, int share_mode, const WAVEFORMATEXTENSIBLE *format, void **closest)
{
    (void)self;
    WAVEFORMATEXTENSIBLE f;
    int is_float;
    if (closest) *closest = NULL;
    if (share_mode != 0) return AUDCLNT_E_EXCLUSIVE_MODE_NOT_ALLOWED;
    if (!read_format(format, &f, &is_float)) return AUDCLNT_E_UNSUPPORTED_FORMAT;
    if (f.rate == MIX_RATE && f.channels == MIX_CHANNELS && is_float) return S_OK;
    if (closest) {
        WAVEFORMATEXTENSIBLE *m = malloc(sizeof *m);
        mix_format(m);
        *closest = m;
    }
    return S_FALSE;
}

static HRESULT client_get_mix_format(AudioClient *self, WAVEFORMATEXTENSIBLE **format, int *ret)
{
    (void)self;
    set_ret(ret);
    if (!format) return E_POINTER;
    *format = malloc(sizeof **format); /* freed by the caller with CoTaskMemFree */
    mix_format(*format);
    return S_OK;
}

static HRESULT client_get_device_period(AudioClient *self, int64_t *default_period, int64_t *minimum_period, int *ret)
{
    (void)self;
    set_ret(ret);
    if (default_period) *default_period = 100000;
    if (minimum_period) *minimum_period = 30000;
    return S_OK;
}

static HRESULT client_start(AudioClient *self, int *ret)
{
    HRESULT hr = S_OK;
    set_ret(ret);
    pthread_mutex_lock(&self->lock);
    if (!self->initialized) hr = AUDCLNT_E_NOT_INITIALIZED;
    else if (self->started) hr = AUDCLNT_E_NOT_STOPPED;
    else {
        /* A restart goes on from the frames already handed out. */
        self->start_time = now_100ns() - self->consumed * 10000000 / self->format.rate;
        self->started = 1;
        __sync_add_and_fetch(&self->device->active_streams, 1);
    }
    pthread_mutex_unlock(&self->lock);
    return hr;
}

static HRESULT client_stop(AudioClient *self, int *ret)
{
    HRESULT hr = S_OK;
    set_ret(ret);
    pthread_mutex_lock(&self->lock);
    if (!self->initialized) hr = AUDCLNT_E_NOT_INITIALIZED;
    else if (!self->started) hr = S_FALSE;
    else {
        self->started = 0;
        __sync_sub_and_fetch(&self->device->active_streams, 1);
    }
    pthread_mutex_unlock(&self->lock);
    return hr;
}

static HRESULT client_reset(AudioClient *self, int *ret)
{
    HRESULT hr = S_OK;
    set_ret(ret);
    pthread_mutex_lock(&self->lock);
    if (!self->initialized) hr = AUDCLNT_E_NOT_INITIALIZED;
    else if (self->started) hr = AUDCLNT_E_NOT_STOPPED;
    else self->consumed = 0;
    pthread_mutex_unlock(&self->lock);
    return hr;
}

static HRESULT client_set_event_handle(AudioClient *self, void *handle, int *ret)
{
    (void)self; (void)handle;
    set_ret(ret);
    return E_NOTIMPL;
}

static const void *capture_vtbl[];

static HRESULT client_get_service(AudioClient *self, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (!self->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    if (!same_guid(iid, &IID_IAudioCaptureClient)) return E_NOINTERFACE;
    CaptureClient *capture = new_object(sizeof *capture, capture_vtbl);
    object_add_ref(&self->base);
    capture->client = self;
    *out = capture;
    return S_OK;
}

static const void *client_vtbl[] = {
    client_qi, object_add_ref, client_release,
    client_initialize, client_get_buffer_size, client_get_stream_latency, client_get_current_padding,
    client_is_format_supported, client_get_mix_format, client_get_device_period,
    client_start, client_stop, client_reset, client_set_event_handle, client_get_service,
};

static HRESULT new_audio_client(Device *device, void **out)
{
    AudioClient *client = new_object(sizeof *client, client_vtbl);
    client->device = device;
    pthread_mutex_init(&client->lock, NULL);
    *out = client;
    return S_OK;
}

/* ---- IAudioCaptureClient: packets of 10 ms ---- */

static HRESULT capture_qi(CaptureClient *self, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    if (same_guid(iid, &IID_IUnknown) || same_guid(iid, &IID_IAudioCaptureClient)) {
        object_add_ref(&self->base);
        *out = self;
        return S_OK;
    }
    *out = NULL;
    return E_NOINTERFACE;
}

static uint32_t capture_release(CaptureClient *self)
{
    AudioClient *client = self->client;
    int refs = __sync_sub_and_fetch(&self->base.refs, 1);
    if (refs == 0) {
        free(self);
        client_release(client);
    }
    return (uint32_t)refs;
}

static int64_t packet_frames(AudioClient *client) { return client->format.rate / 100; }

static HRESULT capture_get_buffer(CaptureClient *self, uint8_t **data, int32_t *frames, uint32_t *flags,
                                  uint64_t *device_position, uint64_t *qpc_position, int *ret)
{
    AudioClient *c = self->client;
    HRESULT hr = S_OK;
    set_ret(ret);
    if (!data || !frames || !flags) return E_POINTER;
    pthread_mutex_lock(&c->lock);
    *data = NULL;
    *frames = 0;
    *flags = 0;
    if (c->pending) hr = AUDCLNT_E_OUT_OF_ORDER;
    else if (available_frames(c) < packet_frames(c)) hr = AUDCLNT_S_BUFFER_EMPTY;
    else {
        int64_t n = packet_frames(c), channels = c->format.channels;
        uint8_t *buffer = c->packet;
        Device *d = c->device;
        for (int64_t i = 0; i < n; i++) {
            double t = (double)(c->consumed + i) / c->format.rate;
            double v = d->amplitude * sin(2.0 * M_PI * d->frequency * t);
            for (int64_t ch = 0; ch < channels; ch++) {
                if (c->is_float) ((float *)buffer)[i * channels + ch] = (float)v;
                else ((int16_t *)buffer)[i * channels + ch] = (int16_t)lrint(v * 32767.0);
            }
        }
        *data = buffer;
        *frames = (int32_t)n;
        if (c->discontinuity) *flags = AUDCLNT_BUFFERFLAGS_DATA_DISCONTINUITY;
        c->discontinuity = 0;
        if (device_position) *device_position = (uint64_t)c->consumed;
        /* The time the first frame was recorded, in 100 ns units of the monotonic clock. */
        if (qpc_position) *qpc_position = (uint64_t)(c->start_time + c->consumed * 10000000 / c->format.rate);
        c->pending = n;
    }
    pthread_mutex_unlock(&c->lock);
    return hr;
}

static HRESULT capture_release_buffer(CaptureClient *self, int32_t frames, int *ret)
{
    AudioClient *c = self->client;
    HRESULT hr = S_OK;
    set_ret(ret);
    pthread_mutex_lock(&c->lock);
    if (!c->pending && frames != 0) hr = AUDCLNT_E_OUT_OF_ORDER;
    else if (frames != 0 && frames != c->pending) hr = AUDCLNT_E_INVALID_SIZE;
    else {
        c->consumed += frames;
        c->pending = 0;
    }
    pthread_mutex_unlock(&c->lock);
    return hr;
}

static HRESULT capture_get_next_packet_size(CaptureClient *self, int32_t *frames, int *ret)
{
    AudioClient *c = self->client;
    set_ret(ret);
    if (!frames) return E_POINTER;
    pthread_mutex_lock(&c->lock);
    *frames = available_frames(c) >= packet_frames(c) ? (int32_t)packet_frames(c) : 0;
    pthread_mutex_unlock(&c->lock);
    return S_OK;
}

static const void *capture_vtbl[] = {
    capture_qi, object_add_ref, capture_release,
    capture_get_buffer, capture_release_buffer, capture_get_next_packet_size,
};

/* ---- IMMDeviceCollection ---- */

static HRESULT collection_qi(Collection *self, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    if (same_guid(iid, &IID_IUnknown) || same_guid(iid, &IID_IMMDeviceCollection)) {
        object_add_ref(&self->base);
        *out = self;
        return S_OK;
    }
    *out = NULL;
    return E_NOINTERFACE;
}

static HRESULT collection_get_count(Collection *self, uint32_t *count, int *ret)
{
    set_ret(ret);
    if (!count) return E_POINTER;
    *count = (uint32_t)self->count;
    return S_OK;
}

static HRESULT collection_item(Collection *self, uint32_t index, Device **device, int *ret)
{
    set_ret(ret);
    if (!device) return E_POINTER;
    if (index >= (uint32_t)self->count) { *device = NULL; return E_INVALIDARG; }
    *device = self->items[index];
    return S_OK;
}

static const void *collection_vtbl[] = {
    collection_qi, object_add_ref, object_release, collection_get_count, collection_item,
};

/* ---- IMMDeviceEnumerator ---- */

static HRESULT enumerator_qi(Object *self, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    if (same_guid(iid, &IID_IUnknown) || same_guid(iid, &IID_IMMDeviceEnumerator)) {
        object_add_ref(self);
        *out = self;
        return S_OK;
    }
    *out = NULL;
    return E_NOINTERFACE;
}

static HRESULT enumerator_enum_endpoints(Object *self, int flow, uint32_t state_mask, Collection **out, int *ret)
{
    (void)self;
    set_ret(ret);
    if (!out) return E_POINTER;
    if (flow < E_RENDER || flow > E_ALL || state_mask == 0 || state_mask > 0xF) return E_INVALIDARG;
    Collection *collection = new_object(sizeof *collection, collection_vtbl);
    for (size_t i = 0; i < sizeof devices / sizeof *devices; i++)
        if ((flow == E_ALL || devices[i]->flow == flow) && (state_mask & DEVICE_STATE_ACTIVE))
            collection->items[collection->count++] = devices[i];
    *out = collection;
    return S_OK;
}

static HRESULT enumerator_get_default(Object *self, int flow, int role, Device **out)
{
    (void)self;
    if (!out) return E_POINTER;
    *out = NULL;
    if (role < 0 || role > 2) return E_INVALIDARG;
    if (flow == E_CAPTURE) *out = &microphone;
    else if (flow == E_RENDER) *out = &speakers;
    else return E_INVALIDARG;
    return S_OK;
}

static HRESULT enumerator_get_device(Object *self, const uint16_t *id, Device **out, int *ret)
{
    (void)self;
    set_ret(ret);
    if (!id || !out) return E_POINTER;
    *out = NULL;
    for (size_t i = 0; i < sizeof devices / sizeof *devices; i++) {
        const char *s = devices[i]->id;
        size_t k = 0;
        while (s[k] && id[k] == (unsigned char)s[k]) k++;
        if (!s[k] && !id[k]) { *out = devices[i]; return S_OK; }
    }
    return E_NOTFOUND;
}

/* The endpoints never change, so a registered client is never called back. */
static HRESULT enumerator_register(Object *self, void *client, int *ret)
{
    (void)self;
    set_ret(ret);
    return client ? S_OK : E_POINTER;
}

static const void *enumerator_vtbl[] = {
    enumerator_qi, object_add_ref, object_release,
    enumerator_enum_endpoints, enumerator_get_default, enumerator_get_device, enumerator_register, enumerator_register,
};

/* ---- ole32 ---- */

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    (void)context;
    if (!out) return E_POINTER;
    *out = NULL;
    if (!same_guid(clsid, &CLSID_MMDeviceEnumerator)) return REGDB_E_CLASSNOTREG;
    if (outer) return CLASS_E_NOAGGREGATION;
    Object *enumerator = new_object(sizeof *enumerator, enumerator_vtbl);
    HRESULT hr = enumerator_qi(enumerator, iid, out);
    object_release(enumerator);
    return hr;
}
