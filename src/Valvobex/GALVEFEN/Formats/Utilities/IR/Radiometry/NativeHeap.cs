using System.Runtime.InteropServices;

namespace Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry;

/// <summary>
/// The native heap that the calibration records and the recomposer's tables live on. Blocks are
/// zeroed when allocated.
/// </summary>
public static class NativeHeap
{
	public static unsafe void* New(uint size)
	{
		return NativeMemory.AllocZeroed(size);
	}

	public static unsafe void* NewArray(uint size)
	{
		return NativeMemory.AllocZeroed(size);
	}

	public static unsafe void Delete(void* block, uint size)
	{
		NativeMemory.Free(block);
	}

	public static unsafe void DeleteArray(void* block)
	{
		NativeMemory.Free(block);
	}
}
