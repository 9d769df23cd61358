/*
 * Splits a path into root, directory, base name and extension, stores the four parts separately so
 * each can be replaced on its own, and rebuilds the full path on demand. The numbering methods
 * read the trailing digits of the base name through GetBaseFileNamePrefix, then rewrite the base
 * name as that prefix plus a zero-padded number. The existence and access checks query the file
 * system every time they are read, using the current parts.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Valvobex.GALVEFEN.Formats.Utilities;

public class FileName
{
	protected string m_mstrBaseDrive;
	protected string m_mstrBaseDirectory;
	protected string m_mstrBaseFileName;
	protected string m_mstrBaseExt;

	public FileName(string mstrFullName)
	{
		m_mstrBaseDrive = Path.GetPathRoot(mstrFullName);
		m_mstrBaseDirectory = Path.GetDirectoryName(mstrFullName);
		m_mstrBaseFileName = Path.GetFileNameWithoutExtension(mstrFullName);
		m_mstrBaseExt = Path.GetExtension(mstrFullName);
	}

	/// <summary>
	/// Scans backwards while characters are ASCII digits, so "scan0042" yields prefix "scan",
	/// nDigitFound 4 and dwNumber 42. A name with no trailing digits gives count 0, number 0 and
	/// the whole name as prefix. A digit run past the uint range makes Convert.ToUInt32 throw
	/// OverflowException.
	/// </summary>
	public void GetBaseFileNamePrefix(ref string mstrPrefix, ref int nDigitFound, ref uint dwNumber)
	{
		if (mstrPrefix != null)
		{
			mstrPrefix = "";
		}
		dwNumber = 0u;
		// An empty base name returns early, with nDigitFound left as the caller passed it.
		if (m_mstrBaseFileName.Length <= 0)
		{
			return;
		}
		nDigitFound = 0;
		for (int nIndex = m_mstrBaseFileName.Length - 1; nIndex >= 0; nIndex--)
		{
			char c = m_mstrBaseFileName[nIndex];
			if (c >= '0' && c <= '9')
			{
				nDigitFound++;
				continue;
			}
			break;
		}
		if (nDigitFound != 0)
		{
			dwNumber = Convert.ToUInt32(m_mstrBaseFileName.Substring(m_mstrBaseFileName.Length - nDigitFound));
		}
		mstrPrefix = m_mstrBaseFileName.Substring(0, m_mstrBaseFileName.Length - nDigitFound);
	}

	/// <summary>
	/// Pads dwStart to at least nDigit digits, whatever width the old number had: "scan7" with
	/// nDigit 4 and dwStart 12 becomes "scan0012". A negative nDigit counts as 0.
	/// </summary>
	public void UpdateFileNameNumber(int nDigit, uint dwStart)
	{
		string mstrFormat = "";
		uint dwNumber = 0u;
		string mstrPrefix = "";
		int nDigitFound = 0;
		if (nDigit < 0)
		{
			nDigit = 0;
		}
		GetBaseFileNamePrefix(ref mstrPrefix, ref nDigitFound, ref dwNumber);
		mstrFormat = "{0:";
		if (0 < nDigit)
		{
			int nCount = nDigit;
			do
			{
				mstrFormat += "0";
				nCount--;
			}
			while (nCount > 0);
		}
		mstrFormat += "}";
		mstrFormat = mstrPrefix + mstrFormat;
		m_mstrBaseFileName = string.Format(mstrFormat, dwStart);
	}

	/// <summary>
	/// Keeps the old digit count as the minimum width, so "scan009" becomes "scan010" and "scan999"
	/// becomes "scan1000". The new number is also returned through dwNumber.
	/// </summary>
	public void IncrementFileNameNumber(ref uint dwNumber)
	{
		string mstrPrefix = "";
		int nDigitFound = 0;
		GetBaseFileNamePrefix(ref mstrPrefix, ref nDigitFound, ref dwNumber);
		dwNumber++;
		string mstrFormat = "{0:";
		if (0 < nDigitFound)
		{
			int nIndex = 0;
			do
			{
				mstrFormat += "0";
				nIndex++;
			}
			while (nIndex < nDigitFound);
		}
		mstrFormat += "}";
		mstrFormat = mstrPrefix + mstrFormat;
		m_mstrBaseFileName = string.Format(mstrFormat, dwNumber);
	}

	/// <summary>
	/// Without bAllowOverflow, the sum wraps modulo 10 to the power of the digit count. For
	/// example, "scan998" plus 5 gives 1003, which is written as "scan003", or as "scan1003" when
	/// overflow is allowed. A negative increment is cast to uint and so subtracts through 32-bit
	/// wraparound before the modulo.
	/// </summary>
	public void IncrementFileNameNumberEx(int nIncrement, [MarshalAs(UnmanagedType.U1)] bool bAllowOverflow, ref uint dwNumber)
	{
		string mstrPrefix = "";
		int nDigitFound = 0;
		GetBaseFileNamePrefix(ref mstrPrefix, ref nDigitFound, ref dwNumber);
		uint dwModulo = 1u;
		if (0 < nDigitFound)
		{
			int nCount = nDigitFound;
			do
			{
				dwModulo *= 10;
				nCount--;
			}
			while (nCount > 0);
		}
		dwNumber += (uint)nIncrement;
		if (!bAllowOverflow)
		{
			dwNumber = dwNumber % dwModulo;
		}
		string mstrFormat = "{0:";
		int nIndex = 0;
		if (0 < nDigitFound)
		{
			do
			{
				mstrFormat += "0";
				nIndex++;
			}
			while (nIndex < nDigitFound);
		}
		mstrFormat += "}";
		mstrFormat = mstrPrefix + mstrFormat;
		m_mstrBaseFileName = string.Format(mstrFormat, dwNumber);
	}

	/// <summary>
	/// Returns true if the directory exists or was just created. Returns false if no directory is
	/// set or if creation throws.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public bool CreateDirectory()
	{
		if (string.IsNullOrEmpty(m_mstrBaseDirectory))
		{
			return false;
		}
		DirectoryInfo directoryInfo = new DirectoryInfo(m_mstrBaseDirectory);
		if (directoryInfo == null)
		{
			return false;
		}
		if (directoryInfo.Exists)
		{
			return true;
		}
		try
		{
			directoryInfo.Create();
		}
		catch (Exception)
		{
			return false;
		}
		return true;
	}

	public string Drive => m_mstrBaseDrive;

	public string Directory
	{
		get
		{
			return m_mstrBaseDirectory;
		}
		set
		{
			m_mstrBaseDirectory = value;
			// Refreshes the drive so that Drive and DriveExists follow the new directory.
			m_mstrBaseDrive = Path.GetPathRoot(value);
		}
	}

	public string NameFile
	{
		get
		{
			return m_mstrBaseFileName + m_mstrBaseExt;
		}
		// A value with no extension keeps the current one, so "frame2" turns "a.raw" into
		// "frame2.raw".
		set
		{
			m_mstrBaseFileName = Path.GetFileNameWithoutExtension(value);
			string extension = Path.GetExtension(value);
			if (!string.IsNullOrEmpty(extension))
			{
				m_mstrBaseExt = extension;
			}
		}
	}

	public string BaseFileName
	{
		get
		{
			return m_mstrBaseFileName;
		}
		set
		{
			m_mstrBaseFileName = Path.GetFileNameWithoutExtension(value);
		}
	}

	public string Extension
	{
		get
		{
			return m_mstrBaseExt;
		}
		set
		{
			// Stores ".raw" whether it is given "raw" or ".raw".
			if (!value.StartsWith("."))
			{
				m_mstrBaseExt = "." + value;
			}
			else
			{
				m_mstrBaseExt = value;
			}
		}
	}

	public string FullName
	{
		get
		{
			string path = m_mstrBaseFileName + m_mstrBaseExt;
			return Path.Combine(m_mstrBaseDirectory, path);
		}
		set
		{
			m_mstrBaseDrive = Path.GetPathRoot(value);
			m_mstrBaseDirectory = Path.GetDirectoryName(value);
			m_mstrBaseFileName = Path.GetFileNameWithoutExtension(value);
			m_mstrBaseExt = Path.GetExtension(value);
		}
	}

	public bool FileExists
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			FileInfo fileInfo = new FileInfo(FullName);
			if (fileInfo == null)
			{
				return false;
			}
			return fileInfo.Exists;
		}
	}

	public bool DirectoryExists
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			DirectoryInfo directoryInfo = new DirectoryInfo(m_mstrBaseDirectory);
			if (directoryInfo == null)
			{
				return false;
			}
			return directoryInfo.Exists;
		}
	}

	public bool DriveExists
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			DirectoryInfo directoryInfo = new DirectoryInfo(m_mstrBaseDrive);
			if (directoryInfo == null)
			{
				return false;
			}
			return directoryInfo.Exists;
		}
	}

	public bool IsFileReadable
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			// The open attempt is the test itself, so a missing file or denied access gives false.
			if (string.IsNullOrEmpty(FullName))
			{
				return false;
			}
			FileInfo fileInfo = new FileInfo(FullName);
			if (fileInfo == null)
			{
				return false;
			}
			bool flag = false;
			FileStream fileStream = null;
			try
			{
				fileStream = fileInfo.OpenRead();
				flag = fileStream.CanRead;
			}
			catch (Exception)
			{
				return false;
			}
			fileStream.Close();
			return flag;
		}
	}

	public bool IsFileWritable
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			if (string.IsNullOrEmpty(FullName))
			{
				return false;
			}
			FileInfo fileInfo = new FileInfo(FullName);
			if (fileInfo == null)
			{
				return false;
			}
			bool flag = false;
			FileStream fileStream = null;
			try
			{
				// FileInfo.OpenWrite uses FileMode.OpenOrCreate, so this check creates an empty
				// file when none exists.
				fileStream = fileInfo.OpenWrite();
				flag = fileStream.CanWrite;
			}
			catch (Exception)
			{
				return false;
			}
			fileStream.Close();
			return flag;
		}
	}
}
