/*
 * Stand-in, not the real thing: kernel32, the WinIo driver, the PC's GPIO and SMBus registers and
 * the display controller board, none of which can be had here. gcc builds it into libkernel32.so,
 * loaded with LD_PRELOAD so that Mono finds the program's kernel32 and WinIo calls in it.
 *
 * - LoadLibrary succeeds only when the named file exists (InitWinIO writes it); GetProcAddress
 *   hands out InitializeWinIo, ShutdownWinIo and GetPhyAddr.
 * - GetPhyAddr points into one block standing for the AMD FCH registers at 0xFED80000: the SMBus
 *   controller at 0xFED80A00 and the GPIO pins at 0xFED81500 + 4 * pin (SCL pin 19, SDA pin 20).
 *   The program writes them as plain memory; every call into this library brings the bus up to
 *   date from them (QueryPerformanceCounter advances one count a call, at 1,000,000 a second).
 * - On the bus, the target: its ISP port 0x92 (the SPI flash behind it, JEDEC id WINISP_FLASH_ID,
 *   default C22015, 2 MiB, powering up with its block-protect bits set and holding zeros), its
 *   debug port 0xB2 (a register file) and DDC/CI 0x6E (firmware version WINISP_FW_VERSION,
 *   default 1.05, and the EDID commands; not answered in ISP mode, while the firmware is halted).
 *   The environment variables are read when InitializeWinIo runs.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MMIO_BASE 0xFED80000u
#define SMBUS_BASE 0xFED80A00u
#define GPIO_SCL 0xFED8154Cu
#define GPIO_SDA 0xFED81550u

#define PIN_LEVEL (1u << 16)
#define PIN_OUTVAL (1u << 22)
#define PIN_OUTEN (1u << 23)

static uint32_t mmio[0x2000 / 4];
#define REG8(a) ((uint8_t *)mmio + ((a) - MMIO_BASE))
#define REG32(a) (mmio + ((a) - MMIO_BASE) / 4)

static int64_t counter;

/* ---- SPI flash ---- */
static uint8_t flash[16 << 20];
static uint32_t flashSize = 2 << 20;
static uint8_t jedec[3];
static uint8_t status = 0x3C;           /* BP0..BP3 set at power-up */
static int busyReads;                   /* status reads that still report busy */
static int cs;                          /* chip select held */
static uint8_t cmd, newStatus;
static uint32_t pos, addr;              /* bytes of this command so far, its address */
static uint8_t page[256];

static uint8_t flash_xfer(uint8_t in)
{
    uint32_t n = pos++;
    if (n == 0)
    {
        cmd = in;
        addr = 0;
        return 0xFF;
    }
    if (n <= 3 && (cmd == 0x90 || cmd == 0x03 || cmd == 0x02 || cmd == 0x20 || cmd == 0xD8))
    {
        addr = (addr << 8) | in;
        return 0xFF;
    }
    switch (cmd)
    {
    case 0x9F: return jedec[(n - 1) % 3];
    case 0x90: return ((n - 4 + (addr & 1)) % 2) ? jedec[2] - 1 : jedec[0];
    case 0xAB: return n <= 3 ? 0xFF : jedec[2] - 1;
    case 0x05:
        if (busyReads > 0)
        {
            busyReads--;
            return status | 0x01;
        }
        return status;
    case 0x01:
        newStatus = in;
        break;
    case 0x03: return flash[(addr + n - 4) % flashSize];
    case 0x02:
        page[(n - 4) % 256] = in;
        break;
    }
    return 0xFF;
}

/* the flash carries out a write, erase or status command when chip select is released */
static void flash_release(void)
{
    int canWrite = (status & 0x02) && !(status & 0x3C);
    uint32_t i, len;
    if (!cs)
        return;
    cs = 0;
    switch (cmd)
    {
    case 0x06: status |= 0x02; return;
    case 0x04: status &= ~0x02; return;
    case 0x01:
        if ((status & 0x02) && pos >= 2)
            status = newStatus & 0xFC;
        return;
    case 0x02:
        len = pos > 260 ? 256 : pos - 4;
        if (canWrite && pos > 4)
            for (i = 0; i < len; i++)
                flash[((addr & ~0xFFu) | ((addr + i) & 0xFF)) % flashSize] &= page[i];
        break;
    case 0x20:
    case 0xD8:
        len = cmd == 0x20 ? 0x1000 : 0x10000;
        if (canWrite && pos >= 4)
            memset(flash + ((addr & ~(len - 1)) % flashSize), 0xFF, len);
        break;
    default: return;
    }
    if (canWrite)
        busyReads = 3;
    status &= ~0x02;
}

