/* Stand-in for yyal, the maker's native audio engine (not to be had): the calls the program makes
 * through YYAL.cs (and YYAL.Emitters.cs), playing nothing. Groups load at once: a loaded group is queued for the next
 * YYAL_GroupPopLoadQueue, an unloaded one hands its data pointer back through
 * YYAL_GroupPopUnloadQueue. Sounds never play, so no end-of-playback event is ever queued. */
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
void YYAL_Tick(void) {}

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
int YYAL_PopEndOfPlaybackEvent(void *data) { (void)data; return 1; }

int YYAL_AudioCreate(void *asset) { (void)asset; return next_audio++; }
void YYAL_AudioFree(int handle) { (void)handle; }
void YYAL_WADLoadAssetAudioData(int group, int index, void *data) { (void)group; (void)index; (void)data; }

int YYAL_AudioPlay(void *props) { (void)props; return -1; }
int YYAL_AudioIsPlaying(int handle) { (void)handle; return 0; }
void YYAL_AudioPause(int handle) { (void)handle; }
void YYAL_AudioStop(int handle) { (void)handle; }
void YYAL_AudioResume(int handle) { (void)handle; }
void YYAL_AudioSetGain(int handle, float gain, int ramp_ms) { (void)handle; (void)gain; (void)ramp_ms; }
int YYAL_LoopGetState(int handle) { (void)handle; return 0; }
void YYAL_LoopSetState(int handle, int state) { (void)handle; (void)state; }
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
