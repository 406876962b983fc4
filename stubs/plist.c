/* libplist-2.0.dll stand-in: Debian's libplist (2.2.0), which this library is linked against,
 * does all the plist work, plist_to_xml and plist_free among it. This adds only plist_mem_free,
 * which that version lacks. */
#include <plist/plist.h>
#include <stdlib.h>

/* Frees a buffer that libplist returned, such as plist_to_xml's XML. */
void plist_mem_free(void *pointer)
{
    free(pointer);
}