/* ---- the target's ports, byte by byte ---- */
enum { DEV_NONE, DEV_ISP, DEV_DBG, DEV_DDC };
static int dev, isRead, isFirst, isIspMode, ispRead, ispForward, isDbgMode;
static uint8_t wbuf[300];
static uint32_t wlen;                   /* bytes written to the device in this segment */
static uint16_t dbgAddr;
static uint8_t dbgRegs[0x10000];
static uint8_t fwMajor, fwMinor;
static uint8_t edid[256 + 32];
static uint8_t edidIdx;
static uint8_t reply[16];
static int replyLen, replyPos;

static void ddc_reply(const uint8_t *data, int n)
{
    uint8_t chk = 0x50;
    int i;
    reply[0] = 0x6E;
    reply[1] = 0x80 | n;
    memcpy(reply + 2, data, n);
    for (i = 0; i < n + 2; i++)
        chk ^= reply[i];
    reply[n + 2] = chk;
    replyLen = n + 3;
}

/* a DDC/CI request: 0x51, length | 0x80, data, checksum */
static void ddc_request(void)
{
    uint8_t chk = 0x6E, *d = wbuf + 2, r[8];
    uint32_t i, n = wbuf[1] & 0x7F;
    ddc_reply(r, 0);
    if (wlen != n + 3 || wlen > sizeof wbuf)
        return;
    for (i = 0; i < wlen; i++)
        chk ^= wbuf[i];
    if (chk != 0)
        return;
    if (n == 2 && d[0] == 0x01)
    {
        /* Get VCP feature reply: result, code, type, maximum, present value */
        r[0] = 0x02;
        r[1] = d[1] != 0xC9;
        r[2] = d[1];
        r[3] = 0x00;
        r[4] = r[5] = 0xFF;
        r[6] = d[1] == 0xC9 ? fwMajor : 0;
        r[7] = d[1] == 0xC9 ? fwMinor : 0;
        ddc_reply(r, 8);
    }
    else if (n == 35 && d[0] == 0xCC && d[1] == 0x20)
    {
        edidIdx = d[2];
        memcpy(edid + edidIdx, d + 3, 32);
    }
    else if (n == 2 && d[0] == 0xCC && d[1] == 0x8E)
    {
        r[0] = 0;
        for (i = 0; i < 32; i++)
            r[0] ^= edid[edidIdx + i];
        r[1] = edidIdx;
        ddc_reply(r, 2);
    }
}

/* a write segment to the debug port: "SERDB", then 0x10 bank addr [data], 0x45 leaves */
static void dbg_request(void)
{
    if (wlen == 5 && memcmp(wbuf, "SERDB", 5) == 0)
        isDbgMode = 1;
    else if (!isDbgMode)
        return;
    else if (wlen == 1 && wbuf[0] == 0x45)
        isDbgMode = 0;
    else if (wlen >= 3 && wbuf[0] == 0x10)
    {
        dbgAddr = (uint16_t)(wbuf[1] << 8 | wbuf[2]);
        if (wlen >= 4)
            dbgRegs[dbgAddr] = wbuf[3];
    }
}

/* a segment ends at a STOP or a repeated START */
static void segment_end(void)
{
    if (dev == DEV_ISP && !isRead && !isIspMode)
        isIspMode = wlen == 5 && memcmp(wbuf, "MSTAR", 5) == 0;
    else if (dev == DEV_DBG && !isRead)
        dbg_request();
    else if (dev == DEV_DDC && !isRead && wlen > 0)
        ddc_request();
    dev = DEV_NONE;
    isFirst = 0;
}

static void bus_start(void)
{
    segment_end();
    isFirst = 1;
    ispForward = 0;
    wlen = 0;
}

static void bus_stop(void)
{
    segment_end();
}

