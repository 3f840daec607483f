/* Stand-in for Windows Sidebar, which Program.cs ends and starts again after it writes Settings.ini.
   Like Sidebar it holds no console: it closes its standard input, output and error, so it never
   holds the pipe of whoever reads the program's output; then it runs until it is ended. */
#include <unistd.h>

int main(void)
{
	close(0);
	close(1);
	close(2);
	for (;;)
		pause();
}
