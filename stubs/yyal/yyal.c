/* Stand-in for yyal, the maker's native audio engine (not to be had): the calls the program makes
 * through YYAL.cs (and YYAL.Emitters.cs), making no sound. Groups load at once: a loaded group is queued for the next
 * YYAL_GroupPopLoadQueue, an unloaded one hands its data pointer back through
 * YYAL_GroupPopUnloadQueue. A sound played is an instance (handles from INSTANCE_BASE) that plays until the next
 * YYAL_Tick, which ends it (a looping one plays on) and queues its end-of-playback event; a stop queues one at once.
 * Gains are kept per sound and per instance (YYAL_AudioSetGain / YYAL_AudioGetGain take either handle). */
#include <stdint.h>
#include <stddef.h>

#define MAX_GROUPS 4096
#define QUEUE_SIZE 4096

static void *group_data[MAX_GROUPS];
static int next_group = 0;
static int next_audio = 0;

static int load_queue[QUEUE_SIZE];
static int load_head = 0, load_tail = 0;
static void *unload_queue[QUEUE_SIZE];
static int unload_head = 0, unload_tail = 0;

void YYAL_Init(void) {}
void YYAL_Quit(void) {}

#define MAX_AUDIO 4096
#define INSTANCE_BASE 100000
#define MAX_INSTANCES 4096

/* the layout of YYAL.cs's PlaybackProperties and EndOfPlaybackData, as far as they are read */
struct playback_props { int type; int asset; double priority; unsigned char loop; double gain; };
struct end_event { int instance; int asset; unsigned char was_stopped; };

static float audio_gain[MAX_AUDIO];
static struct { int asset; int playing; int paused; int loop; float gain; } instances[MAX_INSTANCES];
static int next_instance = 0;
static struct end_event end_queue[QUEUE_SIZE];
static int end_head = 0, end_tail = 0;

static void end_instance(int index, int stopped)
{
	instances[index].playing = 0;
	if ((end_tail + 1) % QUEUE_SIZE == end_head)
		return;
	end_queue[end_tail].instance = INSTANCE_BASE + index;
	end_queue[end_tail].asset = instances[index].asset;
	end_queue[end_tail].was_stopped = (unsigned char)stopped;
	end_tail = (end_tail + 1) % QUEUE_SIZE;
}

static int instance_index(int handle)
{
	int index = handle - INSTANCE_BASE;
	return index >= 0 && index < next_instance ? index : -1;
}

void YYAL_Tick(void)
{
	for (int i = 0; i < next_instance; i++)
		if (instances[i].playing && !instances[i].paused && !instances[i].loop)
			end_instance(i, 0);
}

int YYAL_GroupCreate(const char *name) { (void)name; return next_group < MAX_GROUPS ? next_group++ : -1; }
int YYAL_GroupDestroy(int group) { (void)group; return 0; }

int YYAL_GroupLoad(int group, void *data, uint64_t size)
{
	(void)size;
	if (group < 0 || group >= next_group || (load_tail + 1) % QUEUE_SIZE == load_head)
		return 0;
	group_data[group] = data;
	load_queue[load_tail] = group;
	load_tail = (load_tail + 1) % QUEUE_SIZE;
	return 1;
}

int YYAL_GroupUnload(int group)
{
	if (group < 0 || group >= next_group || group_data[group] == NULL || (unload_tail + 1) % QUEUE_SIZE == unload_head)
		return 0;
	unload_queue[unload_tail] = group_data[group];
	unload_tail = (unload_tail + 1) % QUEUE_SIZE;
	group_data[group] = NULL;
	return 1;
}

/* -1 / NULL when the queue is empty */
int YYAL_GroupPopLoadQueue(void)
{
	if (load_head == load_tail)
		return -1;
	int group = load_queue[load_head];
	load_head = (load_head + 1) % QUEUE_SIZE;
	return group;
}

