// Stand-in, not this project's code: the C++ runtime, ATL and native types that the C++/CLI
// module class Module1 names. A C# build has no native half, so each type is only the plain shape
// that Module1's declarations and pointer casts need; nothing here calls native code.
using System.Runtime.InteropServices;

internal struct _RTL_CRITICAL_SECTION
{
}

internal struct _s__ThrowInfo
{
}

internal struct __std_exception_data
{
}

internal struct __crt_locale_pointers
{
}

internal struct _EXCEPTION_POINTERS
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _GUID
{
}

/// <summary>A gcroot: the first field holds a GCHandle as a 32-bit integer.</summary>
internal struct gcroot
{
	internal int handle;
}

/// <summary>Native calibration objects of the C++ half; never created in a C# build.</summary>
internal struct CCalibration
{
}

internal struct CCalibrationComp
{
}

namespace ATL
{
	/// <summary>CStringW: one pointer to the characters, the string data header 16 bytes before them.</summary>
	internal unsafe struct CStringW
	{
		internal char* m_pszData;
	}

	/// <summary>CSimpleStringT, the base of CStringW, with the same layout.</summary>
	internal unsafe struct CSimpleStringT
	{
		internal char* m_pszData;
	}

	internal struct CAtlException
	{
		internal int m_hr;
	}

	/// <summary>Manager, data length, allocated length, reference count, then two characters.</summary>
	[StructLayout(LayoutKind.Sequential, Size = 20)]
	internal struct CNilStringData
	{
	}

	internal struct CAtlStringMgr
	{
	}

	/// <summary>Manager, data length, allocated length and reference count, four bytes each.</summary>
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	internal struct CStringData
	{
	}
}

namespace CrtImplementationDetails
{
	internal enum Progress
	{
		NotStarted,
		Started,
		Finished
	}

	/// <summary>Holds the gcroot whose text names the start-up stage that runs.</summary>
	internal struct LanguageSupport
	{
		internal gcroot _handle;
	}

	/// <summary>Marks this module, so that its handle can be looked up.</summary>
	internal class ThisModule
	{
	}
}
