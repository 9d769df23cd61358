// Stand-in, not this project's code: the members of the C++ runtime's start-up, lock and string
// code that Module1.cs calls and a C# build doesn't hold. Nothing in a C# build starts the start-up
// code, so those members do nothing; the lock and string members do what their callers in
// Module1.cs describe, without native calls.
using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
	// Encoded begin and end of the process exit list, and its size in entries.
	internal static unsafe delegate*<void>* __onexitbegin_m;
	internal static unsafe delegate*<void>* __onexitend_m;
	internal static uint __exit_list_size_m;

	// Start-up state: initialized flags, the native start-up flag and the count of domains started.
	internal static bool initializedPerProcess;
	internal static bool initializedNative;
	internal static bool nativeStartedByModule;
	internal static bool startupFlag;
	internal static int domainCount;

	internal static uint __scrt_native_dllmain_reason;
	internal static int __scrt_current_native_startup_state;

	/// <summary>Raises the HRESULT it is given.</summary>
	internal static void AtlThrow(int hr)
	{
		throw Marshal.GetExceptionForHR(hr);
	}

	/// <summary>Releases the string's data: the last reference frees it.</summary>
	internal static unsafe void ReleaseStringData(ATL.CSimpleStringT* str)
	{
		byte* stringData = (byte*)str->m_pszData - 16;
		*(int*)(stringData + 12) = *(int*)(stringData + 12) - 1;
		if (*(int*)(stringData + 12) == 0)
		{
			Marshal.FreeHGlobal((IntPtr)stringData);
		}
	}

	/// <summary>Copies a shared buffer into one of its own with room for nLength characters.</summary>
	internal static unsafe void Fork(ATL.CSimpleStringT* str, int nLength)
	{
		byte* oldData = (byte*)str->m_pszData - 16;
		int length = *(int*)(oldData + 4);
		byte* newData = (byte*)Marshal.AllocHGlobal(16 + (nLength + 1) * 2);
		*(int*)newData = *(int*)oldData;
		*(int*)(newData + 4) = length;
		*(int*)(newData + 8) = nLength;
		*(int*)(newData + 12) = 1;
		Buffer.MemoryCopy(oldData + 16, newData + 16, (nLength + 1) * 2, (Math.Min(length, nLength) + 1) * 2);
		ReleaseStringData(str);
		str->m_pszData = (char*)(newData + 16);
	}

	/// <summary>Grows an unshared buffer to allocLength characters.</summary>
	internal static unsafe void Reallocate(ATL.CSimpleStringT* str, int allocLength)
	{
		IntPtr newData = Marshal.ReAllocHGlobal((IntPtr)((byte*)str->m_pszData - 16), 16 + (allocLength + 1) * 2);
		*(int*)((byte*)newData + 8) = allocLength;
		str->m_pszData = (char*)((byte*)newData + 16);
	}

	/// <summary>Stores the lock object in lockHandle.</summary>
	internal static unsafe void AllocLockHandle(object value)
	{
		lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
	}

	/// <summary>Returns the lock object that AllocLockHandle stored, or null.</summary>
	internal static unsafe object GetLockObject()
	{
		return lockHandle != null ? GCHandle.FromIntPtr((IntPtr)lockHandle).Target : null;
	}

	/// <summary>Frees the lock object.</summary>
	internal static unsafe void FreeLockHandle()
	{
		if (lockHandle != null)
		{
			GCHandle.FromIntPtr((IntPtr)lockHandle).Free();
			lockHandle = null;
		}
	}

	// The native start-up and exit steps: a C# build has no native half to start or end.
	internal static void UninitializeDefaultDomain()
	{
	}

	internal static unsafe void InitializeLanguageSupport(CrtImplementationDetails.LanguageSupport* support)
	{
	}

	internal static void InitializeDefaultDomain()
	{
	}

	internal static bool HasPerProcess()
	{
		return false;
	}

	internal static bool HasNative()
	{
		return false;
	}

	internal static void _app_exit_callback()
	{
	}

	internal static void _exit_callback()
	{
	}
}