void *YYAL_GroupPopUnloadQueue(void)
{
	if (unload_head == unload_tail)
		return NULL;
	void *data = unload_queue[unload_head];
	unload_head = (unload_head + 1) % QUEUE_SIZE;
	return data;
}

/* nonzero: no event */
int YYAL_PopEndOfPlaybackEvent(void *data)
{
	if (end_head == end_tail)
		return 1;
	*(struct end_event *)data = end_queue[end_head];
	end_head = (end_head + 1) % QUEUE_SIZE;
	return 0;
}

int YYAL_AudioCreate(void *asset)
{
	(void)asset;
	if (next_audio >= MAX_AUDIO)
		return -1;
	audio_gain[next_audio] = 1.0f;
	return next_audio++;
}
void YYAL_AudioFree(int handle) { (void)handle; }
void YYAL_WADLoadAssetAudioData(int group, int index, void *data) { (void)group; (void)index; (void)data; }

int YYAL_AudioPlay(void *props)
{
	const struct playback_props *p = props;
	if (p->asset < 0 || p->asset >= next_audio || next_instance >= MAX_INSTANCES)
		return -1;
	int i = next_instance++;
	instances[i].asset = p->asset;
	instances[i].playing = 1;
	instances[i].paused = 0;
	instances[i].loop = p->loop;
	instances[i].gain = (float)p->gain;
	return INSTANCE_BASE + i;
}
int YYAL_AudioIsPlaying(int handle) { int i = instance_index(handle); return i >= 0 && instances[i].playing && !instances[i].paused; }
void YYAL_AudioPause(int handle) { int i = instance_index(handle); if (i >= 0) instances[i].paused = 1; }
void YYAL_AudioStop(int handle) { int i = instance_index(handle); if (i >= 0 && instances[i].playing) end_instance(i, 1); }
void YYAL_AudioResume(int handle) { int i = instance_index(handle); if (i >= 0) instances[i].paused = 0; }
/* a sound's gain (all its instances') or one instance's; the ramp is not kept */
void YYAL_AudioSetGain(int handle, float gain, int ramp_ms)
{
	(void)ramp_ms;
	int i = instance_index(handle);
	if (i >= 0)
		instances[i].gain = gain;
	else if (handle >= 0 && handle < next_audio)
		audio_gain[handle] = gain;
}
float YYAL_AudioGetGain(int handle)
{
	int i = instance_index(handle);
	if (i >= 0)
		return instances[i].gain;
	return handle >= 0 && handle < next_audio ? audio_gain[handle] : 0.0f;
}
int YYAL_LoopGetState(int handle) { int i = instance_index(handle); return i >= 0 && instances[i].loop; }
void YYAL_LoopSetState(int handle, int state) { int i = instance_index(handle); if (i >= 0) instances[i].loop = state; }
float YYAL_AudioGetPlaybackPosition(int handle) { (void)handle; return 0.0f; }
void YYAL_AudioSetPlaybackPosition(int handle, float secs) { (void)handle; (void)secs; }

/* Emitters and buses: handles only; nothing plays, so their settings have nothing to act on. */
static int next_emitter = 0;
static int next_bus = 0;
int YYAL_EmitterCreate(void) { return next_emitter++; }
void YYAL_EmitterFree(int handle) { (void)handle; }
void YYAL_EmitterSetGain(int handle, float gain) { (void)handle; (void)gain; }
void YYAL_EmitterSetPitch(int handle, float pitch) { (void)handle; (void)pitch; }
void YYAL_EmitterSetPosition(int handle, float x, float y, float z) { (void)handle; (void)x; (void)y; (void)z; }
void YYAL_EmitterSetFalloff(int handle, float ref, float max, float fac) { (void)handle; (void)ref; (void)max; (void)fac; }
void YYAL_EmitterSetBus(int handle, int bus) { (void)handle; (void)bus; }
int YYAL_BusCreate(void) { return next_bus++; }
void YYAL_BusFree(int handle) { (void)handle; }
