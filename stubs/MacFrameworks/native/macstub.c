/*
 * Stand-in for the C entry points of Apple's frameworks that the macOS layer reaches by P/Invoke
 * (Core Graphics events, Core Foundation, HIServices accessibility, Carbon text input sources, IOKit).
 * Each entry point passes its call on to the managed stand-in (MacFrameworks.MacNativeExports), which
 * registers its functions here once, through macstub_set.
 */
#include <stdint.h>

typedef struct { double x, y; } CGPoint;

static void *fns[40];

void macstub_set(int id, void *fn) { if (id >= 0 && id < 40) fns[id] = fn; }

void *CGEventCreate(void *source) { return ((void *(*)(void *))fns[0])(source); }
CGPoint CGEventGetLocation(void *event) { return ((CGPoint (*)(void *))fns[1])(event); }
void *CGEventCreateMouseEvent(void *source, uint32_t type, CGPoint point, uint32_t button) { return ((void *(*)(void *, uint32_t, CGPoint, uint32_t))fns[2])(source, type, point, button); }
void CGEventPost(uint32_t tap, void *event) { ((void (*)(uint32_t, void *))fns[3])(tap, event); }
void CFRelease(void *cf) { ((void (*)(void *))fns[4])(cf); }
void CGEventSetType(void *event, uint32_t type) { ((void (*)(void *, uint32_t))fns[5])(event, type); }
void CGEventSetIntegerValueField(void *event, uint32_t field, int64_t value) { ((void (*)(void *, uint32_t, int64_t))fns[6])(event, field, value); }
void *CGEventCreateScrollWheelEvent(void *source, uint32_t units, uint32_t wheelCount, int32_t wheel1, ...) { return ((void *(*)(void *, uint32_t, uint32_t, int32_t))fns[7])(source, units, wheelCount, wheel1); }
void CGEventSetFlags(void *event, int64_t flags) { ((void (*)(void *, int64_t))fns[8])(event, flags); }
void *CGEventCreateKeyboardEvent(void *source, uint16_t key, int32_t keyDown) { return ((void *(*)(void *, uint16_t, int32_t))fns[9])(source, key, keyDown); }

int32_t AXAPIEnabled(void) { return ((int32_t (*)(void))fns[11])(); }
int32_t AXIsProcessTrusted(void) { return ((int32_t (*)(void))fns[12])(); }
void *AXUIElementCreateApplication(int32_t pid) { return ((void *(*)(int32_t))fns[13])(pid); }
int32_t AXUIElementCopyAttributeValue(void *element, void *attribute, void **value) { return ((int32_t (*)(void *, void *, void **))fns[14])(element, attribute, value); }
int32_t AXUIElementCopyActionNames(void *element, void **names) { return ((int32_t (*)(void *, void **))fns[15])(element, names); }
int32_t AXUIElementCopyAttributeValues(void *element, void *attribute, int32_t index, int32_t maxValues, void **values) { return ((int32_t (*)(void *, void *, int32_t, int32_t, void **))fns[16])(element, attribute, index, maxValues, values); }
int32_t AXUIElementCopyAttributeNames(void *element, void **names) { return ((int32_t (*)(void *, void **))fns[17])(element, names); }
int32_t AXUIElementPerformAction(void *element, void *action) { return ((int32_t (*)(void *, void *))fns[18])(element, action); }
int32_t AXUIElementSetAttributeValue(void *element, void *attribute, void *value) { return ((int32_t (*)(void *, void *, void *))fns[19])(element, attribute, value); }
int32_t AXUIElementIsAttributeSettable(void *element, void *attribute, int32_t *settable) { return ((int32_t (*)(void *, void *, int32_t *))fns[20])(element, attribute, settable); }
void *AXValueCreate(int32_t type, void *value) { return ((void *(*)(int32_t, void *))fns[21])(type, value); }
intptr_t AXValueGetValue(void *value, int32_t type, void *out) { return ((intptr_t (*)(void *, int32_t, void *))fns[22])(value, type, out); }
void *CFArrayGetValueAtIndex(void *array, int32_t index) { return ((void *(*)(void *, int32_t))fns[23])(array, index); }
intptr_t AXValueGetType(void *value) { return ((intptr_t (*)(void *))fns[24])(value); }
intptr_t CFGetTypeID(void *cf) { return ((intptr_t (*)(void *))fns[25])(cf); }

void *TISCopyCurrentKeyboardInputSource(void) { return ((void *(*)(void))fns[26])(); }
void *TISGetInputSourceProperty(void *source, void *key) { return ((void *(*)(void *, void *))fns[27])(source, key); }
void *CFStringCreateWithCString(void *allocator, const char *value, int32_t encoding) { return ((void *(*)(void *, const char *, int32_t))fns[28])(allocator, value, encoding); }

uint32_t IORegistryEntryFromPath(uint32_t mainPort, const char *path) { return ((uint32_t (*)(uint32_t, const char *))fns[29])(mainPort, path); }
void *IORegistryEntryCreateCFProperty(uint32_t entry, void *key, void *allocator, uint32_t options) { return ((void *(*)(uint32_t, void *, void *, uint32_t))fns[30])(entry, key, allocator, options); }
int32_t IOPMAssertionDeclareUserActivity(void *name, int32_t type, uint32_t *assertionId) { return ((int32_t (*)(void *, int32_t, uint32_t *))fns[31])(name, type, assertionId); }
