using System;

namespace Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal
{
    /// <summary>
    /// Type of background value.
    /// </summary>
    public enum BackgroundType
    {
        /// <summary>Used to signal that the background value is not defined.</summary>
        Undefined = 0,

        /// <summary>Used to indicate that no background value exists.</summary>
        None = 1,

        /// <summary>Indicates a simple background value for soft background correction.</summary>
        Value = 2,

        /// <summary>Indicates that a background image is to be used as a background reference--a.k.a. hard
        /// background correction.</summary>
        File = 3
    };

    /// <summary>
    /// Determines the calibration file format.
    /// </summary>
    public enum CalFileFormat
    {
        /// <summary>Specifies binary format.</summary>
        Binary = 0,
        /// <summary>Specifies XML format.</summary>
        Xml = 1,
    }

    /// <summary>
    /// Determines the format of the pixel data.
    /// </summary>
    public enum DataType
    {
        /// <summary>Specifies the pixel data is signed 8-bit.</summary>
        Int8 = 0,
        /// <summary>Specifies the pixel data is unsigned 8-bit.</summary>
        UInt8,
        /// <summary>Specifies the pixel data is signed 16-bit.</summary>
        Int16,
        /// <summary>Specifies the pixel data is unsigned 16-bit.</summary>
        UInt16,
        /// <summary>Specifies the pixel data is signed 32-bit.</summary>
        Int32,
        /// <summary>Specifies the pixel data is unsigned 32-bit.</summary>
        UInt32,
        /// <summary>Specifies the pixel data is signed 64-bit.</summary>
        Int64,
        /// <summary>Specifies the pixel data is unsigned 64-bit.</summary>
        UInt64,
        /// <summary>Specifies the pixel data is 32-bit float.</summary>
        Flt32,
        /// <summary>Specifies the pixel data is 64-bit float.</summary>
        Flt64,
        /// <summary>Specifies the pixel data is 24-bit color.</summary>
        RGB24,
        /// <summary>Specifies the pixel data is 48-bit color.</summary>
        RGB48
    }

    /// <summary>
    /// Type of units of distance.
    /// </summary>
    public enum DistanceUnits
    {
        /// <summary>Indicates that the distance unit type is centimeters.</summary>
        Centimeters = 0,
        /// <summary>Indicates that the distance unit type is inches.</summary>
        Inches,
        /// <summary>Indicates that the distance unit type is feet.</summary>
        Feet,
    }

    /// <summary>
    /// Both fields are plain strings and default to null.
    /// </summary>
    public struct NameValuePair
    {
        /// <summary> Name field string.</summary>
        public String Name;

        /// <summary> Value field string.</summary>
        public String Value;
    }
        



    /// <summary>
    /// Indicates whether reflected radiance is supplied externally or determined by computation.
    /// </summary>
    public enum ReflectedRadianceType
    {
        /// <summary>None of emissivity, transmission, or reflected background will be applied.</summary>
        None,
        /// <summary>Static constant reflected background will be applied.</summary>
        Constant,
        /// <summary>Dynamic reflected background will be determined by computation, conversion equations
        /// to apply need to be set up too.</summary>
        Calculate,
    }

    /// <summary>
    /// Units of measure for an area value.
    /// </summary>
    public enum AreaUnits
    {
        /// <summary>Indicates that the area is in units of square centimeters.</summary>
        CentimetersSquared = 0,
        /// <summary>Indicates that the area is in units of centimeters diameter.</summary>
        CentimetersDiameter = 1,
        /// <summary>Indicates that the area is in units of centimeters on a side.</summary>
        CentimetersSide = 2,
        /// <summary>Indicates that the area is in units of square inches.</summary>
        InchesSquared = 3,
        /// <summary>Indicates that the area is in units of inches diameter.</summary>
        InchesDiameter = 4,
        /// <summary>Indicates that the area is in units of inches on a side.</summary>
        InchesSide = 5,
    }
}
