/* Stand-in for Windows Media Foundation (mfplat.dll, mf.dll, mfreadwrite.dll) under Mono on Linux, with one
 * capture device, "stand-in camera". It answers the calls and COM methods that src/ScreenRecorder/
 * MediaFoundationCamera.cs and CameraSource.cs make; every other vtable slot answers E_NOTIMPL.
 * The camera lists 640x480 and 1280x720 at 30 fps and 1920x1080 at 15 fps, all as RGB32. Its sensor stops at
 * 1280x720, so the 1920x1080 mode, like on some webcams, is listed but delivered at 1280x720. ReadSample paces
 * frames to the mode's rate and fills them with a moving test pattern; sample times are CLOCK_MONOTONIC in
 * 100 ns units, the clock Mono's Stopwatch reads. Strings and arrays handed out are malloc'ed: Mono's
 * Marshal.FreeCoTaskMem frees them with g_free, which is free. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef uint16_t WCHAR;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_DEVICE_NOT_FOUND ((HRESULT)0x80070002)
#define MF_E_INVALIDSTREAMNUMBER ((HRESULT)0xC00D36B3)
#define MF_E_INVALIDMEDIATYPE ((HRESULT)0xC00D36B4)
#define MF_E_NO_MORE_TYPES ((HRESULT)0xC00D36B9)
#define MF_E_INVALIDTYPE ((HRESULT)0xC00D36BD)
#define MF_E_ATTRIBUTENOTFOUND ((HRESULT)0xC00D36E6)
#define MF_E_SHUTDOWN ((HRESULT)0xC00D3E85)

#define G(a, b, c, d0, d1, d2, d3, d4, d5, d6, d7) {a, b, c, {d0, d1, d2, d3, d4, d5, d6, d7}}
static const GUID IID_IUnknown = G(0x00000000, 0x0000, 0x0000, 0xc0, 0, 0, 0, 0, 0, 0, 0x46);
static const GUID IID_IMFAttributes = G(0x2cd2d921, 0xc447, 0x44a7, 0xa1, 0x3c, 0x4a, 0xda, 0xbf, 0xc2, 0x47, 0xe3);
static const GUID IID_IMFMediaType = G(0x44ae0fa8, 0xea31, 0x4109, 0x8d, 0x2e, 0x4c, 0xae, 0x49, 0x97, 0xc5, 0x55);
static const GUID IID_IMFActivate = G(0x7fee9e9a, 0x4a89, 0x47a6, 0x89, 0x9c, 0xb6, 0xa5, 0x3a, 0x70, 0xfb, 0x67);
static const GUID IID_IMFSample = G(0xc40a00f2, 0xb93a, 0x4d80, 0xae, 0x8c, 0x5a, 0x1c, 0x63, 0x4f, 0x58, 0xe4);
static const GUID IID_IMFMediaBuffer = G(0x045fa593, 0x8799, 0x42b8, 0xbc, 0x8d, 0x89, 0x68, 0xc6, 0x45, 0x35, 0x07);
static const GUID IID_IMFMediaEventGenerator = G(0x2cd0bd52, 0xbcd5, 0x4b89, 0xb6, 0x2c, 0xea, 0xdc, 0x0c, 0x03, 0x1e, 0x7d);
static const GUID IID_IMFMediaSource = G(0x279a808d, 0xaec7, 0x40c8, 0x9c, 0x6b, 0xa6, 0xb4, 0x92, 0xc7, 0x8a, 0x66);
static const GUID IID_IMFSourceReader = G(0x70ae66f2, 0xc809, 0x4e4f, 0x89, 0x15, 0xbd, 0xcb, 0x40, 0x6b, 0x79, 0x93);
static const GUID SOURCE_TYPE = G(0xc60ac5fe, 0x252a, 0x478f, 0xa0, 0xef, 0xbc, 0x8f, 0xa5, 0xf7, 0xca, 0xd3);
static const GUID SOURCE_TYPE_VIDCAP = G(0x8ac3587a, 0x4ae7, 0x42d8, 0x99, 0xe0, 0x0a, 0x60, 0x13, 0xee, 0xf9, 0x0f);
static const GUID FRIENDLY_NAME = G(0x60d0e559, 0x52f8, 0x4fa2, 0xbb, 0xce, 0xac, 0xdb, 0x34, 0xa8, 0xec, 0x01);
static const GUID SYMBOLIC_LINK = G(0x58f0aad8, 0x22bf, 0x4f8a, 0xbb, 0x3d, 0xd2, 0xc4, 0x97, 0x8c, 0x6e, 0x2f);
static const GUID MT_MAJOR_TYPE = G(0x48eba18e, 0xf8c9, 0x4687, 0xbf, 0x11, 0x0a, 0x74, 0xc9, 0xf9, 0x6a, 0x8f);
static const GUID MT_SUBTYPE = G(0xf7e34c9a, 0x42e8, 0x4714, 0xb7, 0x4b, 0xcb, 0x29, 0xd7, 0x2c, 0x35, 0xe5);
static const GUID MT_FRAME_SIZE = G(0x1652c33d, 0xd6b2, 0x4012, 0xb8, 0x34, 0x72, 0x03, 0x08, 0x49, 0xa3, 0x7d);
static const GUID MT_FRAME_RATE = G(0xc459a2e8, 0x3d2c, 0x4e44, 0xb1, 0x32, 0xfe, 0xe5, 0x15, 0x6c, 0x7b, 0xb0);
static const GUID MT_DEFAULT_STRIDE = G(0x644b4e48, 0x1e02, 0x4516, 0xb0, 0xeb, 0xc0, 0x1a, 0xd9, 0xd4, 0x9a, 0xc6);
static const GUID MEDIATYPE_VIDEO = G(0x73646976, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);
static const GUID VIDEOFORMAT_RGB32 = G(0x00000016, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);

static const char DeviceName[] = "stand-in camera", DeviceLink[] = "stand-in:camera:0";
static const struct mode { int width, height, fps; } Modes[] = {{640, 480, 30}, {1280, 720, 30}, {1920, 1080, 15}};
#define MODE_COUNT 3
#define SENSOR_WIDTH 1280
#define SENSOR_HEIGHT 720

/* ---- objects: a vtable, a reference count, the interfaces QueryInterface answers, a destructor ---- */

