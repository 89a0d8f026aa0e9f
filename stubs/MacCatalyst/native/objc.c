/* Stands in for the Objective-C runtime's message send (/usr/lib/libobjc.dylib on macOS) on a machine without it.
   objc_getClass and sel_registerName intern names; objc_msgSend answers a message with a fresh non-zero object handle
   (a setter with nothing, an initialiser with its receiver), keeps the activation policy that setActivationPolicy:
   sets for activationPolicy, keeps the target and action a control is given, and records every message it gets. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>

#define MAX_OBJECTS 65536
#define MAX_SELECTORS 256
#define MAX_RECORDS 65536

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char *objects[MAX_OBJECTS];      /* handle 0x1000 + i, labelled by class or by the message that made it */
static int object_count;
static char *selectors[MAX_SELECTORS];  /* a selector is the address of its interned name */
static int selector_count;
static char *records[MAX_RECORDS];
static int record_count;
static intptr_t activation_policy;
static intptr_t action_sender, action_target;  /* the control that got setTarget: and setAction:, for a click */
static const char *action_selector;

static intptr_t new_object(const char *label)
{
    if (object_count == MAX_OBJECTS) return 0;
    objects[object_count] = strdup(label);
    return 0x1000 + object_count++;
}

static const char *label_of(intptr_t handle)
{
    return handle >= 0x1000 && handle < 0x1000 + object_count ? objects[handle - 0x1000] : "?";
}

static int is_selector(intptr_t value)
{
    for (int i = 0; i < selector_count; i++)
        if ((intptr_t)selectors[i] == value) return 1;
    return 0;
}

intptr_t objc_getClass(const char *name)
{
    pthread_mutex_lock(&lock);
    intptr_t handle = 0;
    for (int i = 0; i < object_count && !handle; i++)
        if (objects[i][0] == '+' && strcmp(objects[i] + 1, name) == 0) handle = 0x1000 + i;
    if (!handle) {
        char label[256];
        snprintf(label, sizeof label, "+%s", name);
        handle = new_object(label);
    }
    pthread_mutex_unlock(&lock);
    return handle;
}

const char *sel_registerName(const char *name)
{
    pthread_mutex_lock(&lock);
    const char *sel = NULL;
    for (int i = 0; i < selector_count && !sel; i++)
        if (strcmp(selectors[i], name) == 0) sel = selectors[i];
    if (!sel && selector_count < MAX_SELECTORS) sel = selectors[selector_count++] = strdup(name);
    pthread_mutex_unlock(&lock);
    return sel;
}

/* Integer, BOOL, pointer and C-string arguments arrive in the third argument, CGFloat and CGSize ones in the
   floating-point registers. An argument is recorded when it is a handle or a selector, or by the type the selector is
   known to take; "hide:" and the like are sent without their sender. */
intptr_t objc_msgSend(intptr_t self, const char *sel, intptr_t arg, double farg, double farg2)
{
    pthread_mutex_lock(&lock);
    char line[1024];
    const char *receiver = label_of(self);
    intptr_t result;
    if (strchr(sel, ':') == NULL)
        snprintf(line, sizeof line, "%s %s", receiver, sel);
    else if (strcmp(sel, "statusItemWithLength:") == 0)
        snprintf(line, sizeof line, "%s %s %g", receiver, sel, farg);
    else if (strcmp(sel, "setSize:") == 0)
        snprintf(line, sizeof line, "%s %s %gx%g", receiver, sel, farg, farg2);
    else if (strcmp(sel, "activateIgnoringOtherApps:") == 0 || strcmp(sel, "setTemplate:") == 0)
        snprintf(line, sizeof line, "%s %s %d", receiver, sel, (signed char)arg != 0);
    else if (strcmp(sel, "stringWithUTF8String:") == 0)
        snprintf(line, sizeof line, "%s %s %s", receiver, sel, (const char *)arg);
    else if (strcmp(sel, "setActivationPolicy:") == 0)
        snprintf(line, sizeof line, "%s %s %ld", receiver, sel, (long)arg);
    else if (arg >= 0x1000 && arg < 0x1000 + object_count)
        snprintf(line, sizeof line, "%s %s %s", receiver, sel, label_of(arg));
    else if (is_selector(arg))
        snprintf(line, sizeof line, "%s %s %s", receiver, sel, (const char *)arg);
    else
        snprintf(line, sizeof line, "%s %s", receiver, sel);
    if (record_count < MAX_RECORDS) records[record_count++] = strdup(line);

    if (strcmp(sel, "activationPolicy") == 0) {
        result = activation_policy;
    } else if (strcmp(sel, "setActivationPolicy:") == 0) {
        activation_policy = arg;
        result = 1;
    } else if (strcmp(sel, "setTarget:") == 0 || strcmp(sel, "setAction:") == 0) {
        action_sender = self;
        if (sel[3] == 'T') action_target = arg; else action_selector = (const char *)arg;
        result = 0;
    } else if (strncmp(sel, "set", 3) == 0) {
        result = 0;     /* setters return nothing */
    } else if (strcmp(sel, "new") == 0 || strcmp(sel, "alloc") == 0) {
        result = new_object(receiver[0] == '+' ? receiver + 1 : receiver);
    } else if (strncmp(sel, "init", 4) == 0) {
        result = self;  /* an initialiser returns the object it was sent to */
    } else {
        snprintf(line, sizeof line, "%s.%s", receiver, sel);
        result = new_object(line);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* The recorded messages, one "receiver selector [argument]" line each; NULL past the last. */
const char *objc_stub_record(int index)
{
    pthread_mutex_lock(&lock);
    const char *record = index >= 0 && index < record_count ? records[index] : NULL;
    pthread_mutex_unlock(&lock);
    return record;
}

/* The target of the last control given a target and an action, with that control and the action's selector. */
intptr_t objc_stub_click(intptr_t *sender, const char **action)
{
    pthread_mutex_lock(&lock);
    intptr_t target = action_target;
    *sender = action_sender;
    *action = action_selector;
    pthread_mutex_unlock(&lock);
    return target;
}

/* The label of a handle: "+Name" for a class, the class name for an instance, "receiver.selector" for a result. */
const char *objc_stub_label(intptr_t handle)
{
    pthread_mutex_lock(&lock);
    const char *label = label_of(handle);
    pthread_mutex_unlock(&lock);
    return label;
}
