/*
 * Stand-in for the emulator's USB HID library (UsbHid.dll) and the in-circuit emulator behind it.
 * No USB is used: a packet sent with HID_SendPackage is answered at once by a small simulated
 * target, and the reply waits for HID_GetRevData.
 *
 * The target keeps a PC, a return stack, a ROM that download packets fill, a small RAM and a list
 * of breakpoints. It follows the ROM's control flow for the 14-bit mid-range words CALL 0x2000|k,
 * GOTO 0x2800|k (mask 0x3800) and RETURN 0x0008; every other word just advances the PC. RAM bytes
 * 0 and 1 count the executed instructions, low byte first.
 *
 * Build: gcc -shared -fPIC -o libUsbHid.so UsbHid.c
 */
#include <string.h>

#define STUB_PID 0x5553
#define STUB_VID 0x1D50

#define BUF_SIZE 65
#define ROM_SIZE 0x800
#define RAM_SIZE 256
#define STACK_SIZE 8
#define MAX_BREAKPOINTS 29
#define RUN_BOUND 100000

#define TYPE_DAT 0
#define TYPE_CMD 1
#define TYPE_ACK 2
#define ACK_OK 1
#define ACK_NG 2
#define STOP_REPORT 17

#define CMD_RESET 1
#define CMD_STEP 2
#define CMD_RUN 3
#define CMD_READ_PC 4
#define CMD_RUN_TO_ADDR 5
#define CMD_PAUSE 6
#define CMD_QUERY_STATE 7
#define CMD_SET_BREAKPOINT 8
#define CMD_DOWNLOAD 9
#define CMD_READ_RAM 10

#define DAT_TYPE_ROM 1

#define ERR_NO_DOWNLOAD 1
#define ERR_UNKNOWN_CMD 2
#define ERR_DAT_TYPE 3

static int opened;
static unsigned int readState, writeState, lastError;
static __thread unsigned char reply[BUF_SIZE];
static __thread int hasReply;

static unsigned int pc, romLen, bpCount, sp;
static unsigned short rom[ROM_SIZE];
static unsigned short stack[STACK_SIZE];
static unsigned short breakpoints[MAX_BREAKPOINTS];
static unsigned char ram[RAM_SIZE];
static int running, downloading;

static void execute(void)
{
    unsigned int w = pc < romLen ? rom[pc] : 0;
    unsigned int n = ram[0] | (ram[1] << 8);
    if ((w & 0x3800) == 0x2000)
    {
        stack[sp++ % STACK_SIZE] = (unsigned short)(pc + 1);
        pc = w & 0x7FF;
    }
    else if ((w & 0x3800) == 0x2800)
    {
        pc = w & 0x7FF;
    }
    else if (w == 0x0008)
    {
        pc = sp > 0 ? stack[--sp % STACK_SIZE] : 0;
    }
    else
    {
        pc = (pc + 1) % ROM_SIZE;
    }
    n++;
    ram[0] = n & 0xFF;
    ram[1] = (n >> 8) & 0xFF;
}

static int atBreakpoint(void)
{
    unsigned int i;
    for (i = 0; i < bpCount; i++)
    {
        if (breakpoints[i] == pc)
            return 1;
    }
    return 0;
}

/* Executes at least one instruction, then until the PC reaches target (or, for target -1, a
 * breakpoint). The target stays running when that does not happen within RUN_BOUND steps. */
static void run(int target)
{
    int i;
    running = 1;
    for (i = 0; i < RUN_BOUND; i++)
    {
        execute();
        if (target < 0 ? atBreakpoint() : pc == (unsigned int)target)
        {
            running = 0;
            return;
        }
    }
}

static void setReply(unsigned char type, unsigned char id)
{
    memset(reply, 0, BUF_SIZE);
    reply[1] = 37;
    reply[2] = 218;
    reply[3] = type;
    reply[4] = id;
    hasReply = 1;
}

static void nak(unsigned char code)
{
    setReply(TYPE_ACK, ACK_NG);
    reply[5] = code;
}

