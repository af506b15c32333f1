/* Stand-in for OneSegPc, the TV viewer program that ZeroSeg watches, a host this machine lacks:
 * a native program that does nothing but run until it is ended. */
#include <unistd.h>

int main(void)
{
	for (;;)
	{
		pause();
	}
}