typedef struct object {
    void **vtbl;
    int refs;
    const GUID *const *iids;
    void (*destroy)(struct object *);
} object;

static int same(const GUID *x, const GUID *y) { return memcmp(x, y, sizeof(GUID)) == 0; }

static HRESULT QueryInterface(object *self, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    int found = same(iid, &IID_IUnknown);
    for (const GUID *const *i = self->iids; !found && *i; i++) found = same(iid, *i);
    if (!found) return E_NOINTERFACE;
    __atomic_add_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
    *out = self;
    return S_OK;
}

static uint32_t AddRef(object *self) { return __atomic_add_fetch(&self->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t Release(object *self)
{
    int left = __atomic_sub_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
    if (left == 0) { self->destroy(self); free(self); }
    return left;
}

static HRESULT NotImplemented(void) { return E_NOTIMPL; }

/* Fills the IUnknown slots and points every slot left empty at NotImplemented. */
static void complete(void **vtbl, int slots)
{
    vtbl[0] = (void *) QueryInterface;
    vtbl[1] = (void *) AddRef;
    vtbl[2] = (void *) Release;
    for (int i = 3; i < slots; i++) if (!vtbl[i]) vtbl[i] = (void *) NotImplemented;
}

static void *create(size_t size, void **vtbl, const GUID *const *iids, void (*destroy)(object *))
{
    object *self = calloc(1, size);
    self->vtbl = vtbl;
    self->refs = 1;
    self->iids = iids;
    self->destroy = destroy;
    return self;
}

/* ---- IMFAttributes: a store of UINT32, UINT64, GUID and string items, the base of types, samples and activates ---- */

enum { UINT32_ITEM = 19, UINT64_ITEM = 21, GUID_ITEM = 72, STRING_ITEM = 31 };    /* VT_UI4, VT_UI8, VT_CLSID, VT_LPWSTR */

typedef struct item { GUID key; int type; uint64_t number; GUID guid; WCHAR *text; } item;

typedef struct attributes {
    object base;
    int count;
    item items[16];
} attributes;

static item *find(attributes *self, const GUID *key)
{
    for (int i = 0; i < self->count; i++) if (same(&self->items[i].key, key)) return &self->items[i];
    return NULL;
}

static item *put(attributes *self, const GUID *key, int type)
{
    item *it = find(self, key);
    if (!it) {
        if (self->count == 16) return NULL;
        it = &self->items[self->count++];
        it->key = *key;
    }
    free(it->text);
    it->text = NULL;
    it->type = type;
    return it;
}

static HRESULT get(attributes *self, const GUID *key, int type, item **out)
{
    *out = find(self, key);
    if (!*out) return MF_E_ATTRIBUTENOTFOUND;
    return (*out)->type == type ? S_OK : MF_E_INVALIDTYPE;
}

static HRESULT GetUINT32(attributes *self, const GUID *key, uint32_t *value)
{
    item *it;
    HRESULT hr = get(self, key, UINT32_ITEM, &it);
    if (hr == S_OK) *value = (uint32_t) it->number;
    return hr;
}

static HRESULT GetUINT64(attributes *self, const GUID *key, uint64_t *value)
{
    item *it;
    HRESULT hr = get(self, key, UINT64_ITEM, &it);
    if (hr == S_OK) *value = it->number;
    return hr;
}

static HRESULT GetGUID(attributes *self, const GUID *key, GUID *value)
{
    item *it;
    HRESULT hr = get(self, key, GUID_ITEM, &it);
    if (hr == S_OK) *value = it->guid;
    return hr;
}

static size_t wlen(const WCHAR *text) { size_t n = 0; while (text[n]) n++; return n; }

static HRESULT GetAllocatedString(attributes *self, const GUID *key, WCHAR **value, uint32_t *length)
{
    item *it;
    *value = NULL;
    HRESULT hr = get(self, key, STRING_ITEM, &it);
    if (hr != S_OK) return hr;
    size_t n = wlen(it->text);
    *value = malloc((n + 1) * sizeof(WCHAR));
    memcpy(*value, it->text, (n + 1) * sizeof(WCHAR));
    if (length) *length = (uint32_t) n;
    return S_OK;
}

static HRESULT SetUINT32(attributes *self, const GUID *key, uint32_t value)
{
    item *it = put(self, key, UINT32_ITEM);
    if (!it) return E_INVALIDARG;
    it->number = value;
    return S_OK;
}

static HRESULT SetUINT64(attributes *self, const GUID *key, uint64_t value)
{
    item *it = put(self, key, UINT64_ITEM);
    if (!it) return E_INVALIDARG;
    it->number = value;
    return S_OK;
}

static HRESULT SetGUID(attributes *self, const GUID *key, const GUID *value)
{
    item *it = put(self, key, GUID_ITEM);
    if (!it) return E_INVALIDARG;
    it->guid = *value;
    return S_OK;
}

static HRESULT SetString(attributes *self, const GUID *key, const WCHAR *value)
{
    item *it = put(self, key, STRING_ITEM);
    if (!it) return E_INVALIDARG;
    size_t n = wlen(value);
    it->text = malloc((n + 1) * sizeof(WCHAR));
    memcpy(it->text, value, (n + 1) * sizeof(WCHAR));
    return S_OK;
}

static void SetText(attributes *self, const GUID *key, const char *ascii)
{
    WCHAR text[64];
    size_t i = 0;
    for (; ascii[i] && i < 63; i++) text[i] = (WCHAR) ascii[i];
    text[i] = 0;
    SetString(self, key, text);
}

static void destroy_attributes(object *self)
{
    attributes *a = (attributes *) self;
    for (int i = 0; i < a->count; i++) free(a->items[i].text);
}

/* IMFAttributes slots after IUnknown, in mfobjects.h order: GetItem, GetItemType, CompareItem, Compare, GetUINT32,
 * GetUINT64, GetDouble, GetGUID, GetStringLength, GetString, GetAllocatedString, GetBlobSize, GetBlob,
 * GetAllocatedBlob, GetUnknown, SetItem, DeleteItem, DeleteAllItems, SetUINT32, SetUINT64, SetDouble, SetGUID,
 * SetString, SetBlob, SetUnknown, LockStore, UnlockStore, GetCount, GetItemByIndex, CopyAllItems. */
#define ATTRIBUTE_SLOTS 33
#define ATTRIBUTES_VTBL \
    [7] = (void *) GetUINT32, [8] = (void *) GetUINT64, [10] = (void *) GetGUID, \
    [13] = (void *) GetAllocatedString, [21] = (void *) SetUINT32, [22] = (void *) SetUINT64, \
    [24] = (void *) SetGUID, [25] = (void *) SetString

static void *AttributesVtbl[ATTRIBUTE_SLOTS] = {ATTRIBUTES_VTBL};
static void *MediaTypeVtbl[ATTRIBUTE_SLOTS + 5] = {ATTRIBUTES_VTBL};    /* + GetMajorType .. FreeRepresentation */
static void *ActivateVtbl[ATTRIBUTE_SLOTS + 3] = {ATTRIBUTES_VTBL};     /* + ActivateObject, ShutdownObject, DetachObject */
static const GUID *const AttributesIids[] = {&IID_IMFAttributes, NULL};
static const GUID *const MediaTypeIids[] = {&IID_IMFAttributes, &IID_IMFMediaType, NULL};
static const GUID *const ActivateIids[] = {&IID_IMFAttributes, &IID_IMFActivate, NULL};

static attributes *new_media_type(void)
{
    return create(sizeof(attributes), MediaTypeVtbl, MediaTypeIids, destroy_attributes);
}

/* A video type of the given size and rate in RGB32, top-down rows. */
static attributes *describe(int width, int height, int fps)
{
    attributes *type = new_media_type();
    SetGUID(type, &MT_MAJOR_TYPE, &MEDIATYPE_VIDEO);
    SetGUID(type, &MT_SUBTYPE, &VIDEOFORMAT_RGB32);
    SetUINT64(type, &MT_FRAME_SIZE, (uint64_t) width << 32 | (uint32_t) height);
    SetUINT64(type, &MT_FRAME_RATE, (uint64_t) fps << 32 | 1);
    SetUINT32(type, &MT_DEFAULT_STRIDE, (uint32_t) (width * 4));
    return type;
}

/* ---- IMFMediaBuffer: one frame of pixels ---- */

typedef struct buffer { object base; uint8_t *data; uint32_t length; } buffer;

static HRESULT Lock(buffer *self, uint8_t **data, uint32_t *max, uint32_t *current)
{
    *data = self->data;
    if (max) *max = self->length;
    if (current) *current = self->length;
    return S_OK;
}

static HRESULT Unlock(buffer *self) { (void) self; return S_OK; }

static void destroy_buffer(object *self) { free(((buffer *) self)->data); }

/* Lock, Unlock, GetCurrentLength, SetCurrentLength, GetMaxLength */
static void *BufferVtbl[8] = {[3] = (void *) Lock, [4] = (void *) Unlock};
static const GUID *const BufferIids[] = {&IID_IMFMediaBuffer, NULL};

/* ---- IMFSample: attributes plus one buffer ---- */

typedef struct sample { attributes attrs; buffer *buffer; } sample;

static HRESULT GetBufferByIndex(sample *self, uint32_t index, buffer **out)
{
    if (index != 0) return E_INVALIDARG;
    AddRef(&self->buffer->base);
    *out = self->buffer;
    return S_OK;
}

static void destroy_sample(object *self)
{
    Release(&((sample *) self)->buffer->base);
    destroy_attributes(self);
}

/* GetSampleFlags, SetSampleFlags, GetSampleTime, SetSampleTime, GetSampleDuration, SetSampleDuration,
 * GetBufferCount, GetBufferByIndex, ConvertToContiguousBuffer, AddBuffer, RemoveBufferByIndex, RemoveAllBuffers,
 * GetTotalLength, CopyToBuffer */
static void *SampleVtbl[ATTRIBUTE_SLOTS + 14] = {ATTRIBUTES_VTBL, [ATTRIBUTE_SLOTS + 7] = (void *) GetBufferByIndex};
static const GUID *const SampleIids[] = {&IID_IMFAttributes, &IID_IMFSample, NULL};

/* ---- IMFMediaSource: the device; only Shutdown does anything ---- */

typedef struct source { object base; int shut; } source;

static HRESULT Shutdown(source *self)
{
    if (self->shut) return MF_E_SHUTDOWN;
    self->shut = 1;
    return S_OK;
}

static void destroy_nothing(object *self) { (void) self; }

/* IMFMediaEventGenerator: GetEvent, BeginGetEvent, EndGetEvent, QueueEvent; then GetCharacteristics,
 * CreatePresentationDescriptor, Start, Stop, Pause, Shutdown */
static void *SourceVtbl[13] = {[12] = (void *) Shutdown};
static const GUID *const SourceIids[] = {&IID_IMFMediaEventGenerator, &IID_IMFMediaSource, NULL};

/* ---- IMFSourceReader over the source ---- */

typedef struct reader { object base; source *source; int mode; long frame; int64_t next; } reader;

static int64_t now_ns(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (int64_t) t.tv_sec * 1000000000 + t.tv_nsec;
}

static int video_stream(int stream) { return stream == -4 || stream == 0; }

static HRESULT GetNativeMediaType(reader *self, int stream, int index, attributes **type)
{
    *type = NULL;
    if (!video_stream(stream)) return MF_E_INVALIDSTREAMNUMBER;
    if (index < 0 || index >= MODE_COUNT) return MF_E_NO_MORE_TYPES;
    *type = describe(Modes[index].width, Modes[index].height, Modes[index].fps);
    return S_OK;
}

static void delivered(int mode, int *width, int *height)
{
    *width = Modes[mode].width < SENSOR_WIDTH ? Modes[mode].width : SENSOR_WIDTH;
    *height = Modes[mode].height < SENSOR_HEIGHT ? Modes[mode].height : SENSOR_HEIGHT;
}

static HRESULT GetCurrentMediaType(reader *self, int stream, attributes **type)
{
    int width, height;
    *type = NULL;
    if (!video_stream(stream)) return MF_E_INVALIDSTREAMNUMBER;
    delivered(self->mode, &width, &height);
    *type = describe(width, height, Modes[self->mode].fps);
    return S_OK;
}

/* Takes a native type (picks the camera's mode) or an output type (RGB32 at the mode's listed size). */
static HRESULT SetCurrentMediaType(reader *self, int stream, void *reserved, attributes *type)
{
    GUID subtype;
    uint64_t size;
    (void) reserved;
    if (!video_stream(stream)) return MF_E_INVALIDSTREAMNUMBER;
    if (GetGUID(type, &MT_SUBTYPE, &subtype) == S_OK && !same(&subtype, &VIDEOFORMAT_RGB32)) return MF_E_INVALIDMEDIATYPE;
    if (GetUINT64(type, &MT_FRAME_SIZE, &size) != S_OK) return MF_E_INVALIDMEDIATYPE;
    for (int i = 0; i < MODE_COUNT; i++) {
        if (Modes[i].width == (int) (size >> 32) && Modes[i].height == (int) (uint32_t) size) {
            self->mode = i;
            return S_OK;
        }
    }
    return MF_E_INVALIDMEDIATYPE;
}

/* Colour bars that scroll sideways with a white square bouncing across them. */
static void paint(uint8_t *pixels, int width, int height, long frame)
{
    int side = height / 4, x0 = (int) (frame * 6 % (2 * (width - side))), y0 = (height - side) / 2;
    if (x0 > width - side) x0 = 2 * (width - side) - x0;
    for (int y = 0; y < height; y++) {
        uint8_t *p = pixels + (size_t) y * width * 4;
        for (int x = 0; x < width; x++, p += 4) {
            int bar = ((x + frame * 4) * 8 / width) % 8;
            int in_square = x >= x0 && x < x0 + side && y >= y0 && y < y0 + side;
            p[0] = in_square ? 255 : (bar & 1 ? 230 : 30) * (height - y / 2) / height;
            p[1] = in_square ? 255 : (bar & 2 ? 230 : 30) * (height - y / 2) / height;
            p[2] = in_square ? 255 : (bar & 4 ? 230 : 30) * (height - y / 2) / height;
            p[3] = 255;
        }
    }
}

static HRESULT ReadSample(reader *self, int stream, int control, int *actual, int *flags, int64_t *time, sample **out)
{
    int width, height;
    (void) control;
    if (out) *out = NULL;
    if (!video_stream(stream)) return MF_E_INVALIDSTREAMNUMBER;
    if (self->source->shut) return MF_E_SHUTDOWN;

    /* Frames are due at a fixed period from the first; after a stall the schedule restarts from now. */
    int64_t period = 1000000000 / Modes[self->mode].fps, now = now_ns();
    if (self->next < now - period) self->next = now;
    struct timespec due = {self->next / 1000000000, self->next % 1000000000};
    clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &due, NULL);
    self->next += period;

    delivered(self->mode, &width, &height);
    buffer *pixels = create(sizeof(buffer), BufferVtbl, BufferIids, destroy_buffer);
    pixels->length = (uint32_t) (width * height * 4);
    pixels->data = malloc(pixels->length);
    paint(pixels->data, width, height, self->frame++);
    sample *result = create(sizeof(sample), SampleVtbl, SampleIids, destroy_sample);
    result->buffer = pixels;

    if (actual) *actual = 0;
    if (flags) *flags = 0;
    if (time) *time = now_ns() / 100;
    if (out) *out = result;
    else Release(&result->attrs.base);
    return S_OK;
}

static void destroy_reader(object *self) { Release(&((reader *) self)->source->base); }

/* GetStreamSelection, SetStreamSelection, GetNativeMediaType, GetCurrentMediaType, SetCurrentMediaType,
 * SetCurrentPosition, ReadSample, Flush, GetServiceForStream, GetPresentationAttribute */
static void *ReaderVtbl[13] = {
    [5] = (void *) GetNativeMediaType, [6] = (void *) GetCurrentMediaType,
    [7] = (void *) SetCurrentMediaType, [9] = (void *) ReadSample};
static const GUID *const ReaderIids[] = {&IID_IMFSourceReader, NULL};

__attribute__((constructor)) static void fill_vtables(void)
{
    complete(AttributesVtbl, ATTRIBUTE_SLOTS);
    complete(MediaTypeVtbl, ATTRIBUTE_SLOTS + 5);
    complete(ActivateVtbl, ATTRIBUTE_SLOTS + 3);
    complete(SampleVtbl, ATTRIBUTE_SLOTS + 14);
    complete(BufferVtbl, 8);
    complete(SourceVtbl, 13);
    complete(ReaderVtbl, 13);
}

/* ---- exported functions ---- */

HRESULT MFStartup(uint32_t version, uint32_t flags) { (void) version; (void) flags; return S_OK; }

HRESULT MFShutdown(void) { return S_OK; }

HRESULT MFCreateAttributes(attributes **out, uint32_t size)
{
    (void) size;
    *out = create(sizeof(attributes), AttributesVtbl, AttributesIids, destroy_attributes);
    return S_OK;
}

HRESULT MFCreateMediaType(attributes **out)
{
    *out = new_media_type();
    return S_OK;
}

/* Video capture devices: the one stand-in camera. */
HRESULT MFEnumDeviceSources(attributes *query, attributes ***devices, uint32_t *count)
{
    GUID type;
    *devices = NULL;
    *count = 0;
    if (GetGUID(query, &SOURCE_TYPE, &type) != S_OK) return E_INVALIDARG;
    if (!same(&type, &SOURCE_TYPE_VIDCAP)) return S_OK;
    attributes *device = create(sizeof(attributes), ActivateVtbl, ActivateIids, destroy_attributes);
    SetGUID(device, &SOURCE_TYPE, &SOURCE_TYPE_VIDCAP);
    SetText(device, &FRIENDLY_NAME, DeviceName);
    SetText(device, &SYMBOLIC_LINK, DeviceLink);
    *devices = malloc(sizeof(attributes *));
    (*devices)[0] = device;
    *count = 1;
    return S_OK;
}

HRESULT MFCreateDeviceSource(attributes *query, source **out)
{
    GUID type;
    item *link;
    WCHAR expected[64];
    *out = NULL;
    if (GetGUID(query, &SOURCE_TYPE, &type) != S_OK || !same(&type, &SOURCE_TYPE_VIDCAP)) return E_INVALIDARG;
    if (get(query, &SYMBOLIC_LINK, STRING_ITEM, &link) != S_OK) return E_INVALIDARG;
    size_t i = 0;
    for (; DeviceLink[i]; i++) expected[i] = (WCHAR) DeviceLink[i];
    expected[i] = 0;
    if (wlen(link->text) != i || memcmp(link->text, expected, i * sizeof(WCHAR)) != 0) return E_DEVICE_NOT_FOUND;
    *out = create(sizeof(source), SourceVtbl, SourceIids, destroy_nothing);
    return S_OK;
}

HRESULT MFCreateSourceReaderFromMediaSource(source *device, attributes *settings, reader **out)
{
    (void) settings;
    *out = NULL;
    if (!device || device->base.vtbl != SourceVtbl) return E_INVALIDARG;
    if (device->shut) return MF_E_SHUTDOWN;
    reader *result = create(sizeof(reader), ReaderVtbl, ReaderIids, destroy_reader);
    AddRef(&device->base);
    result->source = device;
    *out = result;
    return S_OK;
}