static void command(const unsigned char *p)
{
    const unsigned char *dat = p + 5;
    unsigned int i, addr;
    switch (p[4])
    {
    case CMD_RESET:
        pc = 0;
        sp = 0;
        running = 0;
        break;
    case CMD_STEP:
        execute();
        break;
    case CMD_RUN:
        run(-1);
        break;
    case CMD_READ_PC:
        setReply(TYPE_DAT, CMD_READ_PC);
        reply[5] = pc & 0xFF;
        reply[6] = (pc >> 8) & 0xFF;
        return;
    case CMD_RUN_TO_ADDR:
        run(dat[0] | (dat[1] << 8));
        break;
    case CMD_PAUSE:
        running = 0;
        break;
    case CMD_QUERY_STATE:
        if (!running)
        {
            setReply(TYPE_DAT, STOP_REPORT);
            return;
        }
        break;
    case CMD_SET_BREAKPOINT:
        bpCount = dat[0] < MAX_BREAKPOINTS ? dat[0] : MAX_BREAKPOINTS;
        for (i = 0; i < bpCount; i++)
            breakpoints[i] = dat[1 + 2 * i] | (dat[2 + 2 * i] << 8);
        break;
    case CMD_DOWNLOAD:
        memset(rom, 0, sizeof(rom));
        romLen = 0;
        downloading = 1;
        break;
    case CMD_READ_RAM:
        addr = dat[0] | (dat[1] << 8);
        setReply(TYPE_DAT, CMD_READ_RAM);
        for (i = 0; i < dat[2] && i < BUF_SIZE - 5 && addr + i < RAM_SIZE; i++)
            reply[5 + i] = ram[addr + i];
        return;
    default:
        nak(ERR_UNKNOWN_CMD);
        return;
    }
    setReply(TYPE_ACK, ACK_OK);
}

/* A data packet appends DatLen bytes of the ROM image, two bytes a word, low byte first. */
static void data(const unsigned char *p)
{
    unsigned int i;
    if (!downloading)
    {
        nak(ERR_NO_DOWNLOAD);
        return;
    }
    if (p[4] != DAT_TYPE_ROM)
    {
        nak(ERR_DAT_TYPE);
        return;
    }
    for (i = 0; i + 1 < p[5] && i + 1 < BUF_SIZE - 6 && romLen < ROM_SIZE; i += 2)
        rom[romLen++] = p[6 + i] | (p[7 + i] << 8);
    setReply(TYPE_ACK, ACK_OK);
}

int HID_Init(unsigned int pid, unsigned int vid)
{
    if (pid != STUB_PID || vid != STUB_VID)
    {
        lastError = 2;
        return 0;
    }
    opened = 1;
    pc = romLen = bpCount = sp = 0;
    running = downloading = hasReply = 0;
    memset(ram, 0, sizeof(ram));
    memset(rom, 0, sizeof(rom));
    readState = writeState = lastError = 0;
    return 1;
}

int HID_Destroy(void)
{
    opened = 0;
    return 1;
}

unsigned int HID_SendPackage(unsigned char *dat, int sync)
{
    if (!opened)
    {
        writeState = 1;
        return 0;
    }
    writeState = 0;
    hasReply = 0;
    if (dat[1] == 76 && dat[2] == 111)
    {
        if (dat[3] == TYPE_DAT)
            data(dat);
        else if (dat[3] == TYPE_CMD)
            command(dat);
        else if (dat[3] != TYPE_ACK)
            nak(ERR_UNKNOWN_CMD);
    }
    readState = sync && !hasReply ? 1 : 0;
    return BUF_SIZE;
}

unsigned int HID_RevData(void)
{
    readState = hasReply ? 0 : 1;
    return hasReply ? BUF_SIZE : 0;
}

void HID_GetRevData(unsigned char *dat)
{
    if (hasReply)
        memcpy(dat, reply, BUF_SIZE);
}

/* Replies come at once and every packet is whole, so timeouts and counts change nothing. */
void HID_SetReadTimeout(unsigned int tm) { (void)tm; }
void HID_SetWriteTimeout(unsigned int tm) { (void)tm; }
unsigned int HID_GetReadState(void) { return readState; }
unsigned int HID_GetWriteState(void) { return writeState; }
unsigned int HID_GetRevState(void) { return 0; }
unsigned int HID_GetErrCode(void) { return 0; }
unsigned int HID_GetLastError(void) { return lastError; }
void HID_SetReadNumber(unsigned int num) { (void)num; }
void HID_SetWriteNumber(unsigned int num) { (void)num; }

void HID_ResetParameters(void)
{
    readState = writeState = lastError = 0;
}

/* Offsets and length count bytes; MemCopy32 binds the same entry for uint arrays. */
void MemCopy(unsigned char *dst, int dstOffset, const unsigned char *src, int srcOffset, int length)
{
    memmove(dst + dstOffset, src + srcOffset, length);
}

void MemSet(unsigned char *dst, int dstOffset, int val, int length)
{
    memset(dst + dstOffset, val, length);
}
