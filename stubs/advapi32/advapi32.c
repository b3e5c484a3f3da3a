/* Stand-in for advapi32.dll's EventActivityIdControl, which Linux lacks: a per-thread activity GUID.
   Control code 1 copies it out, 2 stores it; any other code answers ERROR_INVALID_PARAMETER. */
#include <stdint.h>
#include <string.h>

static __thread unsigned char activity_id[16];

uint32_t EventActivityIdControl(uint32_t control_code, unsigned char *id)
{
    if (control_code == 1) { memcpy(id, activity_id, sizeof activity_id); return 0; }
    if (control_code == 2) { memcpy(activity_id, id, sizeof activity_id); return 0; }
    return 87;
}
