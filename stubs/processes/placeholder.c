/* Placeholder process, built as w3wp.exe, OWSTIMER.EXE and vssphost4.exe: stands in for the
 * IIS worker process, the SharePoint timer service and Visual Studio's SharePoint host, which
 * this machine does not run. It holds no console, as those do not, and waits until it is ended. */
#include <unistd.h>

int main(void)
{
    close(0);
    close(1);
    close(2);
    for (;;)
        pause();
}
