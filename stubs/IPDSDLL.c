/* Stand-in for the native IPDS print engine IPDSDLL.dll: it does no printing. It exports
 * Run and Stop under the names "#1" and "#2" that PrintServer's DllImport asks for; Run
 * reports the licence info it was handed and waits until Stop is called. */
#include <pthread.h>
#include <stdio.h>

static pthread_mutex_t m_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t m_stopped = PTHREAD_COND_INITIALIZER;
static int m_bStop = 0;

int ipds_run(const char *info)
{
	fprintf(stderr, "IPDS engine running under licence: %s\n", info);
	pthread_mutex_lock(&m_lock);
	while (!m_bStop)
		pthread_cond_wait(&m_stopped, &m_lock);
	pthread_mutex_unlock(&m_lock);
	return 0;
}

int ipds_stop(void)
{
	pthread_mutex_lock(&m_lock);
	m_bStop = 1;
	pthread_cond_broadcast(&m_stopped);
	pthread_mutex_unlock(&m_lock);
	fprintf(stderr, "IPDS engine stopped\n");
	return 0;
}

__asm__(".globl \"#1\"\n.set \"#1\", ipds_run\n"
	".globl \"#2\"\n.set \"#2\", ipds_stop\n");