static void isp_byte(uint8_t b)
{
    if (wlen > 0)
    {
        if (ispForward)
            flash_xfer(b);
        return;
    }
    switch (b)
    {
    case 0x10:
        ispForward = 1;
        if (!cs)
        {
            cs = 1;
            pos = 0;
        }
        break;
    case 0x11: ispRead = 1; break;
    case 0x12: flash_release(); ispRead = 0; break;
    case 0x24: flash_release(); ispRead = 0; isIspMode = 0; break;
    }
}

/* a byte the master writes; returns whether it is acknowledged */
static int bus_write(uint8_t b)
{
    if (isFirst)
    {
        isFirst = 0;
        isRead = b & 1;
        switch (b & 0xFE)
        {
        case 0x92: dev = isRead && !isIspMode ? DEV_NONE : DEV_ISP; break;
        case 0xB2: dev = DEV_DBG; break;
        case 0x6E: dev = isIspMode ? DEV_NONE : DEV_DDC; break;
        default: dev = DEV_NONE;
        }
        replyPos = 0;
        return dev != DEV_NONE;
    }
    if (dev == DEV_NONE || isRead)
        return 0;
    if (dev == DEV_ISP && isIspMode)
        isp_byte(b);
    else if (wlen < sizeof wbuf)
        wbuf[wlen] = b;
    wlen++;
    return 1;
}

/* a byte the master reads */
static uint8_t bus_read(void)
{
    switch (dev)
    {
    case DEV_ISP: return ispRead && cs ? flash_xfer(0xFF) : 0xFF;
    case DEV_DBG: return isDbgMode ? dbgRegs[dbgAddr] : 0xFF;
    case DEV_DDC: return replyPos < replyLen ? reply[replyPos++] : 0xFF;
    }
    return 0xFF;
}

/* ---- I2C bit-banged on the two GPIO pins ---- */
enum { I2C_IDLE, I2C_RX, I2C_ACK_OUT, I2C_TX, I2C_ACK_IN };
static int scl = 1, sda = 1, slaveLow, state, bits, masterAck;
static uint8_t shift;

static void tx_load(void)
{
    shift = bus_read();
    bits = 0;
    state = I2C_TX;
    slaveLow = !(shift & 0x80);
}

static void scl_rise(void)
{
    if (state == I2C_RX)
    {
        shift = (uint8_t)(shift << 1 | sda);
        bits++;
    }
    else if (state == I2C_ACK_IN)
        masterAck = !sda;
}

static void scl_fall(void)
{
    switch (state)
    {
    case I2C_RX:
        if (bits < 8)
            break;
        slaveLow = bus_write(shift);
        state = slaveLow ? I2C_ACK_OUT : I2C_IDLE;
        break;
    case I2C_ACK_OUT:
        slaveLow = 0;
        if (isRead)
            tx_load();
        else
        {
            state = I2C_RX;
            bits = 0;
        }
        break;
    case I2C_TX:
        if (++bits < 8)
            slaveLow = !((shift << bits) & 0x80);
        else
        {
            slaveLow = 0;
            state = I2C_ACK_IN;
        }
        break;
    case I2C_ACK_IN:
        if (masterAck)
            tx_load();
        else
            state = I2C_IDLE;
        break;
    }
}

static int drives_low(uint32_t reg)
{
    return (reg & PIN_OUTEN) && !(reg & PIN_OUTVAL);
}

static void gpio_update(void)
{
    uint32_t *pinScl = REG32(GPIO_SCL), *pinSda = REG32(GPIO_SDA);
    int newScl = !drives_low(*pinScl), newSda;

    /* a falling SCL comes before the SDA change, a rising one after it */
    if (scl && !newScl)
    {
        scl = 0;
        scl_fall();
    }
    newSda = !(drives_low(*pinSda) || slaveLow);
    if (newSda != sda)
    {
        sda = newSda;
        if (scl && !sda)
        {
            bus_start();
            state = I2C_RX;
            bits = 0;
            slaveLow = 0;
        }
        else if (scl && sda)
        {
            bus_stop();
            state = I2C_IDLE;
            slaveLow = 0;
        }
    }
    if (!scl && newScl)
    {
        scl = 1;
        scl_rise();
    }
    *pinScl = scl ? *pinScl | PIN_LEVEL : *pinScl & ~PIN_LEVEL;
    *pinSda = sda ? *pinSda | PIN_LEVEL : *pinSda & ~PIN_LEVEL;
}

