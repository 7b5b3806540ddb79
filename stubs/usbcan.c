/*
 * Stand-in for the USB-CAN adapters' vendor libraries, for machines without an adapter.
 * Not the vendors' code: it simulates one adapter at device index 0 whose two CAN channels
 * are wired to one bus. Built by gcc (stubs/usbcan.targets) into the test and example output
 * folders as ControlCAN.dll (ChuangXin, VCI_* exports) and ECANVCI.dll (GuangCheng exports);
 * each loaded file is its own adapter. Only the functions that the device classes call.
 */
#include <errno.h>
#include <pthread.h>
#include <string.h>
#include <time.h>

#define CHANNELS 2
#define QUEUE_SIZE 4096

/* Same layout for both vendors: VCI_CAN_OBJ / GCanMsg (24 bytes). */
typedef struct {
    unsigned int ID;
    unsigned int TimeStamp;
    unsigned char TimeFlag, SendType, RemoteFlag, ExternFlag, DataLen;
    unsigned char Data[8];
    unsigned char Reserved[3];
} can_msg;

/* VCI_BOARD_INFO / GCanBoardInfo */
typedef struct {
    unsigned short hw_Version, fw_Version, dr_Version, in_Version, irq_Num;
    unsigned char can_Num;
    char str_Serial_Num[20];
    char str_hw_Type[40];
    unsigned short Reserved[4];
} board_info;

/* CanInitConfig */
typedef struct {
    unsigned int AccCode, AccMask, Reserved;
    unsigned char Filter, Timing0, Timing1, Mode;
} init_config;

typedef struct {
    int started;
    unsigned char timing0, timing1;
    can_msg queue[QUEUE_SIZE];
    unsigned int head, count;
} channel;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t arrived = PTHREAD_COND_INITIALIZER;
static int device_open;
static channel channels[CHANNELS];

static int valid(unsigned int device, unsigned int can)
{
    return device == 0 && device_open && can < CHANNELS;
}

static unsigned int open_device(unsigned int device)
{
    if (device != 0) return 0;
    pthread_mutex_lock(&lock);
    device_open = 1;
    pthread_mutex_unlock(&lock);
    return 1;
}

static unsigned int close_device(unsigned int device)
{
    if (device != 0) return 0;
    pthread_mutex_lock(&lock);
    device_open = 0;
    memset(channels, 0, sizeof channels);
    pthread_cond_broadcast(&arrived);
    pthread_mutex_unlock(&lock);
    return 1;
}

