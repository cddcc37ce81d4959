/* Stand-in for Windows' setupapi.dll (the device tree), built into setupapi.dll.so, the name that
 * .NET probes on Linux for DllImport("setupapi.dll"). It exports the entry points that the
 * plug-in's USBAudio and USBDevice call, with Windows' semantics, over a tree of device nodes that
 * the stand-in machine (stubs/Machine.cs) adds and removes with MachineAddNode and
 * MachineRemoveNode. It starts empty. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define CR_SUCCESS 0x00
#define CR_NO_SUCH_DEVNODE 0x0D
#define CR_BUFFER_SMALL 0x1A
#define DIGCF_DEVICEINTERFACE 0x10
#define ID_LEN 200
#define PATH_LEN 260

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

typedef struct { unsigned int cbSize; GUID ClassGuid; unsigned int DevInst; void *Reserved; } SP_DEVINFO_DATA;

typedef struct { unsigned int cbSize; GUID InterfaceClassGuid; unsigned int Flags; void *Reserved; } SP_DEVICE_INTERFACE_DATA;

#define SPINT_ACTIVE 0x1

typedef struct {
    unsigned int devinst, parent;
    GUID class_guid, interface_guid;
    uint16_t id[ID_LEN], path[PATH_LEN]; /* UTF-16, terminated; an empty path: no interface */
} Node;

/* A device info set: a snapshot of the nodes it was made from. */
typedef struct { int count; Node nodes[]; } DeviceInfoSet;

static Node *tree;
static int tree_count;
static unsigned int next_devinst = 1;

static int length16(const uint16_t *s)
{
    int n = 0;
    while (s[n]) n++;
    return n;
}

static void copy16(uint16_t *to, const uint16_t *from, int size)
{
    int n = 0;
    if (from)
        for (; n < size - 1 && from[n]; n++) to[n] = from[n];
    to[n] = 0;
}

static Node *find(unsigned int devinst)
{
    for (int i = 0; i < tree_count; i++)
        if (tree[i].devinst == devinst) return &tree[i];
    return NULL;
}

unsigned int MachineAddNode(unsigned int parent, const GUID *class_guid, const uint16_t *id, const GUID *interface_guid, const uint16_t *path)
{
    tree = realloc(tree, (tree_count + 1) * sizeof(Node));
    Node *node = &tree[tree_count++];
    memset(node, 0, sizeof(Node));
    node->devinst = next_devinst++;
    node->parent = parent;
    node->class_guid = *class_guid;
    node->interface_guid = *interface_guid;
    copy16(node->id, id, ID_LEN);
    copy16(node->path, path, PATH_LEN);
    return node->devinst;
}

void MachineRemoveNode(unsigned int devinst)
{
    Node *node = find(devinst);
    if (!node) return;
    *node = tree[--tree_count];
}

void *SetupDiGetClassDevs(const GUID *class_guid, unsigned int enumerator, void *hwnd_parent, int flags)
{
    DeviceInfoSet *set = malloc(sizeof(DeviceInfoSet) + tree_count * sizeof(Node));
    set->count = 0;
    for (int i = 0; i < tree_count; i++) {
        int member = (flags & DIGCF_DEVICEINTERFACE)
            ? tree[i].path[0] && !memcmp(&tree[i].interface_guid, class_guid, sizeof(GUID))
            : !memcmp(&tree[i].class_guid, class_guid, sizeof(GUID));
        if (member) set->nodes[set->count++] = tree[i];
    }
    return set;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    free(set);
    return 1;
}

static void fill_devinfo(const Node *node, SP_DEVINFO_DATA *data)
{
    data->ClassGuid = node->class_guid;
    data->DevInst = node->devinst;
}

int SetupDiEnumDeviceInfo(void *handle, unsigned int index, SP_DEVINFO_DATA *data)
{
    DeviceInfoSet *set = handle;
    if (index >= (unsigned int)set->count) return 0;
    fill_devinfo(&set->nodes[index], data);
    return 1;
}

/* Enumerates the interfaces of the whole set, as the plug-in passes no SP_DEVINFO_DATA. */
int SetupDiEnumDeviceInterfaces(void *handle, SP_DEVINFO_DATA *devinfo, const GUID *interface_guid, unsigned int index, SP_DEVICE_INTERFACE_DATA *data)
{
    DeviceInfoSet *set = handle;
    unsigned int n = 0;
    for (int i = 0; i < set->count; i++) {
        Node *node = &set->nodes[i];
        if (!node->path[0] || memcmp(&node->interface_guid, interface_guid, sizeof(GUID))) continue;
        if (n++ == index) {
            data->InterfaceClassGuid = node->interface_guid;
            data->Flags = SPINT_ACTIVE;
            data->Reserved = node;
            return 1;
        }
    }
    return 0;
}

/* The detail is cbSize (4 bytes) followed by the path in UTF-16. Without room for both it gives
 * only the size needed and returns FALSE. */
int SetupDiGetDeviceInterfaceDetailW(void *handle, SP_DEVICE_INTERFACE_DATA *data, void *detail, unsigned int size, unsigned int *required, SP_DEVINFO_DATA *devinfo)
{
    const Node *node = data->Reserved;
    unsigned int needed = 4 + (length16(node->path) + 1) * sizeof(uint16_t);
    if (required) *required = needed;
    if (!detail || size < needed) return 0;
    memcpy((char *)detail + 4, node->path, needed - 4);
    if (devinfo) fill_devinfo(node, devinfo);
    return 1;
}

int CM_Get_Parent(int *parent, int devinst, int flags)
{
    Node *node = find((unsigned int)devinst);
    if (!node || !node->parent) return CR_NO_SUCH_DEVNODE;
    *parent = (int)node->parent;
    return CR_SUCCESS;
}

int CM_Get_Device_ID_Size(int *length, unsigned int devinst, int flags)
{
    Node *node = find(devinst);
    if (!node) return CR_NO_SUCH_DEVNODE;
    *length = length16(node->id);
    return CR_SUCCESS;
}

int CM_Get_Device_ID(unsigned int devinst, uint16_t *buffer, int buffer_len, int flags)
{
    Node *node = find(devinst);
    if (!node) return CR_NO_SUCH_DEVNODE;
    int n = length16(node->id);
    if (buffer_len < n) return CR_BUFFER_SMALL;
    memcpy(buffer, node->id, n * sizeof(uint16_t));
    if (buffer_len > n) buffer[n] = 0;
    return CR_SUCCESS;
}
