using System;
using CrtImplementationDetails;

internal partial class Module1 {
	/// <summary>
	/// DecodePointer and EncodePointer work as a pair: the exit-list pointers are stored only in
	/// encoded form, and _atexit_helper decodes them before doing arithmetic and encodes them again
	/// before writing them back.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("KERNEL32.dll", EntryPoint = "DecodePointer", SetLastError = false)]
	[System.Runtime.ConstrainedExecution.ReliabilityContract(
		System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState,
		System.Runtime.ConstrainedExecution.Cer.Success
	)]
	[System.Security.SecurityCritical]
	[System.Security.SuppressUnmanagedCodeSecurity]
	public static unsafe extern void* DecodePointer(void* _Ptr);

	[System.Runtime.InteropServices.DllImport("KERNEL32.dll", EntryPoint = "EncodePointer", SetLastError = false)]
	[System.Runtime.ConstrainedExecution.ReliabilityContract(
		System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState,
		System.Runtime.ConstrainedExecution.Cer.Success
	)]
	[System.Security.SecurityCritical]
	[System.Security.SuppressUnmanagedCodeSecurity]
	public static unsafe extern void* EncodePointer(void* _Ptr);

	/// <summary>
	/// Encoded pointer one past the last registered callback of the app-domain exit list; equal to
	/// __onexitbegin_app_domain when the list is empty. FixedAddressValueType keeps this static at
	/// one address, so a pointer to it can be handed to _atexit_helper.
	/// </summary>
	[System.Runtime.CompilerServices.FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitend_app_domain;

	/// <summary>
	/// GCHandle value, held as a raw pointer, for the object that EnterLock and ExitLock
	/// synchronize on; null means no lock exists yet, and GetLockHandle then returns null.
	/// </summary>
	[System.Runtime.CompilerServices.FixedAddressValueType]
	internal static unsafe void* lockHandle;

	/// <summary>
	/// Net count of AddLockRef calls not yet matched by RemoveLockRef; AddLockRef resets it to 0
	/// whenever it has to create a fresh lock.
	/// </summary>
	[System.Runtime.CompilerServices.FixedAddressValueType]
	internal static int lockRefCount;

	/// <summary>
	/// Capacity of the app-domain exit list in entries, not bytes; _initatexit_app_domain sets 32
	/// for its 128-byte block and _atexit_helper raises it as the block grows.
	/// </summary>
	[System.Runtime.CompilerServices.FixedAddressValueType]
	internal static uint __exit_list_size_app_domain;

	/// <summary>
	/// Encoded start of the app-domain exit-list block, which is allocated with
	/// Marshal.AllocHGlobal.
	/// </summary>
	[System.Runtime.CompilerServices.FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitbegin_app_domain;

	/// <summary>
	/// One of four progress markers; each ResetProgressN method puts its field back to
	/// Progress.NotStarted.
	/// </summary>
	[System.Runtime.CompilerServices.FixedAddressValueType]
	internal static Progress progress1;

	/// <summary>
	/// Switched from 0 to 1 by Interlocked.Exchange in DomainUnload, so only the first unload event
	/// that gets through runs the exit callbacks; ResetUninitializeStarted puts it back to 0.
	/// </summary>
	[System.Runtime.CompilerServices.FixedAddressValueType]
	internal static int uninitializeStarted;

	[System.Runtime.CompilerServices.FixedAddressValueType]
	internal static Progress progress2;

	/// <summary>
	/// While this is 0, DomainUnload does nothing at all.
	/// </summary>
	[System.Runtime.CompilerServices.FixedAddressValueType]
	internal static int domainInitialized;

	[System.Runtime.CompilerServices.FixedAddressValueType]
	internal static Progress progress3;

	[System.Runtime.CompilerServices.FixedAddressValueType]
	internal static bool isInitialized;

	[System.Runtime.CompilerServices.FixedAddressValueType]
	internal static Progress progress4;

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int InitCriticalSection(_RTL_CRITICAL_SECTION* criticalSection, uint spinCount, uint flags);

	[System.Runtime.InteropServices.DllImport("KERNEL32.dll", EntryPoint = "GetProcessHeap", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* GetProcessHeap();

	[System.Runtime.InteropServices.DllImport("ucrtbase.dll", EntryPoint = "free", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void free(void* block);

	[System.Runtime.InteropServices.DllImport("KERNEL32.dll", EntryPoint = "LocalFree", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* LocalFree(void* memory);

	[System.Runtime.InteropServices.DllImport("VCRUNTIME140.dll", EntryPoint = "_CxxThrowException", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void _CxxThrowException(void* exceptionObject, _s__ThrowInfo* throwInfo);

	[System.Runtime.InteropServices.DllImport("KERNEL32.dll", EntryPoint = "HeapDestroy", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int HeapDestroy(void* heap);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void delete(void* block, uint size);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void _com_issue_error(int hr);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void DeleteArray(void* block, uint size);

	[System.Runtime.InteropServices.DllImport("VCRUNTIME140.dll", EntryPoint = "ThrowError", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void ThrowError(sbyte* message);

	[System.Runtime.InteropServices.DllImport("VCRUNTIME140.dll", EntryPoint = "__CxxUnregisterExceptionObject", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void __CxxUnregisterExceptionObject(void* state, int rethrow);

	[System.Runtime.InteropServices.DllImport("VCRUNTIME140.dll", EntryPoint = "__CxxQueryExceptionSize", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern int __CxxQueryExceptionSize();

	[System.Runtime.InteropServices.DllImport("VCRUNTIME140.dll", EntryPoint = "__CxxDetectRethrow", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int __CxxDetectRethrow(void* exceptionPointers);

	[System.Runtime.InteropServices.DllImport("VCRUNTIME140.dll", EntryPoint = "__CxxRegisterExceptionObject", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int __CxxRegisterExceptionObject(void* exceptionPointers, void* storage);

	[System.Runtime.InteropServices.DllImport("VCRUNTIME140.dll", EntryPoint = "__CxxExceptionFilter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int __CxxExceptionFilter(void* exception, void* type, int adjectives, void* buildObject);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* @new(uint size);

	/// <summary>
	/// Sizes and counts in these native signatures are declared as 32-bit uint, so callers pass
	/// byte counts that fit in 32 bits.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("VCRUNTIME140.dll", EntryPoint = "memmove", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* memmove(void* destination, void* source, uint count);

	[System.Runtime.InteropServices.DllImport("VCRUNTIME140.dll", EntryPoint = "__std_exception_destroy", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void __std_exception_destroy(__std_exception_data* data);

	[System.Runtime.InteropServices.DllImport("VCRUNTIME140.dll", EntryPoint = "__std_exception_copy", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void __std_exception_copy(__std_exception_data* source, __std_exception_data* destination);

	[System.Runtime.InteropServices.DllImport("ucrtbase.dll", EntryPoint = "malloc", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* malloc(uint size);

	[System.Runtime.InteropServices.DllImport("ucrtbase.dll", EntryPoint = "__stdio_common_vswprintf_s", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int __stdio_common_vswprintf_s(ulong options, char* buffer, uint bufferCount, char* format, __crt_locale_pointers* locale, sbyte* argList);

	[System.Runtime.InteropServices.DllImport("ucrtbase.dll", EntryPoint = "__stdio_common_vswprintf", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int __stdio_common_vswprintf(ulong options, char* buffer, uint bufferCount, char* format, __crt_locale_pointers* locale, sbyte* argList);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ulong* __local_stdio_printf_options();

	/// <summary>
	/// Returns a pointer to the calling thread's errno, which memmove_s writes through before
	/// reporting a bad argument.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("ucrtbase.dll", EntryPoint = "_errno", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int* _errno();

	/// <summary>
	/// Passes an invalid argument to the CRT invalid-parameter handler; memmove_s still returns its
	/// error code if the handler returns.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("ucrtbase.dll", EntryPoint = "_invalid_parameter_noinfo", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void _invalid_parameter_noinfo();

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* NewArray(uint size);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int CalibrationLoad(CCalibration* calibration, char* fileName);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void CalibrationSetValue1(CCalibration* calibration, float value);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void CalibrationSetValue2(CCalibration* calibration, float value);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void CalibrationSetText1(CCalibration* calibration, ATL.CStringW* text);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void CalibrationSetText2(CCalibration* calibration, ATL.CStringW* text);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int CalibrationCompute(CCalibration* calibration, float value1, float value2, float value3);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int CalibrationGetPoint(CCalibration* calibration, int x, int y, float* value1, float* value2, float* value3);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int CalibrationSelect(CCalibration* calibration, int index);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int CalibrationGetCount(CCalibration* calibration);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int CalibrationConvert(CCalibration* calibration, ushort counts, float value1, float value2);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int CalibrationCompute(CCalibration* calibration, float value1, float value2);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void DestroyCalibration(CCalibration* calibration);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe CCalibration* ConstructCalibration(CCalibration* calibration, ATL.CStringW* text, int flag);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int CalibrationGetStatus(CCalibration* calibration);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe float CalibrationGetValue1(CCalibration* calibration);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe float CalibrationGetValue2(CCalibration* calibration);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.CStringW* CalibrationGetText1(CCalibration* calibration, ATL.CStringW* result);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ATL.CStringW* CalibrationGetText2(CCalibration* calibration, ATL.CStringW* result);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void DestroyCalibrationComp(CCalibrationComp* comp);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe CCalibrationComp* ConstructCalibrationComp(CCalibrationComp* comp, char* fileName, int* status);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void DeleteArray(void* block);

	[System.Runtime.InteropServices.DllImport("VCRUNTIME140.dll", EntryPoint = "__FrameUnwindFilter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* exceptionPointers);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void _Init_thread_wait(uint timeout);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void _Init_thread_notify();

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void _Init_thread_unlock();

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void _Init_thread_lock();

	[System.Runtime.InteropServices.DllImport("ucrtbase.dll", EntryPoint = "terminate", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void terminate();

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* _getFiberPtrId();

	/// <summary>
	/// Runs the CRT exit-time cleanup without ending the process; DefaultDomainExitCallback calls
	/// it only when this module started the native side.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("ucrtbase.dll", EntryPoint = "_cexit", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void _cexit();

	[System.Runtime.InteropServices.DllImport("KERNEL32.dll", EntryPoint = "Sleep", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void Sleep(uint milliseconds);

	[System.Runtime.InteropServices.DllImport("ucrtbase.dll", EntryPoint = "abort", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void abort();

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void __security_init_cookie();

	/// <summary>
	/// Stores the HRESULT in the first 4 bytes of the exception object and returns the same
	/// pointer, so construction can be chained into a throw.
	/// </summary>
	internal static unsafe ATL.CAtlException* InitAtlException(ATL.CAtlException* exception, int hr)
	{
		*(int*)exception = hr;
		return exception;
	}

	/// <summary>
	/// Builds the shared empty-string header in place, at the offsets GetBuffer and PrepareWrite
	/// read: 4 holds the text length, 8 the allocated length and 12 the share count, and text
	/// starts at 16. The short at 16 is therefore the terminator of the empty text. A share count
	/// of 2 sends any GetBuffer on this header through PrepareWrite and Fork, so a write first gets
	/// a private copy.
	/// </summary>
	internal static unsafe ATL.CNilStringData* InitNilStringData(ATL.CNilStringData* data)
	{
		*(int*)data = 0;
		*(int*)(unchecked((nint)data + 12)) = 2;
		*(int*)(unchecked((nint)data + 4)) = 0;
		*(int*)(unchecked((nint)data + 8)) = 0;
		*(short*)(unchecked((nint)data + 16)) = 0;
		*(short*)(unchecked((nint)data + 18)) = 0;
		return data;
	}

	internal static void NoOperation()
	{
	}

	/// <summary>
	/// The body is empty; nothing is released.
	/// </summary>
	internal static unsafe void DestroyAtlStringMgr(ATL.CAtlStringMgr* manager)
	{
	}

	/// <summary>
	/// Splits on spaces and commas and drops empty pieces, so "1, 2  3" gives [1, 2, 3], and an
	/// empty or blank string gives an empty array. Parsing uses the invariant culture, so '.' is
	/// the decimal separator, and a token that is not a number makes double.Parse throw
	/// FormatException.
	/// </summary>
	internal static void ParseValues(string str, out double[] v)
	{
		int i;

		string[] strings = str.Trim().Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
		v = new double[strings.Length];
		for (i = 0; i < strings.Length; i++)
		{
			v[i] = double.Parse(strings[i], System.Globalization.CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// Rows are split off by CR, LF or '|', and each row needs at least two numbers separated by
	/// spaces or commas. A row with fewer throws IndexOutOfRangeException, and numbers past the
	/// second are ignored. The layout XYToString writes, "\r\n1,2|\r\n3,4\r\n", reads back as x =
	/// [1, 3], y = [2, 4].
	/// </summary>
	internal static void ParseXY(string str, out double[] x, out double[] y)
	{
		int i;

		string[] strings = str.Trim().Split(new char[] { '\r', '\n', '|' }, StringSplitOptions.RemoveEmptyEntries);
		x = new double[strings.Length];
		y = new double[strings.Length];
		for (i = 0; i < strings.Length; i++)
		{
			string[] values = strings[i].Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
			x[i] = double.Parse(values[0], System.Globalization.CultureInfo.InvariantCulture);
			y[i] = double.Parse(values[1], System.Globalization.CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// Uses the same row rules as ParseXY, but a row with only two numbers copies its second value
	/// into y2: "1,2|3,4,5" gives x = [1, 3], y1 = [2, 4], y2 = [2, 5].
	/// </summary>
	internal static void ParseXYY(string str, out double[] x, out double[] y1, out double[] y2)
	{
		int i;

		string[] strings = str.Trim().Split(new char[] { '\r', '\n', '|' }, StringSplitOptions.RemoveEmptyEntries);
		x = new double[strings.Length];
		y1 = new double[strings.Length];
		y2 = new double[strings.Length];
		for (i = 0; i < strings.Length; i++)
		{
			string[] values = strings[i].Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
			x[i] = double.Parse(values[0], System.Globalization.CultureInfo.InvariantCulture);
			y1[i] = double.Parse(values[1], System.Globalization.CultureInfo.InvariantCulture);
			y2[i] = double.Parse(values.Length > 2 ? values[2] : values[1], System.Globalization.CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// Matching is exact and case-sensitive. No branch tests "cm(squared)": that text, which
	/// AreaUnitsToString writes, and any unknown text, including "error", all fall through to
	/// CentimetersSquared. A null argument throws NullReferenceException from Equals.
	/// </summary>
	internal static Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.AreaUnits ParseAreaUnits(string au)
	{
		if (au.Equals("cm(diameter)"))
		{
			return Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.AreaUnits.CentimetersDiameter;
		}
		else if (au.Equals("cm(side)"))
		{
			return Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.AreaUnits.CentimetersSide;
		}
		else if (au.Equals("in(squared)"))
		{
			return Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.AreaUnits.InchesSquared;
		}
		else if (au.Equals("in(diameter)"))
		{
			return Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.AreaUnits.InchesDiameter;
		}
		else if (au.Equals("in(side)"))
		{
			return Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.AreaUnits.InchesSide;
		}
		else
		{
			return Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.AreaUnits.CentimetersSquared;
		}
	}

	/// <summary>
	/// Only the exact texts "in" and "ft" select other units; "cm" and any unmatched text give
	/// Centimeters.
	/// </summary>
	internal static Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.DistanceUnits ParseDistanceUnits(string du)
	{
		if (du.Equals("in"))
		{
			return Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.DistanceUnits.Inches;
		}
		else if (du.Equals("ft"))
		{
			return Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.DistanceUnits.Feet;
		}
		else
		{
			return Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.DistanceUnits.Centimeters;
		}
	}

	/// <summary>
	/// "notSet", which BackgroundTypeToString writes for Undefined, matches no branch and reads
	/// back as Undefined through the final else, as does any unknown text.
	/// </summary>
	internal static Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.BackgroundType ParseBackgroundType(string bt)
	{
		if (bt.Equals("none"))
		{
			return Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.BackgroundType.None;
		}
		else if (bt.Equals("value"))
		{
			return Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.BackgroundType.Value;
		}
		else if (bt.Equals("file"))
		{
			return Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.BackgroundType.File;
		}
		else
		{
			return Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.BackgroundType.Undefined;
		}
	}

	/// <summary>
	/// "none" and any unknown text both map to None.
	/// </summary>
	internal static Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.ReflectedRadianceType ParseReflectedRadianceType(string rt)
	{
		if (rt.Equals("constant"))
		{
			return Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.ReflectedRadianceType.Constant;
		}
		else if (rt.Equals("calculate"))
		{
			return Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.ReflectedRadianceType.Calculate;
		}
		else
		{
			return Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.ReflectedRadianceType.None;
		}
	}

	/// <summary>
	/// Joins values with bare commas and formats each with the round-trip "R" format in the
	/// invariant culture, so ParseValues restores every double exactly. [1.5, -2] becomes "1.5,-2",
	/// and an empty array becomes "".
	/// </summary>
	internal static string ValuesToString(double[] v)
	{
		int i;
		string str;

		str = "";
		for (i = 0; i < v.Length; i++)
		{
			if (i != 0)
			{
				str = str + ",";
			}
			str = str + v[i].ToString("R", System.Globalization.CultureInfo.InvariantCulture);
		}
		return str;
	}

	/// <summary>
	/// Puts each pair on its own line, with '|' ending every line but the last, one leading CR LF
	/// and one trailing CR LF. x = [1, 3], y = [2, 4] gives "\r\n1,2|\r\n3,4\r\n". A null array
	/// gives "" without a check, unequal lengths throw, and two empty arrays give "".
	/// </summary>
	internal static string XYToString(double[] x, double[] y)
	{
		int i;
		string str;
		int xLength;

		str = "";
		if (x != null && y != null)
		{
			xLength = x.Length;
			if (xLength != y.Length)
			{
				throw new System.ApplicationException("Malformed XY Data.");
			}
			for (i = 0; i < xLength; i++)
			{
				if (i != 0)
				{
					str = str + "|\r\n";
				}
				else
				{
					str = str + "\r\n";
				}
				str = str + x[i].ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," + y[i].ToString("R", System.Globalization.CultureInfo.InvariantCulture);
			}
		}
		// The trailing CR LF is added only when at least one pair was written, so empty input
		// stays an empty string.
		if (str.Length != 0)
		{
			str = str + "\r\n";
		}
		return str;
	}

	/// <summary>
	/// Uses the same layout as XYToString with a third number on each line. All three arrays must
	/// be non-null for anything to be written, and any length mismatch throws.
	/// </summary>
	internal static string XYYToString(double[] x, double[] y1, double[] y2)
	{
		int i;
		string str;
		int xLength;

		str = "";
		if (x != null && y1 != null && y2 != null)
		{
			xLength = x.Length;
			if (xLength == y1.Length && xLength == y2.Length)
			{
				for (i = 0; i < xLength; i++)
				{
					if (i != 0)
					{
						str = str + "|\r\n";
					}
					else
					{
						str = str + "\r\n";
					}
					str = str + x[i].ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," + y1[i].ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," + y2[i].ToString("R", System.Globalization.CultureInfo.InvariantCulture);
				}
			}
			else
			{
				throw new System.ApplicationException("Malformed XYY Data.");
			}
		}
		if (str.Length != 0)
		{
			str = str + "\r\n";
		}
		return str;
	}

	/// <summary>
	/// Each text here is what ParseAreaUnits expects for the same member. "cm(squared)" and "error"
	/// are read back only through its default branch, as CentimetersSquared.
	/// </summary>
	internal static string AreaUnitsToString(Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.AreaUnits au)
	{
		switch (au)
		{
			case Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.AreaUnits.CentimetersSquared:
				return "cm(squared)";
			case Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.AreaUnits.CentimetersDiameter:
				return "cm(diameter)";
			case Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.AreaUnits.CentimetersSide:
				return "cm(side)";
			case Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.AreaUnits.InchesSquared:
				return "in(squared)";
			case Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.AreaUnits.InchesDiameter:
				return "in(diameter)";
			case Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.AreaUnits.InchesSide:
				return "in(side)";
			default:
				return "error";
		}
	}

	/// <summary>
	/// Values outside the three named members give "error", which ParseDistanceUnits reads back as
	/// Centimeters.
	/// </summary>
	internal static string DistanceUnitsToString(Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.DistanceUnits du)
	{
		switch (du)
		{
			case Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.DistanceUnits.Centimeters:
				return "cm";
			case Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.DistanceUnits.Inches:
				return "in";
			case Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.DistanceUnits.Feet:
				return "ft";
		}
		return "error";
	}

	/// <summary>
	/// Undefined is written as "notSet", a text ParseBackgroundType handles only through its
	/// fallback.
	/// </summary>
	internal static string BackgroundTypeToString(Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.BackgroundType bt)
	{
		switch (bt)
		{
			case Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.BackgroundType.Undefined:
				return "notSet";
			case Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.BackgroundType.None:
				return "none";
			case Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.BackgroundType.Value:
				return "value";
			case Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.BackgroundType.File:
				return "file";
			default:
				return "error";
		}
	}

	/// <summary>
	/// Values outside the three named members give "error", which ParseReflectedRadianceType reads
	/// back as None.
	/// </summary>
	internal static string ReflectedRadianceTypeToString(Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.ReflectedRadianceType rt)
	{
		switch (rt)
		{
			case Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.ReflectedRadianceType.None:
				return "none";
			case Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.ReflectedRadianceType.Constant:
				return "constant";
			case Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.ReflectedRadianceType.Calculate:
				return "calculate";
		}
		return "error";
	}

	/// <summary>
	/// Reads from the current stream position, with multi-byte values little-endian. The first part
	/// is a version byte, a type byte, three 16-bit fields and an 18-byte ASCII time text, 26 bytes
	/// in all. Only when version is above 1 do three bytes, a 16-bit count, a float and three
	/// 128-byte names follow, for 419 bytes in total. Strings keep any NUL padding from their fixed
	/// fields. Numeric reads past the end throw EndOfStreamException, while ReadBytes just returns
	/// a shorter array. The reader is never disposed, so the stream stays open.
	/// </summary>
	internal static void ReadNormFileHeader(System.IO.Stream stream, out NormFileHeader header)
	{
		System.IO.BinaryReader reader = new System.IO.BinaryReader(stream);
		System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();

		header.version = reader.ReadByte();
		header.fileType = reader.ReadByte();
		header.width = reader.ReadUInt16();
		header.height = reader.ReadUInt16();
		header.preset = reader.ReadUInt16();
		header.irig = encoding.GetString(reader.ReadBytes(18));
		// The version byte alone decides whether the extended block is on disk, which is why it
		// has to be the first field read.
		if (header.version > 1)
		{
			header.calType = reader.ReadByte();
			header.normAlgorithm = reader.ReadByte();
			header.bpHandling = reader.ReadByte();
			header.numAveraged = reader.ReadUInt16();
			header.bpTolerance = reader.ReadSingle();
			header.originalName = encoding.GetString(reader.ReadBytes(128));
			header.averageFile = encoding.GetString(reader.ReadBytes(128));
			header.previousFile = encoding.GetString(reader.ReadBytes(128));
		}
		else
		{
			// Headers of version 0 or 1 store none of these fields, so they get the same defaults
			// NewNormFileHeader uses.
			header.calType = 1;
			header.normAlgorithm = 1;
			header.bpHandling = 1;
			header.numAveraged = 10;
			header.bpTolerance = 0.5F;
			header.originalName = "";
			header.averageFile = "";
			header.previousFile = "";
		}
	}

	/// <summary>
	/// Encodes as ASCII, where characters outside ASCII become '?', then truncates or zero-pads to
	/// exactly length bytes. ("abc", 5) gives 61 62 63 00 00, while a 20-character text cut to 18
	/// loses its last two characters and has no terminator.
	/// </summary>
	internal static byte[] FixedLengthString(string value, int length)
	{
		System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
		int i;
		byte[] bytes = new byte[length];
		byte[] tmpBytes = encoding.GetBytes(value);
		Array.Copy(tmpBytes, 0, bytes, 0, Math.Min(tmpBytes.Length, length));
		// When the text is at least length bytes long, the loop starts at or past the end and does
		// not run; the new array is already zeroed in any case.
		for (i = tmpBytes.Length; i < bytes.Length; i++)
		{
			bytes[i] = 0;
		}
		return bytes;
	}

	/// <summary>
	/// Writes the fields in the order and fixed string widths that ReadNormFileHeader reads, and
	/// writes the extended block only when version is above 1, so a written header reads back. Each
	/// Write overload is chosen by the field's declared type, so the bytes per field follow
	/// NormFileHeader's field types. The writer is not disposed, so the stream stays open.
	/// </summary>
	internal static void WriteNormFileHeader(System.IO.Stream stream, NormFileHeader header)
	{
		System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream);

		writer.Write(header.version);
		writer.Write(header.fileType);
		writer.Write(header.width);
		writer.Write(header.height);
		writer.Write(header.preset);
		writer.Write(FixedLengthString(header.irig, 18));
		if (header.version > 1)
		{
			writer.Write(header.calType);
			writer.Write(header.normAlgorithm);
			writer.Write(header.bpHandling);
			writer.Write(header.numAveraged);
			writer.Write(header.bpTolerance);
			writer.Write(FixedLengthString(header.originalName, 128));
			writer.Write(FixedLengthString(header.averageFile, 128));
			writer.Write(FixedLengthString(header.previousFile, 128));
		}
	}

	/// <summary>
	/// Builds a version 2 header stamped with local time as day-of-year, hour, minute, second and
	/// millisecond, without zero padding. Day 45 at 09:05:03.007 gives "45:9:5:3.7". The longest
	/// possible text, "366:23:59:59.999", is 16 characters and fits the 18-byte field.
	/// </summary>
	internal static void NewNormFileHeader(out NormFileHeader header, byte type, ushort width, ushort height, ushort preset)
	{
		int day, hour, minute, second, millisecond;
		System.DateTime dt = DateTime.Now;

		header.version = 2;
		header.fileType = type;
		header.width = width;
		header.height = height;
		header.preset = preset;

		millisecond = dt.Millisecond;
		second = dt.Second;
		minute = dt.Minute;
		hour = dt.Hour;
		day = dt.DayOfYear;
		header.irig = day.ToString() + ":" + hour.ToString() + ":" + minute.ToString() + ":" + second.ToString() + "." + millisecond.ToString();

		// These are the same defaults ReadNormFileHeader supplies for headers of version 1 or
		// lower.
		header.calType = 1;
		header.normAlgorithm = 1;
		header.bpHandling = 1;
		header.numAveraged = 10;
		header.bpTolerance = 0.5F;
		header.originalName = "";
		header.averageFile = "";
		header.previousFile = "";
	}

	/// <summary>
	/// Picks a formula by PolyOrder. Coeffs[0] is the constant term and Coeffs[k] multiplies Data
	/// to the k-th power. Coeffs needs at least PolyOrder + 1 entries, or 2 for the negative
	/// orders, or indexing throws. TPFact scales the result, Background is used only by orders -1
	/// and -2, and orders below -2 give 0.
	/// </summary>
	internal static double EvaluateCalibration(double Data, double[] Coeffs, int PolyOrder, double Background, double TPFact)
	{
		int i;
		double result;
		double data2;

		// With Coeffs = [2, 3], Data = 4 and TPFact = 1, order 1 gives 3 * 4 + 2 = 14.
		if (PolyOrder == 1)
		{
			result = (Coeffs[1] * Data + Coeffs[0]) * TPFact;
		}
		else if (PolyOrder == -1)
		{
			result = (Coeffs[1] * (Data - Background)) * TPFact + Coeffs[0];
		}
		else if (PolyOrder == -2)
		{
			result = (Coeffs[1] * (Data - Background) + Coeffs[0]) * TPFact;
		}
		else if (PolyOrder == 2)
		{
			result = (Coeffs[1] * Data + Coeffs[0] + Coeffs[2] * (Data * Data)) * TPFact;
		}
		else if (PolyOrder == 3)
		{
			data2 = Data * Data;
			result = (Coeffs[1] * Data + Coeffs[0] + Coeffs[2] * data2 + Coeffs[3] * (data2 * Data)) * TPFact;
		}
		else if (PolyOrder == 4)
		{
			data2 = Data * Data;
			double data3 = data2 * Data;
			result = (Coeffs[1] * Data + Coeffs[0] + Coeffs[2] * data2 + Coeffs[3] * data3 + Coeffs[4] * (data3 * Data)) * TPFact;
		}
		else if (PolyOrder == 0)
		{
			result = Data * TPFact;
		}
		else if (PolyOrder > 0)
		{
			result = 0.0;
			for (i = 0; i <= PolyOrder; i++)
			{
				result = Math.Pow(Data, i) * Coeffs[i] + result;
			}
			result = result * TPFact;
		}
		else
		{
			result = 0.0;
		}
		return result;
	}

	/// <summary>
	/// Divides Data by Emissivity, then maps it through the table by linear interpolation between
	/// neighbouring entries. Radiance must be ascending and as long as Temperature, with at least
	/// two entries, or the method throws. Inputs below the first or above the last radiance clamp
	/// to the end temperatures.
	/// </summary>
	internal static double RadianceToTemperature(double Data, double[] Radiance, double[] Temperature, double Emissivity)
	{
		int length, middle, begin, end;
		double result;
		double low;
		double lowTemperature;
		int lowIndex;

		length = Radiance.Length;
		if (length < 2 || length != Temperature.Length)
		{
			throw new System.ApplicationException("Invalid radiance/temperature lookup table.");
		}
		// The lookup uses radiance scaled by 1 / Emissivity; an emissivity of 0.5 doubles Data
		// before the search.
		Data = Data / Emissivity;
		if (Data < Radiance[0])
		{
			result = Temperature[0];
			return result;
		}
		else
		{
			end = length - 1;
			if (Data > Radiance[end])
			{
				result = Temperature[end];
				return result;
			}
		}
		// binary search
		begin = end;
		// From here begin holds the upper index and end the lower bound of the search. Index 0 is
		// never a candidate for middle, because each test also reads middle - 1.
		end = 1;
		middle = (begin + 1) >>> 1;
		while (end <= begin)
		{
			// Stops at the first middle whose span from Radiance[middle - 1] to Radiance[middle]
			// contains Data. With Radiance = [0, 10, 20], Temperature = [100, 200, 300] and Data =
			// 15: middle starts at 1; 10 is below 15, so end becomes 2 and middle becomes 2; 10 <=
			// 15 <= 20, so the loop breaks there.
			if ((Radiance[middle] >= Data) && (Radiance[middle - 1] <= Data))
			{
				break;
			}
			else if (Radiance[middle] > Data)
			{
				begin = middle - 1;
			}
			else
			{
				end = middle + 1;
			}
			middle = (end + begin) >>> 1;
		}
		lowIndex = middle - 1;
		low = Radiance[lowIndex];
		lowTemperature = Temperature[lowIndex];
		// In that example, (15 - 10) / (20 - 10) * (300 - 200) + 200 = 250.
		result = (Data - low) / (Radiance[middle] - low) * (Temperature[middle] - lowTemperature) + lowTemperature;
		return result;
	}

	/// <summary>
	/// Works as the inverse of RadianceToTemperature. Temperature must be ascending, and both the
	/// interpolated radiance and the clamped end values are multiplied by Emissivity. With the same
	/// table, 250 and an emissivity of 0.5 give 15 * 0.5 = 7.5.
	/// </summary>
	internal static double TemperatureToRadiance(double tempValue, double[] Radiance, double[] Temperature, double Emissivity)
	{
		int length, middle, begin, end;
		double result;
		double low;
		double lowRadiance;
		int lowIndex;

		length = Radiance.Length;
		if (length < 2 || length != Temperature.Length)
		{
			throw new System.ApplicationException("Invalid radiance/temperature lookup table.");
		}
		// Below the table the first radiance is returned, still scaled by Emissivity.
		if (tempValue < Temperature[0])
		{
			result = Radiance[0];
			return result * Emissivity;
		}
		else
		{
			end = length - 1;
			if (tempValue > Temperature[end])
			{
				result = Radiance[end];
				return result * Emissivity;
			}
		}
		// binary search
		begin = end;
		end = 1;
		middle = (begin + 1) >>> 1;
		while (end <= begin)
		{
			if ((Temperature[middle] >= tempValue) && (Temperature[middle - 1] <= tempValue))
			{
				break;
			}
			else if (Temperature[middle] > tempValue)
			{
				begin = middle - 1;
			}
			else
			{
				end = middle + 1;
			}
			middle = (end + begin) >>> 1;
		}
		lowIndex = middle - 1;
		low = Temperature[lowIndex];
		lowRadiance = Radiance[lowIndex];
		result = (tempValue - low) / (Temperature[middle] - low) * (Radiance[middle] - lowRadiance) + lowRadiance;
		return result * Emissivity;
	}

	/// <summary>
	/// Coefficients run from the constant term upward: [1, 2, 3] at x = 2 gives 1 + 4 + 12 = 17.
	/// Fewer than two coefficients throws, so a constant-only polynomial is rejected.
	/// </summary>
	internal static double EvaluatePolynomial(double x, double[] coeffs)
	{
		int i, length;
		double result;

		length = coeffs.Length;
		if (length < 2)
		{
			throw new System.ApplicationException("Invalid poly.");
		}
		result = 0;
		for (i = 0; i < length; i++)
		{
			result = coeffs[i] * Math.Pow(x, i) + result;
		}
		return result;
	}

	/// <summary>
	/// Hands the string to ReleaseStringData, viewed as its CSimpleStringT base.
	/// </summary>
	internal static unsafe void DestroyString(ATL.CStringW* str)
	{
		ReleaseStringData((ATL.CSimpleStringT*)str);
	}

	internal static void ThrowOutOfMemory()
	{
		// Raises E_OUTOFMEMORY through AtlThrow.
		AtlThrow(-2147024882);
	}

	/// <summary>
	/// Returns a pointer the caller may write at least nLength characters to. The header sits 16
	/// bytes before the character pointer. PrepareWrite runs only when the share count at offset 12
	/// is above 1 or the allocation at offset 8 is below nLength; otherwise the current buffer
	/// comes back as it is.
	/// </summary>
	internal static unsafe char* GetBuffer(ATL.CSimpleStringT* str, int nLength)
	{
		// A negative length raises E_INVALIDARG through AtlThrow before the header is touched.
		if (nLength < 0)
		{
			AtlThrow(-2147024809);
		}
		ATL.CStringData* stringData = (ATL.CStringData*)((byte*)*(char**)str - 16);
		if (*(int*)((byte*)stringData + 12) > 1 || *(int*)((byte*)stringData + 8) < nLength)
		{
			PrepareWrite(str, nLength);
		}
		// The pointer is read again after PrepareWrite, because forking or reallocating can
		// replace the buffer.
		return *(char**)str;
	}

	/// <summary>
	/// Makes the string buffer writable for at least nLength characters, and for no fewer than the
	/// current length so no text is lost. A shared buffer is copied via Fork. An unshared buffer that
	/// is too small is grown via Reallocate.
	/// </summary>
	internal static unsafe void PrepareWrite(ATL.CSimpleStringT* str, int nLength)
	{
		int allocLength;
		ATL.CStringData* stringData = (ATL.CStringData*)((byte*)*(char**)str - 16);
		int length = *(int*)((byte*)stringData + 4);
		int max;
		// The request is never shrunk below the current text: a length of 50 with nLength 20 still
		// asks for 50.
		if (length > nLength)
		{
			max = length;
		}
		else
		{
			max = nLength;
		}
		nLength = max;
		if (*(int*)((byte*)stringData + 12) > 1)
		{
			Fork(str, nLength);
		}
		else if (*(int*)((byte*)stringData + 8) < nLength)
		{
			// The allocation grows by half while it is at most 1073741824, then by a flat 1048576,
			// and a larger request wins. An allocation of 100 with a request of 120 becomes 150,
			// while a request of 200 becomes 200.
			allocLength = *(int*)((byte*)stringData + 8);
			if (allocLength > 1073741824)
			{
				allocLength = allocLength + 1048576;
			}
			else
			{
				allocLength = allocLength / 2 + allocLength;
			}
			if (allocLength >= nLength)
			{
				max = allocLength;
			}
			else
			{
				max = nLength;
			}
			allocLength = max;
			Reallocate(str, allocLength);
		}
	}

	/// <summary>
	/// Runs the wide formatter with no buffer and a size of 0 to count the characters the format
	/// and argument list would produce. Bits 6 are ORed into the thread's printf options, and any
	/// negative result from the CRT becomes -1.
	/// </summary>
	internal static unsafe int GetFormattedLength(char* pszFormat, sbyte* args)
	{
		int length = __stdio_common_vswprintf(*__local_stdio_printf_options() | 6UL, null, 0, pszFormat, null, args);
		return length >= 0 ? length : -1;
	}

	/// <summary>
	/// Checks run in this order. A zero _SourceSize succeeds at once, even with null pointers. Then
	/// a null destination, a null source and a destination smaller than the source each set errno,
	/// call the invalid-parameter handler and return the same code. memmove copies overlapping
	/// ranges correctly.
	/// </summary>
	internal static unsafe int memmove_s(void* _Destination, uint _DestinationSize, void* _Source, uint _SourceSize)
	{
		if (_SourceSize == 0u)
		{
			return 0;
		}
		if (_Destination == null)
		{
			*_errno() = 22;
			_invalid_parameter_noinfo();
			return 22;
		}
		if (_Source == null)
		{
			*_errno() = 22;
			_invalid_parameter_noinfo();
			return 22;
		}
		if (_DestinationSize < _SourceSize)
		{
			*_errno() = 34;
			_invalid_parameter_noinfo();
			return 34;
		}
		memmove(_Destination, _Source, _SourceSize);
		return 0;
	}

	/// <summary>
	/// Reads the first element before looking at length, so a non-null data must have at least one
	/// element; with length 1, both outputs are that element. A null data leaves both outputs
	/// untouched.
	/// </summary>
	internal static unsafe void MinMax(ushort* data, ushort* dataMin, ushort* dataMax, int length)
	{
		int i;
		ushort val;

		if (data != null)
		{
			*dataMax = *data;
			*dataMin = *data;
			for (i = 1; i < length; i++)
			{
				val = *(data + i);
				if (val < *dataMin)
				{
					*dataMin = val;
				}
				if (val > *dataMax)
				{
					*dataMax = val;
				}
			}
		}
	}

	/// <summary>
	/// Dispatches on the exact runtime type, so only one-dimensional arrays of the ten listed
	/// element types are accepted; a double[,] or a char[] throws. The chosen helper writes min and
	/// max as doubles, and an empty array throws IndexOutOfRangeException from data[0].
	/// </summary>
	internal static void MinMax(System.Array _data, ref double min, ref double max)
	{
		if (_data.GetType() == typeof(sbyte[]))
		{
			MinMaxSByte(_data as sbyte[], ref min, ref max);
		}
		else if (_data.GetType() == typeof(byte[]))
		{
			MinMaxByte(_data as byte[], ref min, ref max);
		}
		else if (_data.GetType() == typeof(short[]))
		{
			MinMaxInt16(_data as short[], ref min, ref max);
		}
		else if (_data.GetType() == typeof(ushort[]))
		{
			MinMaxUInt16(_data as ushort[], ref min, ref max);
		}
		else if (_data.GetType() == typeof(int[]))
		{
			MinMaxInt32(_data as int[], ref min, ref max);
		}
		else if (_data.GetType() == typeof(uint[]))
		{
			MinMaxUInt32(_data as uint[], ref min, ref max);
		}
		else if (_data.GetType() == typeof(long[]))
		{
			MinMaxInt64(_data as long[], ref min, ref max);
		}
		else if (_data.GetType() == typeof(ulong[]))
		{
			MinMaxUInt64(_data as ulong[], ref min, ref max);
		}
		else if (_data.GetType() == typeof(float[]))
		{
			MinMaxSingle(_data as float[], ref min, ref max);
		}
		else if (_data.GetType() == typeof(double[]))
		{
			MinMaxDouble(_data as double[], ref min, ref max);
		}
		else
		{
			throw new System.ApplicationException("Invalid array type.");
		}
	}

	internal static void ToInt(System.Array @in, int[] @out)
	{
		if (@in.GetType() == typeof(sbyte[]))
		{
			SByteToInt(@in as sbyte[], @out);
		}
		else if (@in.GetType() == typeof(byte[]))
		{
			ByteToInt(@in as byte[], @out);
		}
		else if (@in.GetType() == typeof(short[]))
		{
			Int16ToInt(@in as short[], @out);
		}
		else if (@in.GetType() == typeof(ushort[]))
		{
			UInt16ToInt(@in as ushort[], @out);
		}
		else if (@in.GetType() == typeof(int[]))
		{
			Int32ToInt(@in as int[], @out);
		}
		else if (@in.GetType() == typeof(uint[]))
		{
			UInt32ToInt(@in as uint[], @out);
		}
		else if (@in.GetType() == typeof(long[]))
		{
			Int64ToInt(@in as long[], @out);
		}
		else if (@in.GetType() == typeof(ulong[]))
		{
			UInt64ToInt(@in as ulong[], @out);
		}
		else if (@in.GetType() == typeof(float[]))
		{
			SingleToInt(@in as float[], @out);
		}
		else if (@in.GetType() == typeof(double[]))
		{
			DoubleToInt(@in as double[], @out);
		}
		else
		{
			throw new System.ApplicationException("Invalid array type.");
		}
	}

	/// <summary>
	/// Corrects one pixel of raw counts. If bpm has an entry at index, pixel bpm[index] is read
	/// instead, so a listed pixel takes its replacement's count, gain and offset. With gain, offset
	/// or both present, the value is counts * gain + offset, clamped to 0..16383 before rounding;
	/// with neither, the raw count is returned unclamped. For example, counts 1000 with gain 1.5
	/// and offset -100 gives 1400.
	/// </summary>
	internal static ushort ApplyNUC(int index, ushort[] counts, float[] gain, short[] offset, uint[] bpm)
	{
		int i;
		float val;

		if (bpm != null && index < bpm.Length)
		{
			i = (int)bpm[index];
		}
		else
		{
			i = index;
		}
		if (gain != null)
		{
			if (offset != null)
			{
				val = (float)counts[i] * gain[i] + offset[i];
				if (val < 0F)
				{
					val = 0F;
				}
				else if (val > 16383F)
				{
					val = 16383F;
				}
				// Clamping before rounding keeps the value inside ushort. Math.Round sends 0.5 to
				// 0 and 1.5 to 2.
				return (ushort)Math.Round((double)val);
			}
			val = (float)counts[i] * gain[i];
			if (val < 0)
			{
				val = 0;
			}
			else if (val > 16383F)
			{
				val = 16383F;
			}
			return (ushort)Math.Round((double)val);
		}
		else if (offset != null)
		{
			// With an offset only, counts 20 and offset -30 give -10, which clamps to 0.
			val = (float)offset[i] + counts[i];
			if (val < 0F)
			{
				val = 0F;
			}
			else if (val > 16383F)
			{
				val = 16383F;
			}
			return (ushort)Math.Round((double)val);
		}
		return counts[i];
	}

	/// <summary>
	/// Needs at least one element: data[0] seeds both bounds, and an empty array throws. The typed
	/// min and max are widened to double only at the end. The other typed variants below work the
	/// same way.
	/// </summary>
	internal static void MinMaxSByte(sbyte[] data, ref double _min, ref double _max)
	{
		sbyte min = data[0];
		sbyte max = min;
		sbyte val;
		int i;
		int dataLength;

		dataLength = data.Length;
		for (i = 1; i < dataLength; i++)
		{
			val = data[i];
			if (val < min)
			{
				min = val;
			}
			if (val > max)
			{
				max = val;
			}
		}
		_min = min;
		_max = max;
	}

	internal static void MinMaxByte(byte[] data, ref double _min, ref double _max)
	{
		byte min = data[0];
		byte max = min;
		byte val;
		int i;
		int dataLength;

		dataLength = data.Length;
		for (i = 1; i < dataLength; i++)
		{
			val = data[i];
			if (val < min)
			{
				min = val;
			}
			if (val > max)
			{
				max = val;
			}
		}
		_min = min;
		_max = max;
	}

	internal static void MinMaxInt16(short[] data, ref double _min, ref double _max)
	{
		short min = data[0];
		short max = min;
		short val;
		int i;
		int dataLength;

		dataLength = data.Length;
		for (i = 1; i < dataLength; i++)
		{
			val = data[i];
			if (val < min)
			{
				min = val;
			}
			if (val > max)
			{
				max = val;
			}
		}
		_min = min;
		_max = max;
	}

	internal static void MinMaxUInt16(ushort[] data, ref double _min, ref double _max)
	{
		ushort min = data[0];
		ushort max = min;
		ushort val;
		int i;
		int dataLength;

		dataLength = data.Length;
		for (i = 1; i < dataLength; i++)
		{
			val = data[i];
			if (val < min)
			{
				min = val;
			}
			if (val > max)
			{
				max = val;
			}
		}
		_min = min;
		_max = max;
	}

	internal static void MinMaxInt32(int[] data, ref double _min, ref double _max)
	{
		int min = data[0];
		int max = min;
		int val;
		int i;
		int dataLength;

		dataLength = data.Length;
		for (i = 1; i < dataLength; i++)
		{
			val = data[i];
			if (val < min)
			{
				min = val;
			}
			if (val > max)
			{
				max = val;
			}
		}
		_min = min;
		_max = max;
	}

	internal static void MinMaxUInt32(uint[] data, ref double _min, ref double _max)
	{
		uint min = data[0];
		uint max = min;
		uint val;
		int i;
		int dataLength;

		dataLength = data.Length;
		for (i = 1; i < dataLength; i++)
		{
			val = data[i];
			if (val < min)
			{
				min = val;
			}
			if (val > max)
			{
				max = val;
			}
		}
		_min = min;
		_max = max;
	}

	internal static void MinMaxInt64(long[] data, ref double _min, ref double _max)
	{
		long min = data[0];
		long max = min;
		long val;
		int i;
		int dataLength;

		dataLength = data.Length;
		for (i = 1; i < dataLength; i++)
		{
			val = data[i];
			if (val < min)
			{
				min = val;
			}
			if (val > max)
			{
				max = val;
			}
		}
		_min = min;
		_max = max;
	}

	/// <summary>
	/// Values above 2^53 can lose precision when widened to double at the end.
	/// </summary>
	internal static void MinMaxUInt64(ulong[] data, ref double _min, ref double _max)
	{
		ulong min = data[0];
		ulong max = min;
		ulong val;
		int i;
		int dataLength;

		dataLength = data.Length;
		for (i = 1; i < dataLength; i++)
		{
			val = data[i];
			if (val < min)
			{
				min = val;
			}
			if (val > max)
			{
				max = val;
			}
		}
		_min = min;
		_max = max;
	}

	/// <summary>
	/// NaN compares false both ways, so a NaN after the first element is skipped, while a NaN in
	/// data[0] stays as both results.
	/// </summary>
	internal static void MinMaxSingle(float[] data, ref double _min, ref double _max)
	{
		float min = data[0];
		float max = min;
		float val;
		int i;
		int dataLength;

		dataLength = data.Length;
		for (i = 1; i < dataLength; i++)
		{
			val = data[i];
			if (val < min)
			{
				min = val;
			}
			if (val > max)
			{
				max = val;
			}
		}
		_min = min;
		_max = max;
	}

	internal static void MinMaxDouble(double[] data, ref double _min, ref double _max)
	{
		double min = data[0];
		double max = min;
		double val;
		int i;
		int dataLength;

		dataLength = data.Length;
		for (i = 1; i < dataLength; i++)
		{
			val = data[i];
			if (val < min)
			{
				min = val;
			}
			if (val > max)
			{
				max = val;
			}
		}
		_min = min;
		_max = max;
	}

	internal static void SByteToInt(sbyte[] @in, int[] @out)
	{
		int i;

		for (i = 0; i < @in.Length; i++)
		{
			@out[i] = (int)Math.Round((double)@in[i]);
		}
	}

	internal static void ByteToInt(byte[] @in, int[] @out)
	{
		int i;

		for (i = 0; i < @in.Length; i++)
		{
			@out[i] = (int)Math.Round((double)@in[i]);
		}
	}

	internal static void Int16ToInt(short[] @in, int[] @out)
	{
		int i;

		for (i = 0; i < @in.Length; i++)
		{
			@out[i] = (int)Math.Round((double)@in[i]);
		}
	}

	internal static void UInt16ToInt(ushort[] @in, int[] @out)
	{
		int i;

		for (i = 0; i < @in.Length; i++)
		{
			@out[i] = (int)Math.Round((double)@in[i]);
		}
	}

	internal static void Int32ToInt(int[] @in, int[] @out)
	{
		int i;

		for (i = 0; i < @in.Length; i++)
		{
			@out[i] = (int)Math.Round((double)@in[i]);
		}
	}

	internal static void UInt32ToInt(uint[] @in, int[] @out)
	{
		int i;

		for (i = 0; i < @in.Length; i++)
		{
			@out[i] = (int)Math.Round((double)@in[i]);
		}
	}

	internal static void Int64ToInt(long[] @in, int[] @out)
	{
		int i;

		for (i = 0; i < @in.Length; i++)
		{
			@out[i] = (int)Math.Round((double)@in[i]);
		}
	}

	internal static void UInt64ToInt(ulong[] @in, int[] @out)
	{
		int i;

		for (i = 0; i < @in.Length; i++)
		{
			@out[i] = (int)Math.Round((double)@in[i]);
		}
	}

	internal static void SingleToInt(float[] @in, int[] @out)
	{
		int i;

		for (i = 0; i < @in.Length; i++)
		{
			@out[i] = (int)Math.Round((double)@in[i]);
		}
	}

	internal static void DoubleToInt(double[] @in, int[] @out)
	{
		int i;

		for (i = 0; i < @in.Length; i++)
		{
			// Doubles are rounded directly; the integer variants above are whole numbers already,
			// so Math.Round leaves them unchanged.
			@out[i] = (int)Math.Round(@in[i]);
		}
	}

	/// <summary>
	/// Follows the same rule as MinMaxUInt16 but keeps the results as ushort; an empty array
	/// throws.
	/// </summary>
	internal static void CountsMinMax(ushort[] data, ref ushort min, ref ushort max)
	{
		ushort val;
		int i;

		max = data[0];
		min = max;
		for (i = 1; i < data.Length; i++)
		{
			val = data[i];
			if (val < min)
			{
				min = val;
			}
			if (val > max)
			{
				max = val;
			}
		}
	}

	/// <summary>
	/// Returns the lock's GCHandle boxed as a ValueType, or null when lockHandle is unset, so
	/// callers can test for null before unboxing.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	[System.Security.SecurityCritical]
	internal static unsafe System.ValueType GetLockHandle()
	{
		if (lockHandle != null)
		{
			// The stored pointer is the handle value itself, turned back into a GCHandle by
			// FromIntPtr.
			System.IntPtr p = new System.IntPtr(lockHandle);
			return System.Runtime.InteropServices.GCHandle.FromIntPtr(p);
		}
		else
		{
			return null;
		}
	}

	[System.Security.SecurityCritical]
	[System.Diagnostics.DebuggerStepThrough]
	internal static unsafe void SetLock(object value)
	{
		// lockHandle is cleared first, so the handle AllocLockHandle sets up for value is the only
		// one the field refers to afterwards.
		lockHandle = null;
		AllocLockHandle(value);
	}

	[System.Diagnostics.DebuggerStepThrough]
	[System.Security.SecurityCritical]
	[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
	internal static bool IsLockInitialized()
	{
		return GetLockObject() != null;
	}

	/// <summary>
	/// The first call, and any call after the lock has been freed, creates a new lock object and
	/// restarts the count at 0 before incrementing, so the count is 1 afterwards.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	[System.Security.SecurityCritical]
	internal static void AddLockRef()
	{
		if (!IsLockInitialized())
		{
			SetLock(new object());
			lockRefCount = 0;
		}

		lockRefCount = lockRefCount + 1;
	}

	[System.Diagnostics.DebuggerStepThrough]
	[System.Security.SecurityCritical]
	internal static void RemoveLockRef()
	{
		// The last release calls FreeLockHandle. Every AddLockRef must be balanced by exactly one
		// release.
		lockRefCount = lockRefCount - 1;
		if (lockRefCount == 0)
		{
			FreeLockHandle();
		}
	}

	/// <summary>
	/// GetLockObject must return a live object here. EnterLock and ExitLock must pair up on the
	/// same thread, because Monitor.Exit throws for a thread that does not own the lock.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	[System.Security.SecurityCritical]
	internal static void EnterLock()
	{
		System.Threading.Monitor.Enter(GetLockObject());
	}

	[System.Diagnostics.DebuggerStepThrough]
	[System.Security.SecurityCritical]
	internal static void ExitLock()
	{
		System.Threading.Monitor.Exit(GetLockObject());
	}

	/// <summary>
	/// Returns false without waiting when no lock exists, so callers must skip the guarded work in
	/// that case, as _atexit_helper does.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	[System.Security.SecurityCritical]
	[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
	internal static bool GlobalLock()
	{
		bool result = false;

		if (IsLockInitialized())
		{
			EnterLock();
			result = true;
		}
		return result;
	}

	/// <summary>
	/// Returns false, and exits nothing, when no lock exists.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	[System.Security.SecurityCritical]
	[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
	internal static bool GlobalUnlock()
	{
		bool result = false;

		if (IsLockInitialized())
		{
			ExitLock();
			result = true;
		}
		return result;
	}

	/// <summary>
	/// Adds a reference, creating the lock if needed, then reports whether a lock object is now
	/// available.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	[System.Security.SecurityCritical]
	[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
	internal static bool AllocGlobalLock()
	{
		AddLockRef();
		return IsLockInitialized();
	}

	[System.Diagnostics.DebuggerStepThrough]
	[System.Security.SecurityCritical]
	internal static void DeallocGlobalLock()
	{
		RemoveLockRef();
	}

	/// <summary>
	/// Appends func to an exit list whose begin and end pointers are kept encoded, growing the
	/// block first if it is full, and changes the list only under GlobalLock. Returns 0 when func
	/// was stored. Returns -1 for a null func, when no global lock exists, or when no memory could
	/// be had. Once the lock is taken, the finally releases it on every path.
	/// </summary>
	[System.Security.SecurityCritical]
	internal static unsafe int _atexit_helper(delegate*<void> func, uint* __pexit_list_size, delegate*<void>** __ponexitend_e, delegate*<void>** __ponexitbegin_e)
	{
		delegate*<void> added = null;
		if (func == null)
		{
			return -1;
		}
		if (GlobalLock())
		{
			try
			{
				delegate*<void>* __ponexitbegin = (delegate*<void>*)DecodePointer(*__ponexitbegin_e);
				delegate*<void>* __ponexitend = (delegate*<void>*)DecodePointer(*__ponexitend_e);
				// This is the byte distance between end and begin; shifting it right by 2 turns it
				// into an entry count for 4-byte slots.
				int nNumElements = unchecked((int)((nint)__ponexitend - (nint)__ponexitbegin));
				// The unsigned subtraction makes this true once the used count reaches capacity: a
				// capacity of 32 with 128 bytes used gives 31 < 32. A capacity of 0 wraps to the
				// largest uint, and the block then never grows.
				if ((uint)(*__pexit_list_size - 1) < (uint)(nNumElements >>> 2))
				{
					try
					{
						// Grows the block from capacity * 4 bytes by the same amount, but by no
						// more than 2048 bytes, and raises capacity by itself, but by no more than
						// 512 entries. Capacity 32 reallocates to 256 bytes and becomes 64;
						// capacity 1024 reallocates to 4096 + 2048 bytes and becomes 1536.
						uint uGrow = (uint)(*__pexit_list_size * 4);
						uint growBy;
						if (uGrow < 2048u)
						{
							growBy = uGrow;
						}
						else
						{
							growBy = 2048u;
						}
						System.IntPtr newSize = new System.IntPtr((int)(uGrow + growBy));
						System.IntPtr oldBlock = new System.IntPtr((void*)__ponexitbegin);
						System.IntPtr newBlock = System.Runtime.InteropServices.Marshal.ReAllocHGlobal(oldBlock, newSize);
						// End is rebuilt from the saved byte distance, because
						// Marshal.ReAllocHGlobal can move the block.
						__ponexitend = (delegate*<void>*)((byte*)newBlock.ToPointer() + nNumElements);
						__ponexitbegin = (delegate*<void>*)newBlock.ToPointer();
						uint uGrowths = *__pexit_list_size;
						uint c;
						if (uGrowths > 512u)
						{
							c = 512u;
						}
						else
						{
							c = uGrowths;
						}
						*__pexit_list_size = uGrowths + c;
					}
					catch (System.OutOfMemoryException)
					{
						// If the larger block cannot be had, one more attempt asks for room for
						// just 4 more entries. If that also fails, the outer catch swallows the
						// exception and -1 is returned.
						System.IntPtr retrySize = new System.IntPtr((int)(*__pexit_list_size * 4 + 16));
						System.IntPtr retryOldBlock = new System.IntPtr((void*)__ponexitbegin);
						System.IntPtr retryBlock = System.Runtime.InteropServices.Marshal.ReAllocHGlobal(retryOldBlock, retrySize);
						__ponexitend = (delegate*<void>*)((byte*)retryBlock.ToPointer() + nNumElements);
						__ponexitbegin = (delegate*<void>*)retryBlock.ToPointer();
						*__pexit_list_size = *__pexit_list_size + 4;
					}
				}
				*__ponexitend = func;
				// Advances past the new entry; both pointers are encoded again before they are
				// written back through the caller's fields.
				__ponexitend = __ponexitend + 1;
				added = func;
				*__ponexitbegin_e = (delegate*<void>*)EncodePointer((void*)__ponexitbegin);
				*__ponexitend_e = (delegate*<void>*)EncodePointer((void*)__ponexitend);
			}
			catch (System.OutOfMemoryException)
			{
			}
			finally
			{
				GlobalUnlock();
			}
			// added is set only after the store succeeded, so it tells success apart from a
			// swallowed OutOfMemoryException.
			if (added != null)
			{
				return 0;
			}
		}
		return -1;
	}

	/// <summary>
	/// Starts a fresh 32-entry list in a 128-byte block, with begin equal to end. Returns 1 only
	/// when the global lock was available; otherwise nothing is allocated and 0 is returned.
	/// </summary>
	[System.Security.SecurityCritical]
	[System.Diagnostics.DebuggerStepThrough]
	internal static unsafe int _initatexit_m()
	{
		int result = 0;
		if (AllocGlobalLock())
		{
			System.IntPtr intPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(128);
			__onexitbegin_m = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
			__onexitend_m = __onexitbegin_m;
			__exit_list_size_m = 32u;
			result = 1;
		}
		return result;
	}

	/// <summary>
	/// Sets up the app-domain list the same way as _initatexit_m, but returns 1 whether or not the
	/// lock was available.
	/// </summary>
	[System.Security.SecurityCritical]
	[System.Diagnostics.DebuggerStepThrough]
	internal static unsafe int _initatexit_app_domain()
	{
		if (AllocGlobalLock())
		{
			System.IntPtr intPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(128);
			__onexitbegin_app_domain = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32u;
		}
		return 1;
	}

	/// <summary>
	/// Carries both the exception that made loading fail and the one raised afterwards while
	/// cleaning up.
	/// </summary>
	internal static void ThrowNestedModuleLoadException(System.Exception innerException, System.Exception nestedException)
	{
		throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
	}

	internal static void ThrowModuleLoadException(string errorMessage)
	{
		throw new ModuleLoadException(errorMessage);
	}

	internal static void ThrowModuleLoadException(string errorMessage, System.Exception innerException)
	{
		throw new ModuleLoadException(errorMessage, innerException);
	}

	internal static void RegisterModuleUninitializer(System.EventHandler handler)
	{
		ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
	}

	/// <summary>
	/// Reads the native GUID field by field, in the machine's byte order: a 32-bit value at 0,
	/// 16-bit values at 4 and 6, then eight single bytes.
	/// </summary>
	[System.Security.SecuritySafeCritical]
	internal static unsafe System.Guid FromGUID(_GUID* guid)
	{
		System.Guid result = new System.Guid(*(uint*)(guid), *(ushort*)((nint)guid + 4), *(ushort*)((nint)guid + 6), *(byte*)((nint)guid + 8), *(byte*)((nint)guid + 9), *(byte*)((nint)guid + 10), *(byte*)((nint)guid + 11), *(byte*)((nint)guid + 12), *(byte*)((nint)guid + 13), *(byte*)((nint)guid + 14), *(byte*)((nint)guid + 15));
		return result;
	}

	[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
	internal static bool __scrt_is_safe_for_managed_code()
	{
		// True only when __scrt_native_dllmain_reason is above 1.
		return __scrt_native_dllmain_reason > 1;
	}

	/// <summary>
	/// Ignores cookie and returns 0.
	/// </summary>
	[System.Security.SecuritySafeCritical]
	internal static unsafe int DoNothing(void* cookie)
	{
		System.GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[System.Security.SecuritySafeCritical]
	[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
	internal static bool NeedsInitialization()
	{
		// True when the per-process part exists and has not run, or when the native part exists,
		// has not run and its start-up state is still 0.
		return ((HasPerProcess() && !initializedPerProcess) || (HasNative() && !initializedNative && __scrt_current_native_startup_state == 0));
	}

	[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
	internal static bool GetStartupFlag()
	{
		return startupFlag;
	}

	/// <summary>
	/// With this back at 0, DomainUnload skips all of its work until the flag is set again.
	/// </summary>
	internal static void ResetDomainInitialized()
	{
		domainInitialized = 0;
	}

	/// <summary>
	/// After this reset, a later unload event can run the exit callbacks again.
	/// </summary>
	internal static void ResetUninitializeStarted()
	{
		uninitializeStarted = 0;
	}

	internal static void ResetIsInitialized()
	{
		isInitialized = false;
	}

	internal static void ResetProgress4()
	{
		progress4 = Progress.NotStarted;
	}

	internal static void ResetProgress3()
	{
		progress3 = Progress.NotStarted;
	}

	internal static void ResetProgress1()
	{
		progress1 = Progress.NotStarted;
	}

	internal static void ResetProgress2()
	{
		progress2 = Progress.NotStarted;
	}

	[System.Security.SecuritySafeCritical]
	internal static unsafe void InitializeDefaultAppDomain(LanguageSupport* support)
	{
		// The message is set first, so a failure raised after this point carries this text when
		// GetHandleText reads it back.
		SetHandleText((gcroot*)support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		InitializeDefaultDomain();
	}

	[System.Security.SecurityCritical]
	[System.Diagnostics.DebuggerStepThrough]
	internal static unsafe void RegisterUnloadEvents(LanguageSupport* support)
	{
		// The message is set before registration, so a failure while adding the handler is
		// reported with this text.
		SetHandleText((gcroot*)support, "The C++ module failed to load during registration for the unload events.\n");
		RegisterModuleUninitializer(new System.EventHandler(DomainUnload));
	}

	[System.Security.SecurityCritical]
	internal static void AppExitCallback()
	{
		_app_exit_callback();
	}

	/// <summary>
	/// Order matters. Exit callbacks run first, then the per-process flag is cleared. _cexit runs
	/// only when this module started the native side, and the native state then goes back to 0, so
	/// NeedsInitialization can report it as pending again. Returns 0.
	/// </summary>
	[System.Security.SecurityCritical]
	internal static unsafe int DefaultDomainExitCallback(void* cookie)
	{
		_exit_callback();
		initializedPerProcess = false;
		if (nativeStartedByModule)
		{
			_cexit();
			__scrt_current_native_startup_state = 0;
			nativeStartedByModule = false;
		}
		initializedNative = false;
		return 0;
	}

	/// <summary>
	/// Runs at most once per domain. The Exchange on uninitializeStarted stops a second unload
	/// event from repeating exit callbacks. Only the caller that drops domainCount to zero runs
	/// UninitializeDefaultDomain.
	/// </summary>
	[System.Runtime.ConstrainedExecution.ReliabilityContract(
		System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState,
		System.Runtime.ConstrainedExecution.Cer.Success
	)]
	[System.Runtime.ConstrainedExecution.PrePrepareMethod]
	[System.Security.SecurityCritical]
	internal static void DomainUnload(object sender, System.EventArgs e)
	{
		// The Exchange happens only once domainInitialized is non-zero, so an unload before
		// initialization leaves uninitializeStarted at 0.
		if (domainInitialized != 0 && System.Threading.Interlocked.Exchange(ref uninitializeStarted, 1) == 0)
		{
			bool lastChance = System.Threading.Interlocked.Decrement(ref domainCount) == 0;
			// AppExitCallback runs for every domain that gets this far; only
			// UninitializeDefaultDomain waits for the count to reach zero.
			AppExitCallback();
			if (lastChance)
			{
				UninitializeDefaultDomain();
			}
		}
	}

	/// <summary>
	/// Undoes the domainCount increment from Initialize. Any failure here is wrapped together with the
	/// original exception so neither is lost.
	/// </summary>
	[System.Runtime.ConstrainedExecution.ReliabilityContract(
		System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState,
		System.Runtime.ConstrainedExecution.Cer.Success
	)]
	[System.Security.SecurityCritical]
	[System.Diagnostics.DebuggerStepThrough]
	internal static unsafe void Cleanup(LanguageSupport* support, System.Exception innerException)
	{
		try
		{
			bool lastChance = System.Threading.Interlocked.Decrement(ref domainCount) == 0;
			AppExitCallback();
			if (lastChance)
			{
				UninitializeDefaultDomain();
			}
		}
		catch (System.Exception exception)
		{
			ThrowNestedModuleLoadException(innerException, exception);
		}
		catch
		{
			// Reached for thrown objects that are not System.Exception, so only the original
			// exception is passed on.
			ThrowNestedModuleLoadException(innerException, null);
		}
	}

	/// <summary>
	/// Puts a new, empty GCHandle into the support block. SetHandleText and GetHandleText need it
	/// before use, and DestroyLanguageSupport frees it.
	/// </summary>
	[System.Security.SecurityCritical]
	internal static unsafe LanguageSupport* ConstructLanguageSupport(LanguageSupport* support)
	{
		AllocHandle((gcroot*)support);
		return support;
	}

	[System.Security.SecurityCritical]
	internal static unsafe void DestroyLanguageSupport(LanguageSupport* support)
	{
		FreeHandle((gcroot*)support);
	}

	[System.Security.SecurityCritical]
	[System.Diagnostics.DebuggerStepThrough]
	[System.Runtime.ConstrainedExecution.ReliabilityContract(
		System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState,
		System.Runtime.ConstrainedExecution.Cer.Success
	)]
	internal static unsafe void Initialize(LanguageSupport* support)
	{
		// Records whether domainCount was raised, so a failure before that point does not make
		// Cleanup decrement a count it never added.
		bool increasedNumberOfThreadsSuccessfully = false;
		System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			SetHandleText((gcroot*)support, "The C++ module failed to load.\n");
			System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
			// The increment sits in the finally of an empty try inside a constrained region, which
			// a thread abort cannot interrupt, so the counter and the flag change together.
			try
			{
			}
			finally
			{
				System.Threading.Interlocked.Increment(ref domainCount);
				increasedNumberOfThreadsSuccessfully = true;
			}
			InitializeLanguageSupport(support);
		}
		catch (System.Exception exception)
		{
			// Cleanup may itself throw a nested module-load exception; otherwise the message held
			// in support is reported with the original exception.
			if (increasedNumberOfThreadsSuccessfully)
			{
				Cleanup(support, exception);
			}
			ThrowModuleLoadException(GetHandleText((gcroot*)support), exception);
		}
		catch
		{
			if (increasedNumberOfThreadsSuccessfully)
			{
				Cleanup(support, null);
			}
			ThrowModuleLoadException(GetHandleText((gcroot*)support), null);
		}
	}

	/// <summary>
	/// The handle is kept as a 32-bit int in the first word of the root and rebuilt into a GCHandle
	/// here; its target must be a string or null, or the cast throws.
	/// </summary>
	[System.Security.SecuritySafeCritical]
	internal static unsafe string GetHandleText(gcroot* root)
	{
		System.IntPtr p = new System.IntPtr(*(int*)root);
		System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)p;
		return (string)handle.Target;
	}

	[System.Security.SecurityCritical]
	[System.Diagnostics.DebuggerStepThrough]
	internal static unsafe gcroot* SetHandleText(gcroot* root, string t)
	{
		System.IntPtr p = new System.IntPtr(*(int*)root);
		System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)p;
		handle.Target = t;
		return root;
	}

	/// <summary>
	/// Frees the handle, then zeroes the stored value, so the root no longer names a freed handle.
	/// </summary>
	[System.Security.SecurityCritical]
	[System.Diagnostics.DebuggerStepThrough]
	internal static unsafe void FreeHandle(gcroot* root)
	{
		System.IntPtr p = new System.IntPtr(*(int*)root);
		System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)p;
		handle.Free();
		*(int*)root = 0;
	}

	/// <summary>
	/// Allocates a normal handle with a null target and stores its value as a 32-bit int in the
	/// root's first word.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	[System.Security.SecuritySafeCritical]
	internal static unsafe gcroot* AllocHandle(gcroot* root)
	{
		System.IntPtr p = (System.IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);
		*(int*)root = p.ToInt32();
		return root;
	}

	[System.Diagnostics.DebuggerStepThrough]
	internal static System.ModuleHandle GetThisModuleHandle()
	{
		// ThisModule serves only to find the module that holds this code.
		return typeof(ThisModule).Module.ModuleHandle;
	}

	/// <summary>
	/// Treats the value passed in as a metadata method token of this module, resolves it, and
	/// returns the address of the method's code that the runtime reports.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	[System.Security.SecurityCritical]
	internal static unsafe delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
	{
		System.ModuleHandle thisModule = GetThisModuleHandle();
		System.RuntimeMethodHandle rmh = thisModule.ResolveMethodHandle((int)(void*)methodToken);
		System.IntPtr p = rmh.GetFunctionPointer();
		return (delegate*<void*>)p.ToPointer();
	}
}
