using System;
using System.Collections;

using System.Runtime.CompilerServices;
using System.Security;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Versioning;


namespace CrtImplementationDetails
{
    /// <summary>
    /// This keeps a stack of cleanup handlers that run once when the application domain unloads or
    /// the process exits. The handlers run in reverse order of registration, because Stack
    /// enumerates from the top.
    /// </summary>
    internal class ModuleUninitializer : Stack
    {
        /// <summary>
        /// A single static lock guards the stack for registration and invocation, so handlers added
        /// during an unload wait until the callbacks finish.
        /// </summary>
        private static object @lock;
        internal static ModuleUninitializer _ModuleUninitializer;

        [SecurityCritical]
        static ModuleUninitializer()
        {
            @lock = new object();
            // The singleton is created in the static constructor, so the unload hooks are attached
            // the first time the type is touched.
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            // This marks a constrained execution region, so the callback loop is prepared ahead
            // and is less likely to fail from resource exhaustion during shutdown.
            RuntimeHelpers.PrepareConstrainedRegions();
            lock (@lock)
            {
                // Every handler is called in turn; an exception from one stops the rest.
                foreach (EventHandler callback in this)
                {
                    callback(source, arguments);
                }
            }
        }

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            RuntimeHelpers.PrepareConstrainedRegions();
            lock (@lock)
            {
                // The delegate is prepared at registration time so that invoking it at shutdown
                // does not need JIT compilation.
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler domainSingletonHandler = new EventHandler(SingletonDomainUnload);
            // The same handler is attached to both events, so in a process with one domain it may
            // run twice. Registered handlers must tolerate repeat calls.
            AppDomain.CurrentDomain.DomainUnload += domainSingletonHandler;
            AppDomain.CurrentDomain.ProcessExit += domainSingletonHandler;
        }
    }

    [global::System.Serializable]
    internal class ModuleLoadException : Exception
    {
        /// <summary>
        /// This message is used when a failure occurs while handling a failure during module load.
        /// </summary>
        public const string Nested = @"A nested exception occurred after the primary exception that caused the C++ module to fail to load.
";

        protected ModuleLoadException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }

        public ModuleLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public ModuleLoadException(string message) : base(message)
        {
        }
    }


    [global::System.Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        /// <summary>
        /// The layout is type and message, then the primary and nested exception texts. Missing
        /// inner or nested exceptions print as empty sections.
        /// </summary>
        private const string formatString = @"
{0}: {1}
--- Start of primary exception ---
{2}
--- End of primary exception ---

--- Start of nested exception ---
{3}
--- End of nested exception ---
";
        private Exception nestedException;

        protected ModuleLoadExceptionHandlerException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
         : base(info, context)
        {
            // The nested exception travels under the key "NestedException"; GetObjectData must
            // write the same key.
            this.NestedException =
              (Exception)info.GetValue("NestedException", typeof(Exception));
        }

        public ModuleLoadExceptionHandlerException(string message, Exception innerException,
 Exception nestedException) : base(message, innerException)
        {
            this.NestedException = nestedException;
        }

        public Exception NestedException { get { return nestedException; } set { nestedException = value; } }

        public override string ToString()
        {
            string innerStr = this.InnerException != null ?
          this.InnerException.ToString() : String.Empty;
            string nestedStr = this.NestedException != null ?
          this.NestedException.ToString() : String.Empty;
            return String.Format(ModuleLoadExceptionHandlerException.formatString,
          new object[] { this.GetType(), this.Message != null ? this.Message : string.Empty, innerStr, nestedStr });
        }

        [SecurityCritical]
        public override void GetObjectData(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
        {
            // The base class data is written first, so the serialization constructor's call to
            // base(info, context) finds it.
            base.GetObjectData(info, context);
            info.AddValue("NestedException", this.NestedException,
          typeof(Exception));
        }
    }
}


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
