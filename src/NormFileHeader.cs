using System;

/// <summary>
/// This is the descriptive header of a NUC file. Width and height can be 0, so consumers must not
/// derive the pixel count from them alone.
/// </summary>
internal struct NormFileHeader
{
    public byte version;		// Version of norm file for future flexibility.
    public byte fileType;		// Type of norm file: direct, flatfield, characterization

    public UInt16 width;
    public UInt16 height;   		// Active dimensions of data (could be 0).
    /// <summary>
    /// The preset is expected to line up with the index into UserConverter's four NUC slots.
    /// </summary>
    public UInt16 preset;     		// Preset at which background was captured.

    public string irig;                 		// Date and time of IRIG certification.
    public byte calType;            		// Type of calibration file to use for constrained conversions.
    public byte normAlgorithm;      		// Algorithm used to home in on solution.
    public byte bpHandling;         		// Method used to remedy bad pixels.
    public UInt16 numAveraged;   		// Number of actual samples in file for diagnostic purposes only.
    public float bpTolerance;     		// Amount from baseline that a pixel must include to be considered bad

    public string originalName;  		// Name of image when file was created.
    public string averageFile;   		// Name of average file used as basis for bad pixel computation.
    public string previousFile;  		// Name of NUC file used as basis for bad pixel computation.
}
