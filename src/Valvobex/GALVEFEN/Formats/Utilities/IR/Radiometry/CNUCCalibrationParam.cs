/*
 * Allocates one CCnucFile._CNUC_CALIBRATION struct on the native heap and exposes its fields as
 * properties that read and write the struct directly, with no copy. The struct is freed on
 * Dispose, which sets the pointer to null, so no property may be used afterwards.
 */
using System;
using System.Runtime.InteropServices;

namespace Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry;

public class CNUCCalibrationParam : IDisposable
{
	protected unsafe CCnucFile._CNUC_CALIBRATION* m_pstructCalibParam;

	public unsafe CNUCCalibrationParam()
	{
		m_pstructCalibParam = (CCnucFile._CNUC_CALIBRATION*)NativeHeap.New((uint)sizeof(CCnucFile._CNUC_CALIBRATION));
	}

	private unsafe void Release()
	{
		if (m_pstructCalibParam != null)
		{
			NativeHeap.Delete(m_pstructCalibParam, (uint)sizeof(CCnucFile._CNUC_CALIBRATION));
		}
		m_pstructCalibParam = null;
	}

	/// <summary>
	/// The field is a signed int, so a stored -1 reads as 4294967295, and values above int.MaxValue
	/// are stored as negatives.
	/// </summary>
	public unsafe uint CalibrationTypeId
	{
		get
		{
			return (uint)m_pstructCalibParam->nCalibrationTypeId;
		}
		set
		{
			m_pstructCalibParam->nCalibrationTypeId = (int)value;
		}
	}

	public unsafe float LogIntercept
	{
		get
		{
			return m_pstructCalibParam->fLogIntercept;
		}
		set
		{
			m_pstructCalibParam->fLogIntercept = value;
		}
	}

	public unsafe float LogSlope
	{
		get
		{
			return m_pstructCalibParam->fLogSlope;
		}
		set
		{
			m_pstructCalibParam->fLogSlope = value;
		}
	}

	public unsafe float OffsetDl
	{
		get
		{
			return m_pstructCalibParam->fOffsetDL;
		}
		set
		{
			m_pstructCalibParam->fOffsetDL = value;
		}
	}

	public unsafe float OffsetIt
	{
		get
		{
			return m_pstructCalibParam->fOffsetIT;
		}
		set
		{
			m_pstructCalibParam->fOffsetIT = value;
		}
	}

	public unsafe float StreamOffset
	{
		get
		{
			return m_pstructCalibParam->fStreamOffset;
		}
		set
		{
			m_pstructCalibParam->fStreamOffset = value;
		}
	}

	public unsafe float StreamP2
	{
		get
		{
			return m_pstructCalibParam->fStreamP2;
		}
		set
		{
			m_pstructCalibParam->fStreamP2 = value;
		}
	}

	public unsafe float TransOpt
	{
		get
		{
			return m_pstructCalibParam->fTransOptics;
		}
		set
		{
			m_pstructCalibParam->fTransOptics = value;
		}
	}

	/// <summary>
	/// Uses the same int-to-uint casts as CalibrationTypeId.
	/// </summary>
	public unsafe uint ValidDlMax
	{
		get
		{
			return (uint)m_pstructCalibParam->nValidDLMax;
		}
		set
		{
			m_pstructCalibParam->nValidDLMax = (int)value;
		}
	}

	public unsafe uint ValidDlMin
	{
		get
		{
			return (uint)m_pstructCalibParam->nValidDLMin;
		}
		set
		{
			m_pstructCalibParam->nValidDLMin = (int)value;
		}
	}

	public unsafe float CalibTempMin
	{
		get
		{
			return m_pstructCalibParam->fCalibTempMin;
		}
		set
		{
			m_pstructCalibParam->fCalibTempMin = value;
		}
	}

	public unsafe float CalibTempMax
	{
		get
		{
			return m_pstructCalibParam->fCalibTempMax;
		}
		set
		{
			m_pstructCalibParam->fCalibTempMax = value;
		}
	}

	/// <summary>
	/// Only the disposing path frees the struct.
	/// </summary>
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			Release();
		}
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
}
