using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TrapService
{
	/// <summary>
	/// RegistryWatcher - Watches the registry for changes.
	/// </summary>
	public class RegistryWatcher : IDisposable
	{
		/// <summary>
		/// KEY_NOTIFY is the only access requested; it suffices for RegNotifyChangeKeyValue but not
		/// for reading values through this handle.
		/// </summary>
		private const uint KEY_NOTIFY = 0x0010;
		private NotifyFilterFlags m_flags;
		bool m_watchSubtree;
		IntPtr hKey = IntPtr.Zero;

		#region Constructor and Destructor

		/// <summary>
		/// Initialize an instance of the RegistryWatcher class to watch the specified registry hive/key.
		/// </summary>
		/// <param name="hive">The hive to watch.</param>
		/// <param name="keyName">The name of the key to watch.</param>
		public RegistryWatcher(RegistryHive hive, string keyName, NotifyFilterFlags flags, bool watchSubtree)
		{
			// The hive value is sign-extended from a 32-bit handle, so on a 64-bit process it
			// becomes the matching negative IntPtr that Win32 expects for a predefined key.
			int regErrorCode = RegOpenKeyEx(new IntPtr((long)hive), keyName, 0,
				KEY_NOTIFY, out hKey);

			// Registry functions return the error code directly instead of setting the last error,
			// so that code is what gets wrapped; on failure hKey is never stored as open.
			if (regErrorCode != 0)
			{
                throw new Win32Exception(regErrorCode);
			}

			m_flags = flags;
			m_watchSubtree = watchSubtree;
		}

		/// <summary>
		/// Free up resources used by the RegistryWatcher class.
		/// </summary>
		~RegistryWatcher()
		{
			// Runs only when Dispose was never called, since Dispose suppresses finalization.
			if (hKey != IntPtr.Zero)
			{
				RegCloseKey(hKey);
				hKey = IntPtr.Zero;
			}
		}

		#endregion

		/// <summary>
		/// Wait for a change to the registry location being watched.
		/// </summary>
		public void Wait()
		{
			// Synchronous call with no event: the calling thread blocks until a matching change
			// occurs or the key is closed. Each call arms one notification, so a caller loops to
			// keep watching.
			int regErrorCode = RegNotifyChangeKeyValue(hKey, m_watchSubtree, (uint)m_flags, IntPtr.Zero,
				false);
			if (regErrorCode != 0)
			{
                throw new Win32Exception(regErrorCode);
			}
		}

		#region RegistryHive enum

		/// <summary>
		/// Valid registry hives (registry root) locations that can be watched.
		/// </summary>
		public enum RegistryHive : long
		{
			/// <summary>
			/// HKEY_CLASSES_ROOT
			/// </summary>
			HKEY_CLASSES_ROOT = unchecked((long)(int)0x80000000),
			/// <summary>
			/// HKEY_CURRENT_USER
			/// </summary>
			HKEY_CURRENT_USER = unchecked((long)(int)0x80000001),
			/// <summary>
			/// HKEY_LOCAL_MACHINE
			/// </summary>
			HKEY_LOCAL_MACHINE = unchecked((long)(int)0x80000002),
			/// <summary>
			/// HKEY_USERS
			/// </summary>
			HKEY_USERS = unchecked((long)(int)0x80000003),
			/// <summary>
			/// HKEY_PERFORMANCE_DATA
			/// </summary>
			HKEY_PERFORMANCE_DATA = unchecked((long)(int)0x80000004),
			/// <summary>
			/// HKEY_CURRENT_CONFIG
			/// </summary>
			HKEY_CURRENT_CONFIG = unchecked((long)(int)0x80000005),
			/// <summary>
			/// HKEY_DYN_DATA
			/// </summary>
			HKEY_DYN_DATA = unchecked((long)(int)0x80000006)
		}

		#endregion

		#region NotifyFilterFlags flags

		/// <summary>
		/// NotifyFilterFlags notification filter flags used to determine what type of change
		/// to the registry should cause the notification event to be signaled.
		/// </summary>
		[FlagsAttribute]
		public enum NotifyFilterFlags : uint
		{
			/// <summary>
			/// Notify the caller if a subkey is added or deleted.
			/// </summary>
			RegNotifyChangeName = 0x00000001,
			/// <summary>
			/// Notify the caller of changes to the attributes of the key,
			/// such as the security descriptor information.
			/// </summary>
			RegNotifyChangeAttributes = 0x00000002,
			/// <summary>
			/// Notify the caller of changes to a value of the key. This can 
			/// include adding or deleting a value, or changing an existing value.
			/// </summary>
			RegNotifyChangeLastSet = 0x00000004,
			/// <summary>
			/// Notify the caller of changes to the security descriptor of the key.
			/// </summary>
			RegNotifyChangeSecurity = 0x00000008
		}

		#endregion

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool watchSubtree,
			uint notifyFilter, IntPtr hEvent, bool isAsynchronous);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern int RegOpenKeyEx(IntPtr hKey, string subkey, uint options,
			uint samDesired, out IntPtr hkResult);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern int RegCloseKey(IntPtr hKey);

        #region Implementation of IDisposable

        /// <summary>
        /// Free up resources used by the RegistryWatcher class.
        /// </summary>
        public void Dispose()
        {
            if (hKey != IntPtr.Zero)
            {
                RegCloseKey(hKey);
                // Zeroing the handle makes a repeated Dispose a no-op.
                hKey = IntPtr.Zero;
            }

            // The handle is already released, so the finalizer has nothing left to do; suppressing
            // it also avoids a second RegCloseKey on the same handle.
            GC.SuppressFinalize(this);
        }

        #endregion
	}
}
