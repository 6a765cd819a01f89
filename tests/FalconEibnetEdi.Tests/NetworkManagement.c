/* Test helper, not the project's code: a native COM object in the place of the host's (Falcon's) network-management
   object that SetLocalAddress is handed. Mono wraps it in a __ComObject (Marshal.GetObjectForIUnknown), so the EDI's
   casts to INetworkManagementCustom / INetworkManagementInternal and its Marshal.ReleaseComObject work as with the
   host's object. Its two methods call back into the test, which decides whether the ping answers.
   Built into libnetworkmanagement.so by FalconEibnetEdi.Tests.csproj. */
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK ((HRESULT)0)
#define E_NOINTERFACE ((HRESULT)0x80004002)

/* EIBA.Interop.Falcon.NetworkParameterData, passed by value */
typedef struct { int32_t nDataLen; uint8_t rgData[255]; } NetworkParameterData;

typedef void (*ReadCallback)(int32_t address, int32_t timeout, int32_t parameterType, int32_t dataLength);
typedef int32_t (*PingCallback)(uint32_t address);

typedef struct
{
	HRESULT (*QueryInterface)(void *self, const GUID *iid, void **ppv);
	uint32_t (*AddRef)(void *self);
	uint32_t (*Release)(void *self);
	HRESULT (*ReadNetworkParameter)(void *self, int32_t address, int32_t timeout, int32_t messageCode,
		int32_t parameterType, NetworkParameterData parameter, int32_t *plCount, void **ppData);
} CustomVtbl;

typedef struct
{
	HRESULT (*QueryInterface)(void *self, const GUID *iid, void **ppv);
	uint32_t (*AddRef)(void *self);
	uint32_t (*Release)(void *self);
	HRESULT (*PingIndividualAddress)(void *self, uint32_t address, int32_t *pbAnswered);
} InternalVtbl;

typedef struct
{
	const CustomVtbl *custom;		/* IUnknown and INetworkManagementCustom */
	const InternalVtbl *internal;	/* INetworkManagementInternal */
	int32_t refs;
	GUID iidCustom;
	GUID iidInternal;
	ReadCallback read;
	PingCallback ping;
} NetworkManagement;

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 } };

/* self is either interface pointer: tell them apart by the vtable they point to */
static const CustomVtbl s_customVtbl;
static NetworkManagement *Object(void *self)
{
	if (*(const void **)self == &s_customVtbl)
		return (NetworkManagement *)self;
	return (NetworkManagement *)((char *)self - offsetof(NetworkManagement, internal));
}

static HRESULT QueryInterface(void *self, const GUID *iid, void **ppv)
{
	NetworkManagement *nm = Object(self);
	if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) == 0 || memcmp(iid, &nm->iidCustom, sizeof(GUID)) == 0)
		*ppv = &nm->custom;
	else if (memcmp(iid, &nm->iidInternal, sizeof(GUID)) == 0)
		*ppv = &nm->internal;
	else
	{
		*ppv = NULL;
		return E_NOINTERFACE;
	}
	__sync_add_and_fetch(&nm->refs, 1);
	return S_OK;
}

static uint32_t AddRef(void *self)
{
	return (uint32_t)__sync_add_and_fetch(&Object(self)->refs, 1);
}

/* not freed at 0: a stray Release from a finalizer must not touch freed memory (the test process ends soon) */
static uint32_t Release(void *self)
{
	return (uint32_t)__sync_sub_and_fetch(&Object(self)->refs, 1);
}

static HRESULT ReadNetworkParameter(void *self, int32_t address, int32_t timeout, int32_t messageCode,
	int32_t parameterType, NetworkParameterData parameter, int32_t *plCount, void **ppData)
{
	(void)messageCode;
	Object(self)->read(address, timeout, parameterType, parameter.nDataLen);
	*plCount = 0;
	*ppData = NULL;
	return S_OK;
}

static HRESULT PingIndividualAddress(void *self, uint32_t address, int32_t *pbAnswered)
{
	*pbAnswered = Object(self)->ping(address) ? -1 : 0;
	return S_OK;
}

static const CustomVtbl s_customVtbl = { QueryInterface, AddRef, Release, ReadNetworkParameter };
static const InternalVtbl s_internalVtbl = { QueryInterface, AddRef, Release, PingIndividualAddress };

/* a new object with one reference (the caller's), its IUnknown pointer */
void *nm_create(const GUID *iidCustom, const GUID *iidInternal, ReadCallback read, PingCallback ping)
{
	NetworkManagement *nm = (NetworkManagement *)calloc(1, sizeof(NetworkManagement));
	nm->custom = &s_customVtbl;
	nm->internal = &s_internalVtbl;
	nm->refs = 1;
	nm->iidCustom = *iidCustom;
	nm->iidInternal = *iidInternal;
	nm->read = read;
	nm->ping = ping;
	return &nm->custom;
}
