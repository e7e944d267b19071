/*
 * STAND-IN for the native host's runtime (the MFC-based 32-bit host program is not rebuilt here).
 * It gives RuntimeSupport the functions it imports and calls: new and delete, and CPtrList's
 * construct, destruct, AddTail and RemoveHead in MFC's 32-bit layout, which Module1 reads
 * directly. The bridge keeps native pointers in 4-byte cells, so all memory comes from an arena
 * mapped below 2 GiB; every pointer handed out fits a cell on a 64-bit machine.
 *
 * CPtrList (32-bit): vtable 0, head 4, tail 8, count 12, free list 16, blocks 20, block size 24.
 * CNode: next 0, prev 4, data 8. All as 4-byte cells.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>

#define ARENA_BASE ((uintptr_t)0x20000000u)
#define ARENA_SIZE ((size_t)64 << 20)
#define ALIGN 8u

typedef uint32_t cell;                  /* a 32-bit pointer cell */

static uint8_t *arena;
static size_t arena_used;
static cell free_lists[64];             /* freed blocks by size class (8-byte steps up to 512) */

static void *at(cell c) { return (void *)(uintptr_t)c; }
static cell cell_of(void *p) { return (cell)(uintptr_t)p; }

static void arena_init(void)
{
    if (arena) return;
    void *p = mmap((void *)ARENA_BASE, ARENA_SIZE, PROT_READ | PROT_WRITE,
                   MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
    if (p == MAP_FAILED || (uintptr_t)p != ARENA_BASE) {
        fprintf(stderr, "nativehost: cannot map the arena below 2 GiB\n");
        abort();
    }
    arena = p;
}

/* Each block has an 8-byte header holding its size; small freed blocks are kept for reuse. */
void *new(uint32_t size)
{
    arena_init();
    size_t rounded = (size + ALIGN - 1) / ALIGN * ALIGN;
    if (rounded == 0) rounded = ALIGN;
    size_t cls = rounded / ALIGN;
    if (cls < 64 && free_lists[cls]) {
        uint8_t *block = at(free_lists[cls]);
        free_lists[cls] = *(cell *)block;
        memset(block, 0, rounded);
        return block;
    }
    if (arena_used + rounded + ALIGN > ARENA_SIZE) return NULL;
    uint8_t *header = arena + arena_used;
    *(uint32_t *)header = (uint32_t)rounded;
    arena_used += rounded + ALIGN;
    return header + ALIGN;
}

void delete(void *p)
{
    if (!p) return;
    uint8_t *block = p;
    size_t cls = *(uint32_t *)(block - ALIGN) / ALIGN;
    if (cls < 64) {
        *(cell *)block = free_lists[cls];
        free_lists[cls] = cell_of(block);
    }
}

/* -- CPtrList */

#define HEAD(l)  (((cell *)(l))[1])
#define TAIL(l)  (((cell *)(l))[2])
#define COUNT(l) (((int32_t *)(l))[3])
#define NEXT(n)  (((cell *)(n))[0])
#define PREV(n)  (((cell *)(n))[1])
#define DATA(n)  (((cell *)(n))[2])

void *PtrListConstruct(void *list, int32_t block_size)
{
    memset(list, 0, 28);
    ((int32_t *)list)[6] = block_size;
    return list;
}

void *PtrListAddTail(void *list, void *data)
{
    void *node = new(12);
    if (!node) return NULL;
    DATA(node) = cell_of(data);
    PREV(node) = TAIL(list);
    NEXT(node) = 0;
    if (TAIL(list)) NEXT(at(TAIL(list))) = cell_of(node);
    else HEAD(list) = cell_of(node);
    TAIL(list) = cell_of(node);
    COUNT(list)++;
    return node;                        /* the POSITION of the new element */
}

void AfxThrowInvalidArgException(void)
{
    /* The host would throw CInvalidArgException; uncaught, it ends the program. */
    fprintf(stderr, "nativehost: invalid argument\n");
    abort();
}

void *PtrListRemoveHead(void *list)
{
    if (!HEAD(list)) AfxThrowInvalidArgException();
    void *node = at(HEAD(list));
    void *data = at(DATA(node));
    HEAD(list) = NEXT(node);
    if (HEAD(list)) PREV(at(HEAD(list))) = 0;
    else TAIL(list) = 0;
    COUNT(list)--;
    delete(node);
    return data;
}

void PtrListDestruct(void *list)
{
    while (HEAD(list)) PtrListRemoveHead(list);
}
