// Stand-in for Windows' access control on the library's named mutex. Mono keeps no access-control
// lists on named mutexes, so System.Threading.Mutex.SetAccessControl throws
// PlatformNotSupportedException there. This class, found before System.Threading's, wraps a real
// mutex, which does the locking, and applies no rules. The csproj compiles it in off Windows only.
using System;
using System.Security.AccessControl;

namespace SMCSMicroReceipt
{
	internal sealed class Mutex : IDisposable
	{
		private readonly System.Threading.Mutex mutex;

		public Mutex(bool initiallyOwned, string name)
		{
			this.mutex = new System.Threading.Mutex(initiallyOwned, name);
		}

		public void SetAccessControl(MutexSecurity mutexSecurity)
		{
		}

		public bool WaitOne(int millisecondsTimeout, bool exitContext)
		{
			return this.mutex.WaitOne(millisecondsTimeout, exitContext);
		}

		public void ReleaseMutex()
		{
			this.mutex.ReleaseMutex();
		}

		public void Dispose()
		{
			this.mutex.Dispose();
		}
	}
}