/* ---- the SMBus controller: status 0, control 2, command 3, address 4, data0 5, data1 6, block 7 ---- */
static int smbusBlock, smbusResult;
static int64_t smbusDoneAt;

static void smbus_update(void)
{
    uint8_t *r = REG8(SMBUS_BASE);
    int ok;
    if (r[2] & 0x40)
    {
        r[2] &= ~0x40;
        r[0] &= ~0x07;
        bus_start();
        ok = bus_write(r[4]);
        switch ((r[2] >> 2) & 7)
        {
        case 1: ok = ok && bus_write(r[3]); break;
        case 2: ok = ok && bus_write(r[3]) && bus_write(r[5]); break;
        case 3: ok = ok && bus_write(r[3]) && bus_write(r[5]) && bus_write(r[6]); break;
        case 7:
            /* block, as SMBUSCtrl starts it: the controller takes each further byte when the
               program clears status bit 0, until bit 1 of the control register ends it */
            ok = ok && bus_write(r[3]) && bus_write(r[5]) && bus_write(r[7]);
            if (ok)
            {
                smbusBlock = 1;
                r[0] |= 0x01;
                return;
            }
            break;
        }
        bus_stop();
        /* done, or device error, once the transaction's bus time is over: 9 bits of 10 us a byte */
        smbusResult = ok ? 0x02 : 0x04;
        smbusDoneAt = counter + 90 * (((r[2] >> 2) & 7) + 1);
    }
    else if (smbusResult && counter >= smbusDoneAt)
    {
        r[0] |= smbusResult;
        smbusResult = 0;
    }
    else if (smbusBlock)
    {
        if (!(r[0] & 0x01))
        {
            bus_write(r[7]);
            r[0] |= 0x01;
        }
        if (r[2] & 0x02)
        {
            r[2] &= ~0x02;
            smbusBlock = 0;
            bus_stop();
            r[0] |= 0x02;
        }
    }
}

static void update(void)
{
    gpio_update();
    smbus_update();
}

/* ---- kernel32 ---- */
void *LoadLibrary(const char *name)
{
    return access(name, F_OK) == 0 ? (void *)mmio : NULL;
}

int FreeLibrary(void *module)
{
    return module != NULL;
}

short QueryPerformanceCounter(int64_t *count)
{
    update();
    *count = ++counter;
    return 1;
}

short QueryPerformanceFrequency(int64_t *freq)
{
    *freq = 1000000;
    return 1;
}

/* ---- the WinIo driver ---- */
int InitializeWinIo(void)
{
    const char *id = getenv("WINISP_FLASH_ID"), *ver = getenv("WINISP_FW_VERSION");
    unsigned long v;
    unsigned major, minor;
    if (id == NULL || !*id)
        id = "C22015";
    v = strtoul(id, NULL, 16);
    jedec[0] = (uint8_t)(v >> 16);
    jedec[1] = (uint8_t)(v >> 8);
    jedec[2] = (uint8_t)v;
    flashSize = jedec[2] >= 10 && jedec[2] <= 24 ? 1u << jedec[2] : sizeof flash;
    if (ver == NULL || sscanf(ver, "%u.%u", &major, &minor) != 2)
        major = 1, minor = 5;
    fwMajor = (uint8_t)major;
    fwMinor = (uint8_t)minor;
    update();
    return 1;
}

int ShutdownWinIo(void)
{
    return 1;
}

uint8_t *GetPhyAddr(uintptr_t physAddr)
{
    update();
    if (physAddr < MMIO_BASE || physAddr >= MMIO_BASE + sizeof mmio)
        return NULL;
    return REG8(physAddr);
}

void *GetProcAddress(void *module, const char *name)
{
    if (module == NULL)
        return NULL;
    if (strcmp(name, "InitializeWinIo") == 0)
        return (void *)InitializeWinIo;
    if (strcmp(name, "ShutdownWinIo") == 0)
        return (void *)ShutdownWinIo;
    if (strcmp(name, "GetPhyAddr") == 0)
        return (void *)GetPhyAddr;
    return NULL;
}