static unsigned int init_can(unsigned int device, unsigned int can, const init_config *config)
{
    unsigned int ok = 0;
    pthread_mutex_lock(&lock);
    if (valid(device, can)) {
        channels[can].timing0 = config->Timing0;
        channels[can].timing1 = config->Timing1;
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

static unsigned int set_started(unsigned int device, unsigned int can, int started)
{
    unsigned int ok = 0;
    pthread_mutex_lock(&lock);
    if (valid(device, can)) {
        channels[can].started = started;
        if (!started) channels[can].count = 0;
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

static unsigned int clear_buffer(unsigned int device, unsigned int can)
{
    unsigned int ok = 0;
    pthread_mutex_lock(&lock);
    if (valid(device, can)) {
        channels[can].count = 0;
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

static unsigned int read_board_info(unsigned int device, board_info *info)
{
    if (device != 0) return 0;
    memset(info, 0, sizeof *info);
    info->can_Num = CHANNELS;
    strcpy(info->str_Serial_Num, "SIM-USBCAN-0000");
    strcpy(info->str_hw_Type, "USBCAN-SIM");
    return 1;
}

/* Puts the frames on the bus: the other channel hears them when it is started at the same timing. */
static unsigned int transmit(unsigned int device, unsigned int can, const can_msg *msgs, unsigned int len)
{
    unsigned int sent = 0;
    pthread_mutex_lock(&lock);
    if (valid(device, can) && channels[can].started) {
        channel *self = &channels[can];
        channel *other = &channels[1 - can];
        int heard = other->started && other->timing0 == self->timing0 && other->timing1 == self->timing1;
        for (; sent < len; sent++) {
            if (heard && other->count < QUEUE_SIZE) {
                other->queue[(other->head + other->count) % QUEUE_SIZE] = msgs[sent];
                other->count++;
            }
        }
        if (heard && sent > 0) pthread_cond_broadcast(&arrived);
    }
    pthread_mutex_unlock(&lock);
    return sent;
}

/* Waits up to wait_ms for a frame, then returns at most len frames. */
static unsigned int receive(unsigned int device, unsigned int can, can_msg *msgs, unsigned int len, long wait_ms)
{
    unsigned int received = 0;
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += wait_ms / 1000;
    deadline.tv_nsec += (wait_ms % 1000) * 1000000L;
    if (deadline.tv_nsec >= 1000000000L) {
        deadline.tv_sec++;
        deadline.tv_nsec -= 1000000000L;
    }

    pthread_mutex_lock(&lock);
    if (device == 0 && can < CHANNELS) {
        channel *self = &channels[can];
        while (self->count == 0 && wait_ms > 0) {
            if (pthread_cond_timedwait(&arrived, &lock, &deadline) == ETIMEDOUT) break;
        }
        while (received < len && self->count > 0) {
            msgs[received++] = self->queue[self->head];
            self->head = (self->head + 1) % QUEUE_SIZE;
            self->count--;
        }
    }
    pthread_mutex_unlock(&lock);
    return received;
}

/* ControlCAN.dll (ChuangXin) */
unsigned int VCI_OpenDevice(unsigned int type, unsigned int device, unsigned int reserved) { return open_device(device); }
unsigned int VCI_CloseDevice(unsigned int type, unsigned int device) { return close_device(device); }
unsigned int VCI_InitCAN(unsigned int type, unsigned int device, unsigned int can, const init_config *config) { return init_can(device, can, config); }
unsigned int VCI_ReadBoardInfo(unsigned int type, unsigned int device, board_info *info) { return read_board_info(device, info); }
unsigned int VCI_ClearBuffer(unsigned int type, unsigned int device, unsigned int can) { return clear_buffer(device, can); }
unsigned int VCI_StartCAN(unsigned int type, unsigned int device, unsigned int can) { return set_started(device, can, 1); }
unsigned int VCI_ResetCAN(unsigned int type, unsigned int device, unsigned int can) { return set_started(device, can, 0); }
unsigned int VCI_Transmit(unsigned int type, unsigned int device, unsigned int can, const can_msg *msgs, unsigned int len) { return transmit(device, can, msgs, len); }
unsigned int VCI_Receive(unsigned int type, unsigned int device, unsigned int can, can_msg *msgs, unsigned int len, int wait_ms) { return receive(device, can, msgs, len, wait_ms); }

/* ECANVCI.dll (GuangCheng): status 1 is STATUS_OK */
unsigned int OpenDevice(unsigned int type, unsigned int device, unsigned int reserved) { return open_device(device); }
unsigned int CloseDevice(unsigned int type, unsigned int device) { return close_device(device); }
unsigned int InitCAN(unsigned int type, unsigned int device, unsigned int can, const init_config *config) { return init_can(device, can, config); }
unsigned int ReadBoardInfo(unsigned int type, unsigned int device, board_info *info) { return read_board_info(device, info); }
unsigned int ClearBuffer(unsigned int type, unsigned int device, unsigned int can) { return clear_buffer(device, can); }
unsigned int StartCAN(unsigned int type, unsigned int device, unsigned int can) { return set_started(device, can, 1); }
unsigned int ResetCAN(unsigned int type, unsigned int device, unsigned int can) { return set_started(device, can, 0); }
unsigned int Transmit(unsigned int type, unsigned int device, unsigned int can, const can_msg *msgs, unsigned short len) { return transmit(device, can, msgs, len) == len; }
unsigned int Receive(unsigned int type, unsigned int device, unsigned int can, can_msg *msgs, unsigned int len, unsigned int wait_ms) { return receive(device, can, msgs, len, wait_ms); }
