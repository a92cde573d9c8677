/* Stand-in for the USB pulse-motor controller units and their driver DLL, so that K02PMCDriver
 * (src/K02pmcDriver.cs) runs without the device. It is not the driver: it keeps each unit's
 * settings in memory, and a preset start moves the counter at once. The connected units are the
 * ids listed, comma-separated, in the environment variable K02PMC_UNITS; unit 0 alone when it is
 * unset. No limit switch is wired to it, so every limit input reads open. */
#include <stdlib.h>

enum { OK = 0, BAD_ID = 1, NOT_LOADED = 2, ALREADY_OPEN = 3, NO_DEVICE = 6, NOT_OPEN = 7, BAD_PARAM = 8 };
#define BUSY 4096

struct channel {
	short run[4];	/* start speed, constant speed, acceleration rate, frequency range */
	short limitmode;
	int busy;
	int counter;
	signed char setting[5];	/* the settings with no read-back, indexed as below */
	unsigned data[5];
};
enum { POUT, ENCODER, SLOWDOWN, SYNC, HOLDOFF };
static struct unit {
	int open;
	signed char sync;
	struct channel ch[2];
} units[16];
static int loaded;

static int in(long value, long min, long max)
{
	return value >= min && value <= max;
}

static int connected(short id)
{
	const char *list = getenv("K02PMC_UNITS");
	if (!list)
		return id == 0;
	while (*list) {
		char *end;
		long n = strtol(list, &end, 10);
		if (end != list && n == id)
			return 1;
		list = *end ? end + 1 : end;
	}
	return 0;
}

static short check_id(short id)
{
	if (!in(id, 0, 15))
		return BAD_ID;
	return loaded ? OK : NOT_LOADED;
}

static short check_open(short id)
{
	short err = check_id(id);
	return err ? err : units[id].open ? OK : NOT_OPEN;
}

static short channel(short id, signed char ch, struct channel **c)
{
	short err = check_open(id);
	if (err)
		return err;
	if (!in(ch, 1, 2))
		return BAD_PARAM;
	*c = &units[id].ch[ch - 1];
	return OK;
}

/* Stores a setting that has no read-back, after checking its select or on/off value. */
static short store(short id, signed char ch, int which, signed char value, long max, unsigned dat)
{
	struct channel *c;
	short err = channel(id, ch, &c);
	if (err)
		return err;
	if (!in(value, 0, max))
		return BAD_PARAM;
	c->setting[which] = value;
	c->data[which] = dat;
	return OK;
}

void TUSBK02PMC_Load(void)
{
	loaded = 1;
}

void TUSBK02PMC_Unload(void)
{
	loaded = 0;
}

short TUSBK02PMC_Chk(short id)
{
	short err = check_id(id);
	return err ? err : connected(id) ? OK : NO_DEVICE;
}

short TUSBK02PMC_Device_Open(short id)
{
	short err = TUSBK02PMC_Chk(id);
	if (err)
		return err;
	if (units[id].open)
		return ALREADY_OPEN;
	units[id].open = 1;
	return OK;
}

void TUSBK02PMC_Device_Close(short id)
{
	if (check_id(id) == OK)
		units[id].open = 0;
}

short TUSBK02PMC_Set_Exec(short id, signed char ch, short strtSpeed, short cnstSpeed, short accRate, short freqRange)
{
	struct channel *c;
	short err = channel(id, ch, &c);
	if (err)
		return err;
	if (!in(strtSpeed, 1, 8191) || !in(cnstSpeed, 1, 8191) || !in(accRate, 1, 8191) || !in(freqRange, 1, 8191))
		return BAD_PARAM;
	c->run[0] = strtSpeed;
	c->run[1] = cnstSpeed;
	c->run[2] = accRate;
	c->run[3] = freqRange;
	return OK;
}

short TUSBK02PMC_Get_PmcStatus(short id, signed char ch, short *strtSpeed, short *cnstSpeed, short *accRate, short *freqRange)
{
	struct channel *c;
	short err = channel(id, ch, &c);
	if (err)
		return err;
	*strtSpeed = c->run[0];
	*cnstSpeed = c->run[1];
	*accRate = c->run[2];
	*freqRange = c->run[3];
	return OK;
}

short TUSBK02PMC_Sel_Pout(short id, signed char ch, signed char sel)
{
	return store(id, ch, POUT, sel, 2, 0);
}

short TUSBK02PMC_Sel_Encoder(short id, signed char ch, signed char sel, unsigned dat)
{
	return store(id, ch, ENCODER, sel, 1, dat);
}

short TUSBK02PMC_Set_Slowdown(short id, signed char ch, signed char sel, unsigned dat)
{
	return store(id, ch, SLOWDOWN, sel, 1, dat);
}

short TUSBK02PMC_Set_Limitmode(short id, signed char ch, short dat)
{
	struct channel *c;
	short err = channel(id, ch, &c);
	if (err)
		return err;
	if (!in(dat, 0, 1023))
		return BAD_PARAM;
	c->limitmode = dat;
	return OK;
}

short TUSBK02PMC_Get_LimitStatus(short id, signed char ch, short *status)
{
	struct channel *c;
	short err = channel(id, ch, &c);
	if (err)
		return err;
	*status = c->limitmode | (c->busy ? BUSY : 0);
	return OK;
}

short TUSBK02PMC_Get_Status(short id, signed char ch, short *status)
{
	struct channel *c;
	short err = channel(id, ch, &c);
	if (err)
		return err;
	*status = 0;
	return OK;
}

short TUSBK02PMC_Start_Control(short id, signed char ch, signed char dir, signed char mode, unsigned dat)
{
	struct channel *c;
	short err = channel(id, ch, &c);
	if (err)
		return err;
	if (!in(dir, 0, 1) || !in(mode, 0, 1))
		return BAD_PARAM;
	if (mode == 0)
		c->busy = 1;
	else
		c->counter = (int)((unsigned)c->counter + (dir ? 0u - dat : dat));
	return OK;
}

short TUSBK02PMC_Stop_Control(short id, signed char ch, signed char mode)
{
	struct channel *c;
	short err = channel(id, ch, &c);
	if (err)
		return err;
	if (!in(mode, 0, 1))
		return BAD_PARAM;
	c->busy = 0;
	return OK;
}

short TUSBK02PMC_Set_Sync(short id, signed char ch, signed char onoff)
{
	return store(id, ch, SYNC, onoff, 1, 0);
}

short TUSBK02PMC_Hold_Off(short id, signed char ch, signed char onoff)
{
	return store(id, ch, HOLDOFF, onoff, 1, 0);
}

short TUSBK02PMC_Set_AddrCounter(short id, signed char ch, int dat)
{
	struct channel *c;
	short err = channel(id, ch, &c);
	if (err)
		return err;
	c->counter = dat;
	return OK;
}

short TUSBK02PMC_Get_AddrCounter(short id, signed char ch, int *count)
{
	struct channel *c;
	short err = channel(id, ch, &c);
	if (err)
		return err;
	*count = c->counter;
	return OK;
}

short TUSBK02PMC_Set_Unit(short id, signed char onoff)
{
	short err = check_open(id);
	if (err)
		return err;
	if (!in(onoff, 0, 1))
		return BAD_PARAM;
	units[id].sync = onoff;
	return OK;
}
