/* Stand-in for the PELTEREL Replay Viewer (PELTERELReplay.exe): it waits until it is ended. */
#include <unistd.h>

int main(void)
{
	for (;;) pause();
}
