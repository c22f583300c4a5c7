/*
 * Stand-in for Windows' KERNEL32.dll and hid.dll, which the library calls and which Linux lacks.
 * Mono loads it in their place through the dllmap in src/Module1.dll.config.
 */
#include <stdint.h>
#include <unistd.h>

static uintptr_t pointer_key;

/* Fixed once per process and never zero, so that an encoded pointer differs from the plain one. */
static uintptr_t key(void)
{
    if (pointer_key == 0)
        pointer_key = (((uintptr_t)getpid() << 20) ^ (uintptr_t)&pointer_key) | 1;
    return pointer_key;
}

void *EncodePointer(void *ptr)
{
    return (void *)((uintptr_t)ptr ^ key());
}

void *DecodePointer(void *ptr)
{
    return (void *)((uintptr_t)ptr ^ key());
}
