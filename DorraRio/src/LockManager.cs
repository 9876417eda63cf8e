/*
 * Process-wide single-slot semaphores guarding the log file and the debug file.
 */
using System.Threading;

namespace DorraRio
{
	public class LockManager
	{
		public static SemaphoreSlim SemaphoreLogFileLock = new SemaphoreSlim(1, 1);
		public static SemaphoreSlim SemaphoreDebugFileLock = new SemaphoreSlim(1, 1);
	}
}
