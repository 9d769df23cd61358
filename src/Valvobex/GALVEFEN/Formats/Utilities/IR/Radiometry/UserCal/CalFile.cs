/*
 * Reads and writes radiometric user calibration data in two encodings: a sectioned little-endian
 * binary layout marked RCAL, and an XML document rooted at rcal. Callers get per-page
 * coefficients, lookup tables, backgrounds and ranges from it. Every load path ends in
 * Load(Stream), which checks bytes 4–7 for RCAL and otherwise rewinds and hands the stream to
 * LoadXml; the XElement and filename overloads only turn their input into a stream. Both loaders
 * fill the same private state: file-level response curves and settings in fields, and per-page
 * data in CalPage objects that own CalPoint and BackgroundFile entries. Save picks SaveBinary or
 * SaveXml, whose write order must match the read order of Load and LoadXml field for field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Text;
using System.Xml.Linq;

namespace Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal 
{
    public class CalFile
    {
        #region Private classes
        /// <summary>
        /// An extra response curve with its source name and enabled flag. It is a class so that
        /// Load can assign Responses[m].Data.x and Data.y in place through the list indexer; for a
        /// struct element the indexer returns a copy and such assignments do not compile.
        /// </summary>
        private class Response
        {
            // Fields
            public string Filename;// As String
            public bool Enabled;// As Boolean
            /// <summary>
            /// Filled by the binary loader in a section far after the one that sets Filename and
            /// Enabled, or by LoadXml from the element text. Until then both arrays are null.
            /// </summary>
            public CalFile.ResponseData Data;// As ResponseData

            /// <summary>
            /// The parameterless overload passes a null name and false; both loaders set Filename
            /// and Enabled afterwards from the file.
            /// </summary>
            public Response(string fname, bool enabled)
            {
                this.Filename = fname;
                this.Enabled = enabled;
            }

            public Response() : this(null, false)
            {
            }
        }

        /// <summary>
        /// One calibration measurement of a page. Enabled decides where the point lives in the
        /// binary layout: enabled points sit in the first point section and disabled ones in a
        /// later section. It is a class so Load can fill reflected fields and radiance of points
        /// already in the list.
        /// </summary>
        private class CalPoint
        {
            // Fields
            public double Temperature;
            public double Emissivity;
            public double Area;
            public double Distance;
            public double Measurement;
            /// <summary>
            /// Stored as a UInt32 in binary and as text through Module1's parse and format helpers
            /// in XML. For enabled points the binary layout keeps it, with the three Reflected
            /// doubles, in a section of its own after the page headers.
            /// </summary>
            public ReflectedRadianceType ReflectedRadianceType;
            public double ReflectedEmissivity;
            public double ReflectedTemperature;
            public double ReflectedRadiance;
            public bool Enabled;
            /// <summary>
            /// In binary this is not part of the point record: it comes from a later section, read
            /// per page for the enabled points and then the disabled ones. In XML it is the
            /// radiance attribute of calPoint.
            /// </summary>
            public double Radiance;
        }

        /// <summary>
        /// All calibration data of one page. In binary a page's fields are spread over several
        /// sections, so one CalPage is revisited by Load in passes and must stay at the same index
        /// in CalPages throughout.
        /// </summary>
        private class CalPage
        {
            // Fields
            public bool IsRadiance;// As Boolean
            public AreaUnits AreaUnits;// As AreaUnits
            public DistanceUnits DistanceUnits;// As DistanceUnits
            public double CheckCounts;// As Double
            public double CheckRadiance;// As Double
            /// <summary>
            /// The fitted forward order. GetCoefficients returns it, cast to int, with Coefficients
            /// when CoeffOverride is false; when CoeffOverride is true it returns OrderUsed and
            /// CoeffsUsed instead.
            /// </summary>
            public uint Order;// As UInt32
            /// <summary>
            /// The binary layout stores LookupEmissivity before LookupDelta; SaveBinary writes them
            /// in that order too, so the two lines must be changed together.
            /// </summary>
            public double LookupStart;// As Double
            public double LookupEnd;// As Double
            public double LookupDelta;// As Double
            public double LookupEmissivity;// As Double
            /// <summary>
            /// CheckTemperature is stored before CheckLookup in binary. In XML the four check
            /// values are attributes of the check element.
            /// </summary>
            public double CheckLookup;// As Double
            public double CheckTemperature;// As Double
            public uint TempOrder;// As UInt32
            /// <summary>
            /// Lookup table columns: Radiance and Temperature are parallel arrays of equal length.
            /// SaveBinary throws if the lengths differ. The binary layout stores all radiances as
            /// one block, followed by all temperatures.
            /// </summary>
            public double[] Radiance;// As Double()
            public double[] Temperature;// As Double()
            public double[] Coefficients;
            public double[] TempCoefficients;// As Double()
            public double CoefficientsR2;// As Double
            public double TempCoefficientsR2;// As Double
            public bool CoeffOverride;// As Boolean
            public Int32 OrderUsed;// As Integer
            public double[] CoeffsUsed;// As Double()
            /// <summary>
            /// Works like CoeffOverride for the temperature fit. It is stored with TempOrderUsed
            /// and TempCoeffsUsed in the same binary section, and as the valid attribute of
            /// tempCoeffsOverride in XML.
            /// </summary>
            public bool TempCoeffOverride;// As Boolean
            public Int32 TempOrderUsed;// As Integer
            public double[] TempCoeffsUsed;// As Double()
            /// <summary>
            /// Paired with TPFactValid. Both sit in the per-page override section in binary and in
            /// the tpfact element in XML.
            /// </summary>
            public double TPFact;// As Double
            public bool TPFactValid;// As Boolean
            /// <summary>
            /// Binary stores this as an Int32. XML stores it as text through
            /// Module1.ParseBackgroundType and BackgroundTypeToString. GetBackgroundType returns it
            /// unchanged.
            /// </summary>
            public BackgroundType BackgroundType;// As BackgroundType
            public double BackgroundValue;// As Double

            /// <summary>
            /// Created here so the loaders can Add without a null check. After a binary load all
            /// enabled points come before all disabled ones, because the file keeps the two kinds
            /// in separate sections.
            /// </summary>
            public List<CalFile.CalPoint> CalPoints = new List<CalPoint>();// As Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.CalFile.CalPoint
            /// <summary>
            /// GetBackgroundFile returns the first entry whose Width and Height match. Entries of
            /// equal size can coexist, but only the earliest of them can be retrieved that way.
            /// </summary>
            public List<CalFile.BackgroundFile> BackgroundFiles = new List<BackgroundFile>();// As Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.CalFile.BackgroundFile
            /// <summary>
            /// The range fields come from the binary section after the skipped marker, or from a
            /// range element nested inside calPage. GetCalRange hands out only the counts and
            /// temperature bounds.
            /// </summary>
            public bool AutoRange;// As Boolean
            public double RangeMinTemperature;// As Double
            public double RangeMaxTemperature;// As Double
            public double RangeMinRadiance;// As Double
            public double RangeMaxRadiance;// As Double
            public double RangeMinCounts;// As Double
            public double RangeMaxCounts;// As Double
            /// <summary>
            /// The binary loader replaces this with a fresh list. LoadXml adds to it when a tag
            /// element appears while this page is open.
            /// </summary>
            public List<NameValuePair> Tags = new List<NameValuePair>();// As Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal.NameValuePair()
        }

        /// <summary>
        /// A struct, so every entry is filled completely in a local before being added; the list
        /// keeps a copy. Background holds a typed array that matches DataType, for example short[]
        /// for Int16, with Width times Height elements after a successful load.
        /// </summary>
        private struct BackgroundFile
        {
            // Fields
            public uint Width;
            public uint Height;
            public uint XOffset;
            public uint YOffset;
            public DataType DataType;
            public Array Background;
        }

        /// <summary>
        /// Parallel x and y sample arrays. Both savers expect equal lengths, and SaveBinary throws
        /// otherwise. Since it is a struct held in fields, its arrays can be passed as out
        /// arguments and assigned in place.
        /// </summary>
        private struct ResponseData
        {
            // Fields
            public double[] x;// As Double()
            public double[] y;// As Double()
        }
        #endregion

        #region Private variables
        private string SpectralResponseFilename;// As String
        /// <summary>
        /// In XML the spectralResponse type attribute is "file" when this is true and "tophat"
        /// otherwise. On an XML load EnableTopHat becomes the opposite of this flag.
        /// </summary>
        private bool SpectralResponseEnabled;// As Boolean
        private ResponseData SpectralResponse;
        /// <summary>
        /// ModtranTotTrans and ModtranPthThrml share one x axis in both formats, and only the
        /// transmission x values are stored. LoadXml makes both structs point at the same x array;
        /// the binary loader fills two separate arrays with equal values.
        /// </summary>
        private string ModtranFilename;// As String
        private bool ModtranTotTransEnabled;// As Boolean
        private bool ModtranPthThrmlEnabled;// As Boolean
        private ResponseData ModtranTotTrans;
        private ResponseData ModtranPthThrml;
        /// <summary>
        /// The binary format writes these four values in every page header, but Load keeps only the
        /// copy from page 0 and reads past the rest.
        /// </summary>
        private bool EnableTopHat;// As Boolean
        private Double TopHatStart;
        private Double TopHatEnd;
        private Double TopHatDelta;
        private Double BandpassLow;
        private Double BandpassHigh;
        /// <summary>
        /// BandpassOverride and its BandpassLowUsed and BandpassHighUsed values travel together, in
        /// the binary section after the coefficients and in the bandpassOverride element.
        /// </summary>
        private bool BandpassOverride;// As Boolean
        private Double BandpassLowUsed;
        private Double BandpassHighUsed;
        /// <summary>
        /// The file-level range value, separate from the per-page range bounds. LoadXml tells the
        /// two apart by whether a calPage is open when a range element is read.
        /// </summary>
        private Double Range;
        private bool RangeValid;// As Boolean
        /// <summary>
        /// Vertical and horizontal field of view. Binary stores IVFOV before IHFOV; XML uses the
        /// vert and horz attributes.
        /// </summary>
        private Double IVFOV;
        private Double IHFOV;
        private bool FOVValid;// As Boolean
        /// <summary>
        /// In binary the names and flags are stored near the start, while the curve data comes far
        /// later, matched only by position. The order of this list therefore links the two
        /// sections.
        /// </summary>
        private List<Response> Responses;// As List(Of Response)
        private List<CalPage> CalPages;// As List(Of CalPage)
        /// <summary>
        /// File-level tags; each page keeps its own list in CalPage.Tags.
        /// </summary>
        private List<NameValuePair> Tags;// As NameValuePair()
        #endregion


      
        #region Public methods

        /// <summary>
        /// Each loading constructor calls Reset first so the lists exist before Load runs.
        /// Load(Stream) then resets again itself.
        /// </summary>
        public CalFile(XElement data) {
            this.Reset();
            this.Load(data);
        }

        public CalFile(Stream stream) {
            this.Reset();
            this.Load(stream);
        }
            
        public CalFile(string filename) {
            this.Reset();
            this.Load(filename);
        }

        /// <summary>
        /// Creates the three lists only. The response arrays and per-page arrays stay unset until a
        /// load or caller fills them.
        /// </summary>
        public CalFile() {
            this.Reset();
        }

        /// <summary>
        /// Replaces only the three lists. Scalar fields and the spectral and Modtran arrays keep
        /// earlier values until a load overwrites them, so an XML file that omits, for example, the
        /// fov element leaves the previous FOV in place.
        /// </summary>
        public void Reset() {
            this.Responses = new List<Response>();
            this.CalPages = new List<CalPage>();
            this.Tags = new List<NameValuePair>();
        }

        /// <summary>
        /// Serializes the element into memory and rereads it through Load(Stream), so an XElement
        /// passes the same format check as a file and then reaches LoadXml.
        /// </summary>
        public void Load(XElement data) {
            MemoryStream stream = new MemoryStream();
            {
                // With default settings the writer leaves the MemoryStream open, and closing the
                // writer flushes its buffered output into it. Without the Close the stream could
                // still be short or empty when it is read back.
                XmlWriter writer = null;
                try {
                    writer = XmlWriter.Create(stream);
                    data.WriteTo(writer);
                }
                finally {
                    if(writer != null) {
                        writer.Close();
                    }
                }
            }

            // Rewinds so the format check in Load(Stream) starts at byte 0.
            stream.Position = 0;
            this.Load(stream);
        }

        /// <summary>
        /// Opens an existing file, so a missing path throws before any parsing. The finally block
        /// closes the file whether or not parsing throws.
        /// </summary>
        public void Load(string filename) {
            Stream stream = new FileStream(filename, FileMode.Open);
            try {
                this.Load(stream);
            }
            finally {
                stream.Close();
            }
        }

        /// <summary>
        /// Needs a seekable stream: section ends are found by comparing Position with Length, and
        /// the XML fallback rewinds to 0. The BinaryReader is never closed here, so the stream
        /// stays with the caller.
        /// </summary>
        public void Load(Stream stream) {
            BinaryReader reader = new BinaryReader(stream);
            // The first eight bytes choose the format. Bytes 0–3 are not checked; only bytes 4–7
            // must read RCAL for the binary path.
            byte[] hdrdata = reader.ReadBytes(8);

            // Reset runs before parsing starts, so an exception part way through leaves the object
            // holding whatever sections were read up to that point.
            this.Reset();

            // On a stream shorter than eight bytes ReadBytes returns fewer bytes. Such input is
            // rejected outright and is not tried as XML.
            if(hdrdata != null && hdrdata.Length >= 8) {
                if(hdrdata[4] == 'R' && hdrdata[5] == 'C' && hdrdata[6] == 'A' && hdrdata[7] == 'L') {
                    // The header revision must be 0. Newer content is signalled not by this number
                    // but by further sections after the fixed ones, found by checking whether
                    // bytes remain.
                    ushort revision = reader.ReadUInt16();
                    if(revision > 0) {
                        throw new ApplicationException("Unsupported file version.");
                    }
                    // File-level header: spectral file name and flag, Modtran file name and two
                    // flags. Each flag is an Int32 in which any nonzero value means true.
                    this.SpectralResponseFilename = IOUtil.ReadArchiveString(reader);
                    this.SpectralResponseEnabled = (reader.ReadInt32() != 0);
                    this.ModtranFilename = IOUtil.ReadArchiveString(reader);
                    this.ModtranTotTransEnabled = (reader.ReadInt32() != 0);
                    this.ModtranPthThrmlEnabled = (reader.ReadInt32() != 0);

                    // Only names and enabled flags are read here. The curve data of each response
                    // follows much later, in the same order.
                    uint numResponses = reader.ReadUInt32();
                    while(numResponses > 0) {
                        Response newResponse = new Response();
                        newResponse.Filename = IOUtil.ReadArchiveString(reader);
                        newResponse.Enabled = (reader.ReadInt32() != 0);
                        this.Responses.Add(newResponse);
                        numResponses--;
                    }

                    // Page header section. Each page brings its units, the top-hat block, its
                    // enabled points, check values, fit orders and its lookup table.
                    uint numCalPages = reader.ReadUInt32();
                    uint i;
                    for(i = 0; i < numCalPages; i++) {
                        CalPage newCalPage = new CalPage();
                        newCalPage.IsRadiance = reader.ReadBoolean();
                        newCalPage.AreaUnits = (AreaUnits)reader.ReadInt32();
                        newCalPage.DistanceUnits = (DistanceUnits)reader.ReadInt32();
                        // The top-hat block repeats in every page header. Only page 0's copy is
                        // kept; the others are read and dropped so the reader stays aligned.
                        if(i == 0) {
                            this.EnableTopHat = (reader.ReadInt32() != 0);
                            this.TopHatStart = reader.ReadDouble();
                            this.TopHatEnd = reader.ReadDouble();
                            this.TopHatDelta = reader.ReadDouble();
                        }
                        else {
                            reader.ReadInt32();
                            reader.ReadDouble();
                            reader.ReadDouble();
                            reader.ReadDouble();
                        }
                        // Points in this section are the enabled ones. The boolean after each
                        // point record is read only to move past it.
                        uint numCalPoints = reader.ReadUInt32();
                        while(numCalPoints > 0) {
                            CalPoint newCalPoint = new CalPoint();
                            newCalPoint.Temperature = reader.ReadDouble();
                            newCalPoint.Emissivity = reader.ReadDouble();
                            newCalPoint.Area = reader.ReadDouble();
                            newCalPoint.Distance = reader.ReadDouble();
                            newCalPoint.Measurement = reader.ReadDouble();
                            reader.ReadBoolean();
                            newCalPoint.Enabled = true;
                            newCalPage.CalPoints.Add(newCalPoint);
                            numCalPoints--;
                        }
                        // The stored order puts LookupEmissivity before LookupDelta and
                        // CheckTemperature before CheckLookup, the same order SaveBinary writes.
                        newCalPage.CheckCounts = reader.ReadDouble();
                        newCalPage.CheckRadiance = reader.ReadDouble();
                        newCalPage.Order = reader.ReadUInt32();
                        newCalPage.LookupStart = reader.ReadDouble();
                        newCalPage.LookupEnd = reader.ReadDouble();
                        newCalPage.LookupEmissivity = reader.ReadDouble();
                        newCalPage.LookupDelta = reader.ReadDouble();
                        newCalPage.CheckTemperature = reader.ReadDouble();
                        newCalPage.CheckLookup = reader.ReadDouble();
                        newCalPage.TempOrder = reader.ReadUInt32();
                        uint numLookupValues = reader.ReadUInt32();
                        // Each lookup entry is a radiance double and a temperature double, 16
                        // bytes in all. The check stops a corrupt count from allocating huge
                        // arrays: 1000 entries, for example, need 16000 bytes still unread.
                        EnsureAvailable(stream, (ulong)numLookupValues * 16);
                        // For n = 0 the arrays are empty, as SaveBinary and GetLookup need.
                        newCalPage.Radiance = new double[numLookupValues];
                        newCalPage.Temperature = new double[numLookupValues];
                        // The radiances come as one block, followed by one block of temperatures,
                        // not as interleaved pairs.
                        if(numLookupValues != 0) {
                            uint j;
                            if(numLookupValues > 0) {
                                for(j = 0; j < numLookupValues; j++) {
                                    newCalPage.Radiance[j] = reader.ReadDouble();
                                }
                            }
                            if(numLookupValues > 0) {
                                for(j = 0; j < numLookupValues; j++) {
                                    newCalPage.Temperature[j] = reader.ReadDouble();
                                }
                            }
                        }
                        this.CalPages.Add(newCalPage);
                    }

                    // Each stage boundary throws if the stream has already ended. A binary file
                    // must therefore hold every section up to the optional ones at the end; the
                    // message names the revision whose content stops at that point.
                    if(stream.Position >= stream.Length) {
                        throw new ApplicationException("Revision 0 files not supported.");
                    }

                    uint p;
                    uint q;
                    // Reflected data for the enabled points just read: one record per point, in
                    // list order, made of a UInt32 type and three doubles, 28 bytes in all.
                    if(this.CalPages.Count > 0) {
                        for(p = 0; p < this.CalPages.Count; p++) {
                            for(q = 0; q < this.CalPages[(int)p].CalPoints.Count; q++) {
                                this.CalPages[(int)p].CalPoints[(int)q].ReflectedRadianceType = (ReflectedRadianceType)reader.ReadUInt32();
                                this.CalPages[(int)p].CalPoints[(int)q].ReflectedEmissivity = reader.ReadDouble();
                                this.CalPages[(int)p].CalPoints[(int)q].ReflectedTemperature = reader.ReadDouble();
                                this.CalPages[(int)p].CalPoints[(int)q].ReflectedRadiance = reader.ReadDouble();
                            }
                        }
                    }

                    if(stream.Position >= stream.Length) {
                        throw new ApplicationException("Revision 1 files not supported.");
                    }

                    // Disabled points, each stored with its reflected data inline. They are
                    // appended after the page's enabled points and marked Enabled = false, which
                    // later sections and the savers use to tell them apart.
                    uint pageIndex;
                    if(this.CalPages.Count > 0) {
                        for(pageIndex = 0; pageIndex < this.CalPages.Count; pageIndex++) {
                            uint numCalPoints = reader.ReadUInt32();
                            if(numCalPoints > 0) {
                                while(numCalPoints > 0) {
                                    CalPoint newCalPoint = new CalPoint();
                                    newCalPoint.Temperature = reader.ReadDouble();
                                    newCalPoint.Emissivity = reader.ReadDouble();
                                    newCalPoint.Area = reader.ReadDouble();
                                    newCalPoint.Distance = reader.ReadDouble();
                                    newCalPoint.Measurement = reader.ReadDouble();
                                    reader.ReadBoolean();
                                    newCalPoint.ReflectedRadianceType = (ReflectedRadianceType)reader.ReadUInt32();
                                    newCalPoint.ReflectedEmissivity = reader.ReadDouble();
                                    newCalPoint.ReflectedTemperature = reader.ReadDouble();
                                    newCalPoint.ReflectedRadiance = reader.ReadDouble();
                                    newCalPoint.Enabled = false;
                                    this.CalPages[(int)pageIndex].CalPoints.Add(newCalPoint);
                                    numCalPoints--;
                                }
                            }
                        }
                    }

                    if(stream.Position >= stream.Length) {
                        throw new ApplicationException("Revision 2 files not supported.");
                    }

                    // Spectral response curve: a count, then all x values, then all y values.
                    uint SpectralResponseLength = reader.ReadUInt32();
                    // n entries of x and y doubles take 16 bytes each. With n = 0 both arrays
                    // become empty.
                    EnsureAvailable(stream, (ulong)SpectralResponseLength * 16);
                    this.SpectralResponse.x = new double[SpectralResponseLength];
                    this.SpectralResponse.y = new double[SpectralResponseLength];

                    uint m;
                    if(SpectralResponseLength > 0) {
                        for(m = 0; m < SpectralResponseLength; m++) {
                            this.SpectralResponse.x[(int)m] = reader.ReadDouble();
                        }
                    }
                    if(SpectralResponseLength > 0) {
                        for(m = 0; m < SpectralResponseLength; m++) {
                            this.SpectralResponse.y[(int)m] = reader.ReadDouble();
                        }
                    }

                    // One shared x axis and two y columns, so 24 bytes per entry: 50 entries, for
                    // example, need 1200 bytes. Each x value is stored into both structs, so each
                    // gets its own array with the same contents.
                    uint ModtranLength = reader.ReadUInt32();
                    EnsureAvailable(stream, (ulong)ModtranLength * 24);
                    this.ModtranTotTrans.x = new double[ModtranLength];
                    this.ModtranTotTrans.y = new double[ModtranLength];
                    this.ModtranPthThrml.x = new double[ModtranLength];
                    this.ModtranPthThrml.y = new double[ModtranLength];
                    if(ModtranLength > 0) {
                        for(m = 0; m < ModtranLength; m++) {
                            double x = reader.ReadDouble();
                            this.ModtranPthThrml.x[(int)m] = x;
                            this.ModtranTotTrans.x[(int)m] = x;
                        }
                    }
                    if(ModtranLength > 0) {
                        for(m = 0; m < ModtranLength; m++) {
                            this.ModtranTotTrans.y[(int)m] = reader.ReadDouble();
                        }
                    }
                    if(ModtranLength > 0) {
                        for(m = 0; m < ModtranLength; m++) {
                            this.ModtranPthThrml.y[(int)m] = reader.ReadDouble();
                        }
                    }

                    // File-level bandpass bounds sit between the Modtran data and the extra
                    // response curves.
                    this.BandpassLow = reader.ReadDouble();
                    this.BandpassHigh = reader.ReadDouble();

                    // Curve data for each response named in the header section, matched by
                    // position. The number of blocks equals the Responses.Count read earlier, not
                    // a count stored here.
                    if(this.Responses.Count > 0) {
                        for(m = 0; m < this.Responses.Count; m++) {
                            uint AdditionalResponseLength = reader.ReadUInt32();
                            EnsureAvailable(stream, (ulong)AdditionalResponseLength * 16);
                            this.Responses[(int)m].Data.x = new double[AdditionalResponseLength];
                            this.Responses[(int)m].Data.y = new double[AdditionalResponseLength];

                            uint k;
                            if(AdditionalResponseLength > 0) {
                                for(k = 0; k < AdditionalResponseLength; k++) {
                                    this.Responses[(int)m].Data.x[(int)k] = reader.ReadDouble();
                                }
                            }
                            if(AdditionalResponseLength > 0) {
                                for(k = 0; k < AdditionalResponseLength; k++) {
                                    this.Responses[(int)m].Data.y[(int)k] = reader.ReadDouble();
                                }
                            }
                        }
                    }

                    uint n;
                    uint o;
                    uint count;
                    // Per page, the radiances of the enabled points come first, then those of the
                    // disabled points. The enabled points already sit before the disabled ones in
                    // CalPoints, so the two loops read all radiances in list order.
                    if(this.CalPages.Count > 0) {
                        for(pageIndex = 0; pageIndex < this.CalPages.Count; pageIndex++) {
                            if((uint)this.CalPages[(int)pageIndex].CalPoints.Count > 0) {
                                for(o = 0; o < this.CalPages[(int)pageIndex].CalPoints.Count; o++) {
                                    if(this.CalPages[(int)pageIndex].CalPoints[(int)o].Enabled) {
                                        this.CalPages[(int)pageIndex].CalPoints[(int)o].Radiance = reader.ReadDouble();
                                    }
                                }
                            }

                            if((uint)this.CalPages[(int)pageIndex].CalPoints.Count > 0) {
                                for(o = 0; o < this.CalPages[(int)pageIndex].CalPoints.Count; o++) {
                                    if(this.CalPages[(int)pageIndex].CalPoints[(int)o].Enabled == false) {
                                        this.CalPages[(int)pageIndex].CalPoints[(int)o].Radiance = reader.ReadDouble();
                                    }
                                }
                            }

                            // Forward coefficients with a count prefix and an R2 double, then the
                            // temperature coefficients in the same shape. Each count is checked
                            // against 8 bytes per value before the array is allocated.
                            uint numCoefficients = reader.ReadUInt32();
                            EnsureAvailable(stream, (ulong)numCoefficients * 8);
                            this.CalPages[(int)pageIndex].Coefficients = new double[numCoefficients];

                            if(numCoefficients > 0) {
                                for(o = 0; o < numCoefficients; o++) {
                                    this.CalPages[(int)pageIndex].Coefficients[(int)o] = reader.ReadDouble();
                                }
                            }
                            this.CalPages[(int)pageIndex].CoefficientsR2 = reader.ReadDouble();
                            count = reader.ReadUInt32();
                            EnsureAvailable(stream, (ulong)count * 8);
                            this.CalPages[(int)pageIndex].TempCoefficients = new double[count];

                            if(count > 0) {
                                for(n = 0; n < count; n++) {
                                    this.CalPages[(int)pageIndex].TempCoefficients[(int)n] = reader.ReadDouble();
                                }
                            }
                            this.CalPages[(int)pageIndex].TempCoefficientsR2 = reader.ReadDouble();
                        }
                    }


                    if(stream.Position >= stream.Length) {
                        throw new ApplicationException("Revision 3 files not supported.");
                    }

                    // File-level override and geometry values: the bandpass override with its
                    // bounds, the range with its validity, then the vertical and horizontal field
                    // of view with their validity.
                    this.BandpassOverride = reader.ReadBoolean();
                    this.BandpassLowUsed = reader.ReadDouble();
                    this.BandpassHighUsed = reader.ReadDouble();
                    this.Range = reader.ReadDouble();
                    this.RangeValid = reader.ReadBoolean();
                    this.IVFOV = reader.ReadDouble();
                    this.IHFOV = reader.ReadDouble();
                    this.FOVValid = reader.ReadBoolean();

                    // Per page: the coefficient override set, the temperature override set, TPFact
                    // with its flag, the background type and value, and a trailing UInt32 that is
                    // read and dropped; SaveBinary writes 0 there.
                    if(this.CalPages.Count > 0) {
                        for(pageIndex = 0; pageIndex < this.CalPages.Count; pageIndex++) {
                            this.CalPages[(int)pageIndex].CoeffOverride = reader.ReadBoolean();
                            this.CalPages[(int)pageIndex].OrderUsed = reader.ReadInt32();
                            uint numCoefficients = reader.ReadUInt32();
                            EnsureAvailable(stream, (ulong)numCoefficients * 8);
                            this.CalPages[(int)pageIndex].CoeffsUsed = new double[numCoefficients];
                            if(numCoefficients > 0) {
                                for(o = 0; o < numCoefficients; o++) {
                                    this.CalPages[(int)pageIndex].CoeffsUsed[(int)o] = reader.ReadDouble();
                                }
                            }
                            this.CalPages[(int)pageIndex].TempCoeffOverride = reader.ReadBoolean();
                            this.CalPages[(int)pageIndex].TempOrderUsed = reader.ReadInt32();
                            count = reader.ReadUInt32();
                            EnsureAvailable(stream, (ulong)count * 8);
                            this.CalPages[(int)pageIndex].TempCoeffsUsed = new double[count];
                            if(count > 0) {
                                for(n = 0; n < count; n++) {
                                    this.CalPages[(int)pageIndex].TempCoeffsUsed[(int)n] = reader.ReadDouble();
                                }
                            }
                            this.CalPages[(int)pageIndex].TPFact = reader.ReadDouble();
                            this.CalPages[(int)pageIndex].TPFactValid = reader.ReadBoolean();
                            this.CalPages[(int)pageIndex].BackgroundType = (BackgroundType)reader.ReadInt32();
                            this.CalPages[(int)pageIndex].BackgroundValue = reader.ReadDouble();
                            reader.ReadUInt32();
                        }
                    }

                    if(stream.Position >= stream.Length) {
                        throw new ApplicationException("Revision 4 files not supported.");
                    }

                    // Tags section: file-level pairs first, then one counted list per page.
                    // Strings use the format IOUtil.ReadTimString reads, not the archive-string
                    // format used for file names.
                    this.Tags = new List<NameValuePair>();
                    count = reader.ReadUInt32();
                    if(count > 0) {
                        while(count > 0) {
                            NameValuePair nvpair = new NameValuePair();
                            nvpair.Name = IOUtil.ReadTimString(reader);
                            nvpair.Value = IOUtil.ReadTimString(reader);
                            this.Tags.Add(nvpair);
                            count--;
                        }
                    }

                    if(this.CalPages.Count > 0) {
                        for(p = 0; p < this.CalPages.Count; p++) {
                            this.CalPages[(int)p].Tags = new List<NameValuePair>();
                            count = reader.ReadUInt32();
                            if(count > 0) {
                                while(count > 0) {
                                    NameValuePair nvpair = new NameValuePair();
                                    nvpair.Name = IOUtil.ReadTimString(reader);
                                    nvpair.Value = IOUtil.ReadTimString(reader);
                                    this.CalPages[(int)p].Tags.Add(nvpair);
                                    count--;
                                }
                            }
                        }
                    }

                    if(stream.Position >= stream.Length) {
                        throw new ApplicationException("Revision 5 files not supported.");
                    }

                    // A UInt32 marker is skipped here; SaveBinary writes 8. The per-page range
                    // values follow only if bytes remain after it.
                    reader.ReadUInt32();
                    if(stream.Position < stream.Length) {
                        if(this.CalPages.Count > 0) {
                            for(p = 0; p < this.CalPages.Count; p++) {
                                this.CalPages[(int)p].AutoRange = reader.ReadBoolean();
                                this.CalPages[(int)p].RangeMinCounts = reader.ReadDouble();
                                this.CalPages[(int)p].RangeMaxCounts = reader.ReadDouble();
                                this.CalPages[(int)p].RangeMinRadiance = reader.ReadDouble();
                                this.CalPages[(int)p].RangeMaxRadiance = reader.ReadDouble();
                                this.CalPages[(int)p].RangeMinTemperature = reader.ReadDouble();
                                this.CalPages[(int)p].RangeMaxTemperature = reader.ReadDouble();
                            }
                        }
                    }

                    // Background files are optional: a stream that ends after the ranges loads
                    // without error.
                    if(stream.Position >= stream.Length) {
                        return;
                    }

                    uint BackgroundWidth;
                    uint BackgroundHeight;
                    uint ActualBackgroundSize;
                    int dataType;

                    // For each page, a count of background entries. Each entry holds offsets,
                    // width and height, a one-byte DataType, a UInt32 that is skipped, the payload
                    // length in bytes, then the payload.
                    if(this.CalPages.Count > 0) {
                        for(i = 0; i < this.CalPages.Count; i++) {
                            count = reader.ReadUInt32();
                            if(count > 0) {
                                while(count > 0) {
                                    BackgroundFile newBackgroundFile = new BackgroundFile();
                                    newBackgroundFile.XOffset = reader.ReadUInt32();
                                    newBackgroundFile.YOffset = reader.ReadUInt32();
                                    newBackgroundFile.Width = reader.ReadUInt32();
                                    newBackgroundFile.Height = reader.ReadUInt32();

                                    dataType = reader.ReadByte();
                                    newBackgroundFile.DataType = (DataType)dataType;
                                    reader.ReadUInt32();
                                    ActualBackgroundSize = reader.ReadUInt32();
                                    // The stated payload length must fit in the remaining bytes
                                    // before any array is allocated.
                                    EnsureAvailable(stream, ActualBackgroundSize);
                                    BackgroundHeight = newBackgroundFile.Height;
                                    BackgroundWidth = newBackgroundFile.Width;

                                    // Each case checks the stated length against width times
                                    // height times element size, computed in ulong, then reads the
                                    // values one by one into a typed array. Example: Int16 at 320
                                    // by 240 must state 153600 bytes. A DataType with no case
                                    // leaves Background null, and the entry is still added.
                                    switch((DataType)dataType) {
                                        case DataType.Int8:
                                            if((ulong)BackgroundHeight * BackgroundWidth != ActualBackgroundSize) {
                                                throw new ApplicationException("Corrupt background file detected.");
                                            }
                                            newBackgroundFile.Background = new SByte[(int)(BackgroundHeight * BackgroundWidth)];
                                            for(o = 0; o < BackgroundHeight * BackgroundWidth; o++) {
                                                newBackgroundFile.Background.SetValue(reader.ReadSByte(), o);
                                            }
                                            break;
                                        case DataType.UInt8:
                                            if((ulong)BackgroundHeight * BackgroundWidth != ActualBackgroundSize) {
                                                throw new ApplicationException("Corrupt background file detected.");
                                            }
                                            newBackgroundFile.Background = new byte[(int)(BackgroundHeight * BackgroundWidth)];
                                            for(o = 0; o < BackgroundHeight * BackgroundWidth; o++) {
                                                newBackgroundFile.Background.SetValue(reader.ReadByte(), o);
                                            }
                                            break;
                                        case DataType.Int16:
                                            if((ulong)BackgroundHeight * BackgroundWidth * 2 != ActualBackgroundSize) {
                                                throw new ApplicationException("Corrupt background file detected.");
                                            }
                                            newBackgroundFile.Background = new short[(int)(BackgroundHeight * BackgroundWidth)];
                                            for(o = 0; o < BackgroundHeight * BackgroundWidth; o++) {
                                                newBackgroundFile.Background.SetValue(reader.ReadInt16(), o);
                                            }
                                            break;
                                        case DataType.UInt16:
                                            if((ulong)BackgroundHeight * BackgroundWidth * 2 != ActualBackgroundSize) {
                                                throw new ApplicationException("Corrupt background file detected.");
                                            }
                                            newBackgroundFile.Background = new UInt16[(int)(BackgroundHeight * BackgroundWidth)];
                                            for(o = 0; o < BackgroundHeight * BackgroundWidth; o++) {
                                                newBackgroundFile.Background.SetValue(reader.ReadUInt16(), o);
                                            }
                                            break;
                                        case DataType.Int32:
                                            if((ulong)BackgroundHeight * BackgroundWidth * 4 != ActualBackgroundSize) {
                                                throw new ApplicationException("Corrupt background file detected.");
                                            }
                                            newBackgroundFile.Background = new int[(int)(BackgroundHeight * BackgroundWidth)];
                                            for(o = 0; o < BackgroundHeight * BackgroundWidth; o++) {
                                                newBackgroundFile.Background.SetValue(reader.ReadInt32(), o);
                                            }
                                            break;
                                        case DataType.UInt32:
                                            if((ulong)BackgroundHeight * BackgroundWidth * 4 != ActualBackgroundSize) {
                                                throw new ApplicationException("Corrupt background file detected.");
                                            }
                                            newBackgroundFile.Background = new UInt32[(int)(BackgroundHeight * BackgroundWidth)];
                                            for(o = 0; o < BackgroundHeight * BackgroundWidth; o++) {
                                                newBackgroundFile.Background.SetValue(reader.ReadUInt32(), o);
                                            }
                                            break;
                                        case DataType.Int64:
                                            if((ulong)BackgroundHeight * BackgroundWidth * 8 != ActualBackgroundSize) {
                                                throw new ApplicationException("Corrupt background file detected.");
                                            }
                                            newBackgroundFile.Background = new Int64[(int)(BackgroundHeight * BackgroundWidth)];
                                            for(o = 0; o < BackgroundHeight * BackgroundWidth; o++) {
                                                newBackgroundFile.Background.SetValue(reader.ReadInt64(), o);
                                            }
                                            break;
                                        case DataType.UInt64:
                                            if((ulong)BackgroundHeight * BackgroundWidth * 8 != ActualBackgroundSize) {
                                                throw new ApplicationException("Corrupt background file detected.");
                                            }
                                            newBackgroundFile.Background = new UInt64[(int)(BackgroundHeight * BackgroundWidth)];
                                            for(o = 0; o < BackgroundHeight * BackgroundWidth; o++) {
                                                newBackgroundFile.Background.SetValue(reader.ReadUInt64(), o);
                                            }
                                            break;
                                        case DataType.Flt32:
                                            if((ulong)BackgroundHeight * BackgroundWidth * 4 != ActualBackgroundSize) {
                                                throw new ApplicationException("Corrupt background file detected.");
                                            }
                                            newBackgroundFile.Background = new Single[(int)(BackgroundHeight * BackgroundWidth)];
                                            for(o = 0; o < BackgroundHeight * BackgroundWidth; o++) {
                                                newBackgroundFile.Background.SetValue(reader.ReadSingle(), o);
                                            }
                                            break;
                                        case DataType.Flt64:
                                            if((ulong)BackgroundHeight * BackgroundWidth * 8 != ActualBackgroundSize) {
                                                throw new ApplicationException("Corrupt background file detected.");
                                            }
                                            newBackgroundFile.Background = new double[(int)(BackgroundHeight * BackgroundWidth)];
                                            for(o = 0; o < BackgroundHeight * BackgroundWidth; o++) {
                                                newBackgroundFile.Background.SetValue(reader.ReadDouble(), o);
                                            }
                                            break;
                                        // RGB background types are rejected, and the whole load
                                        // fails.
                                        case DataType.RGB24:
                                        case DataType.RGB48:
                                            throw new ApplicationException("RGB background files not supported.");
                                    }
                                    this.CalPages[(int)i].BackgroundFiles.Add(newBackgroundFile);
                                    count--;
                                }
                            }
                        }
                    }
                }
                else {
                    stream.Position = 0;
                    this.LoadXml(stream);
                }
            }
            else {
                throw new ApplicationException("Unsupported Cal file type");
            }
        }

        // Saves the cal file to XML.
        // Returns: XML data that contains cal file data.
        public XElement Save() {
            // Writes XML into memory, rewinds, and parses it back into an XElement. SaveXml
            // flushes but does not close its writer, so the MemoryStream can still be read.
            MemoryStream stream = new MemoryStream();
            this.SaveXml(stream);
            stream.Position = 0;
            return XElement.Load(new StreamReader(stream));
        }

        /// <summary>
        /// FileMode.Create replaces an existing file. The stream is closed in finally even if
        /// saving throws.
        /// </summary>
        public void Save(string filename, CalFileFormat format) {
            Stream stream = new FileStream(filename, FileMode.Create);
            try {
                Save(stream, format);
            }
            finally {
                stream.Close();
            }
        }

        // Saves the cal file to a stream.
        // Parameters:
        //      stream  Destination stream
        public void Save(Stream stream, CalFileFormat format) {
            // Any format value other than Xml or Binary throws.
            switch(format) {
                case CalFileFormat.Xml:
                    this.SaveXml(stream);
                    break;
                case CalFileFormat.Binary:
                    this.SaveBinary(stream);
                    break;
                default:
                    throw new ApplicationException("invalid format");
            }
        }


        /// <summary>
        /// Page indexes are bytes, so the page members of this class can address only pages 0 to
        /// 255.
        /// </summary>
        public bool PageExists(Byte page) {
            return ((uint)this.CalPages.Count > page);
        }

        public int PageCount {
            // Reset sets CalPages in every constructor shown, so the null branch only returns 0
            // for a list that is never set.
            get { if(this.CalPages == null) return 0; else return CalPages.Count; }
        }

        /// <summary>
        /// Returns the override set when CoeffOverride is true, otherwise the fitted Order and
        /// Coefficients. The arrays are handed out by reference, so a caller that changes them
        /// changes this object. A page past the end makes the List indexer throw.
        /// </summary>
        public void GetCoefficients(Byte page, out int order, out double[] coeffs) {
            if(this.CalPages[(int)page].CoeffOverride) {
                order = this.CalPages[(int)page].OrderUsed;
                coeffs = this.CalPages[(int)page].CoeffsUsed;
            }
            else {
                order = (int)this.CalPages[(int)page].Order;
                coeffs = this.CalPages[(int)page].Coefficients;
            }
        }

        /// <summary>
        /// Hands out the page's lookup arrays by reference. After a binary load of a page without
        /// entries both arrays are empty, not null.
        /// </summary>
        public void GetLookup(Byte page, out double[] radiance, out double[] temperature) {
            radiance = this.CalPages[(int)page].Radiance;
            temperature = this.CalPages[(int)page].Temperature;
        }

        /// <summary>
        /// Builds a fit in the opposite direction to the forward calibration. For each enabled
        /// point it takes the stored Measurement, evaluates the forward coefficients at it with
        /// Module1.EvaluateCalibration, then fits the measurements against the evaluated values
        /// with Module1.FitPolynomial. Disabled points are skipped.
        /// </summary>
        public void GetReverseCoefficients(Byte page, out int order, out double[] coeffs) {
            int i; //Index
            // Coefficients for the forward fit (ie pixelValue to radiance).
            double[] fwdCoeffs = null; //Double()
            int fwdOrder; //Integer
            int j; //Index
            // Count up the number of enables cal points so that we can allocate storage
            // for the requisite number of variables.
            int numPoints = 0; //Integer
            int pointIndex = 0;
            double[] reverseRadianceArray; //Double()
            double[] reverseTemperatureArray; //Double()
            double tempVal;// As Double
            int trueOrder;// As Integer

            // Uses whichever coefficient set GetCoefficients selects, so a page override also
            // changes the reverse fit.
            this.GetCoefficients(page, out fwdOrder, out fwdCoeffs);

            for(j = 0; j < this.CalPages[(int)page].CalPoints.Count; j++) {
                if(this.CalPages[(int)page].CalPoints[(int)j].Enabled) {
                    numPoints += 1;
                }
            }

            reverseRadianceArray = new double[numPoints];
            reverseTemperatureArray = new double[numPoints];
            // Calculate the points for the reverse fit.
            for(i = 0; i < this.CalPages[(int)page].CalPoints.Count; i++) {
                if(this.CalPages[(int)page].CalPoints[(int)i].Enabled) {
                    // Each enabled point gives the pair (evaluated value, measurement) at the same
                    // index, so the two arrays stay aligned and pointIndex ends equal to
                    // numPoints.
                    tempVal = this.CalPages[(int)page].CalPoints[(int)i].Measurement;
                    reverseTemperatureArray[pointIndex] = tempVal;
                    reverseRadianceArray[pointIndex] = Module1.EvaluateCalibration(reverseTemperatureArray[pointIndex], fwdCoeffs, fwdOrder, 0, 1);
                    pointIndex += 1;
                }
            }

            // The reported order is the forward order, or 1 when that is negative. Example:
            // forward order 3 gives 3; forward order -1 gives 1.
            if(fwdOrder >= 0) {
                trueOrder = fwdOrder;
            }
            else {
                trueOrder = 1;
            }
            order = trueOrder;

            // A false return from the fit becomes an exception, so callers never receive order and
            // coeffs from a failed fit.
            if(!Module1.FitPolynomial(reverseRadianceArray, reverseTemperatureArray, trueOrder, out coeffs)) {
                throw new ApplicationException("Fit failed.");
            }
        }

        public BackgroundType GetBackgroundType(Byte page) {
            return this.CalPages[(int)page].BackgroundType;
        }

        /// <summary>
        /// Linear search for the first background whose Width and Height equal the requested size.
        /// Offsets and DataType are ignored, null means no match, and the typed array is returned
        /// by reference.
        /// </summary>
        public Array GetBackgroundFile(Byte page, uint width, uint height) {
            uint i = 0;
            if((uint)this.CalPages[(int)page].BackgroundFiles.Count > 0) {
                do {
                    if(this.CalPages[(int)page].BackgroundFiles[(int)i].Width == width && this.CalPages[(int)page].BackgroundFiles[(int)i].Height == height) {
                        return this.CalPages[(int)page].BackgroundFiles[(int)i].Background;
                    }
                    i += 1;
                } while(i < (uint)this.CalPages[(int)page].BackgroundFiles.Count);
            }
            return null;
        }

        public double GetBackgroundValue(Byte page) {
            return this.CalPages[(int)page].BackgroundValue;
        }

        /// <summary>
        /// Unlike the other page getters, a page past the end returns null instead of throwing. The
        /// radiance bounds and AutoRange are not passed to CalRange.
        /// </summary>
        public CalRange GetCalRange(Byte page) {
            if((uint)this.CalPages.Count <= page) {
                return null;
            }
            return new CalRange(this.CalPages[(int)page].RangeMinCounts, this.CalPages[(int)page].RangeMaxCounts, this.CalPages[(int)page].RangeMinTemperature, this.CalPages[(int)page].RangeMaxTemperature);
        }
        #endregion


        #region Internal methods

        /// <summary>
        /// Throws when fewer than byteCount bytes remain. Math.Max keeps the remainder at zero if
        /// Position is past Length, so the cast to ulong cannot wrap. Example: Length 100 and
        /// Position 90 make byteCount 16 throw, while 10 passes.
        /// </summary>
        private static void EnsureAvailable(Stream stream, ulong byteCount) {
            if(byteCount > (ulong)Math.Max(0L, stream.Length - stream.Position)) {
                throw new ApplicationException("Corrupt cal file detected.");
            }
        }

        /// <summary>
        /// Reads the document in one forward pass. Each known element name is handled wherever it
        /// appears, and curCalPage tracks the calPage open at that moment. Other elements,
        /// including the container elements SaveXml writes around lists, are ignored, but their
        /// children are still visited.
        /// </summary>
        private void LoadXml(Stream stream) {
            XmlReader reader;
            reader = XmlReader.Create(stream);
            // The root element must be rcal; any other root throws.
            if(reader.MoveToContent() == XmlNodeType.Element && reader.Name.Equals("rcal")) {
                uint revision;
                CalFile.CalPage curCalPage = null;// As CalPage //Current CalPage
                // The revision attribute must be present and numeric, or uint.Parse throws.
                revision = uint.Parse(reader["revision"], CultureInfo.InvariantCulture);
                while(reader.Read()) {
                    if(reader.NodeType == XmlNodeType.Element && reader.Name.Equals("bandpass")) {
                        this.BandpassLow = double.Parse(reader["low"], CultureInfo.InvariantCulture);
                        this.BandpassHigh = double.Parse(reader["high"], CultureInfo.InvariantCulture);
                    }
                    else if(reader.NodeType == XmlNodeType.Element && reader.Name.Equals("bandpassOverride")) {
                        this.BandpassLowUsed = double.Parse(reader["low"], CultureInfo.InvariantCulture);
                        this.BandpassHighUsed = double.Parse(reader["high"], CultureInfo.InvariantCulture);
                        this.BandpassOverride = bool.Parse(reader["valid"]);
                    }
                    else if(reader.NodeType == XmlNodeType.Element && reader.Name.Equals("range")) {
                        // A range outside any calPage holds the file-level Range. Inside a page it
                        // holds that page's auto flag and its count, radiance and temperature
                        // bounds.
                        if(curCalPage is null) {
                            this.Range = double.Parse(reader["value"], CultureInfo.InvariantCulture);
                            this.RangeValid = bool.Parse(reader["valid"]);
                        }
                        else {
                            curCalPage.AutoRange = bool.Parse(reader["auto"]);
                            curCalPage.RangeMinCounts = double.Parse(reader["minCounts"], CultureInfo.InvariantCulture);
                            curCalPage.RangeMaxCounts = double.Parse(reader["maxCounts"], CultureInfo.InvariantCulture);
                            curCalPage.RangeMinRadiance = double.Parse(reader["minRadiance"], CultureInfo.InvariantCulture);
                            curCalPage.RangeMaxRadiance = double.Parse(reader["maxRadiance"], CultureInfo.InvariantCulture);
                            curCalPage.RangeMinTemperature = double.Parse(reader["minTemperature"], CultureInfo.InvariantCulture);
                            curCalPage.RangeMaxTemperature = double.Parse(reader["maxTemperature"], CultureInfo.InvariantCulture);
                        }
                    }
                    else if(reader.NodeType == XmlNodeType.Element && reader.Name.Equals("fov")) {
                        this.IHFOV = double.Parse(reader["horz"], CultureInfo.InvariantCulture);
                        this.IVFOV = double.Parse(reader["vert"], CultureInfo.InvariantCulture);
                        this.FOVValid = bool.Parse(reader["valid"]);
                    }
                    else if(reader.NodeType == XmlNodeType.Element && reader.Name.Equals("spectralResponse")) {
                        this.SpectralResponseFilename = reader["file"];
                        this.TopHatStart = double.Parse(reader["start"], CultureInfo.InvariantCulture);
                        this.TopHatEnd = double.Parse(reader["end"], CultureInfo.InvariantCulture);
                        this.TopHatDelta = double.Parse(reader["delta"], CultureInfo.InvariantCulture);
                        byte byteResult;
                        // Only the exact text "file" selects the file-based response. Any other
                        // type value enables the top hat, so exactly one of the two flags ends up
                        // true.
                        byteResult = (reader["type"].Equals("file")) ? (byte)1 : (byte)0;
                        bool byteFile = byteResult != 0;
                        this.SpectralResponseEnabled = byteFile;
                        int byteTopHat = byteResult == 0 ? 1 : 0;
                        this.EnableTopHat = byteTopHat != 0;
                        // ReadString takes the element's text, which holds the curve samples, and
                        // moves the reader on.
                        Module1.ParseXY(reader.ReadString(), out this.SpectralResponse.x, out this.SpectralResponse.y);
                    }
                    else if(reader.NodeType == XmlNodeType.Element && reader.Name.Equals("modtran")) {
                        this.ModtranFilename = reader["file"];
                        this.ModtranTotTransEnabled = bool.Parse(reader["totTransEnabled"]);
                        this.ModtranPthThrmlEnabled = bool.Parse(reader["pathThrmlEnabled"]);
                        Module1.ParseXYY(reader.ReadString(), out this.ModtranTotTrans.x, out this.ModtranTotTrans.y, out this.ModtranPthThrml.y);
                        // Path thermal gets the same x array object as transmission, not a copy.
                        this.ModtranPthThrml.x = this.ModtranTotTrans.x;
                    }
                    else if(reader.NodeType == XmlNodeType.Element && reader.Name.Equals("additionalResponse")) {
                        Response newResponse = new Response();
                        newResponse.Filename = reader["file"];
                        newResponse.Enabled = bool.Parse(reader["enabled"]);
                        Module1.ParseXY(reader.ReadString(), out newResponse.Data.x, out newResponse.Data.y);
                        this.Responses.Add(newResponse);
                    }
                    else if(reader.NodeType == XmlNodeType.Element && reader.Name.Equals("calPage")) {
                        // A page is added as soon as its start tag is seen. Elements that follow
                        // belong to it until its end tag clears curCalPage.
                        curCalPage = new CalFile.CalPage();
                        curCalPage.IsRadiance = bool.Parse(reader["radiance"]);
                        curCalPage.AreaUnits = Module1.ParseAreaUnits(reader["areaUnits"]);
                        curCalPage.DistanceUnits = Module1.ParseDistanceUnits(reader["distanceUnits"]);
                        this.CalPages.Add(curCalPage);
                    }
                    else if(reader.NodeType == XmlNodeType.Element && reader.Name.Equals("coeffs")) {
                        // From coeffs onward the handled elements use curCalPage, so they must be
                        // nested inside a calPage.
                        curCalPage.Order = uint.Parse(reader["order"], CultureInfo.InvariantCulture);
                        // A missing or empty r2 leaves CoefficientsR2 at its earlier value, which
                        // is 0 for a new page.
                        try {
                            String rsqValue = reader["r2"];
                            if(!String.IsNullOrEmpty(rsqValue))
                                curCalPage.CoefficientsR2 = double.Parse(rsqValue, CultureInfo.InvariantCulture);
                        }
                        catch(Exception)  //for backward compatibility, set R2=0 when parse failure
                        {
                            curCalPage.CoefficientsR2 = 0;
                        }
                        Module1.ParseValues(reader.ReadString(), out curCalPage.Coefficients);
                    }
                    else if(reader.NodeType == XmlNodeType.Element && reader.Name.Equals("coeffsOverride")) {
                        curCalPage.OrderUsed = int.Parse(reader["order"], CultureInfo.InvariantCulture);
                        curCalPage.CoeffOverride = bool.Parse(reader["valid"]);
                        Module1.ParseValues(reader.ReadString(), out curCalPage.CoeffsUsed);
                    }
                    else if(reader.NodeType == XmlNodeType.Element && reader.Name.Equals("tempCoeffs")) {
                        curCalPage.TempOrder = uint.Parse(reader["order"], CultureInfo.InvariantCulture);
                        // Here a missing r2 reaches double.Parse as null and throws, so the catch
                        // turns it into 0 as well.
                        try {
                            curCalPage.TempCoefficientsR2 = double.Parse(reader["r2"], CultureInfo.InvariantCulture);
                        }
                        catch(Exception) //for backward compatibility, set R2=0 when parse failure
                        {
                            curCalPage.TempCoefficientsR2 = 0;
                        }
                        Module1.ParseValues(reader.ReadString(), out curCalPage.TempCoefficients);
                    }
                    else if(reader.NodeType == XmlNodeType.Element && reader.Name.Equals("tempCoeffsOverride")) {
                        curCalPage.TempOrderUsed = int.Parse(reader["order"], CultureInfo.InvariantCulture);
                        curCalPage.TempCoeffOverride = bool.Parse(reader["valid"]);
                        Module1.ParseValues(reader.ReadString(), out curCalPage.TempCoeffsUsed);
                    }
                    else if(reader.NodeType == XmlNodeType.Element && reader.Name.Equals("tpfact")) {
                        curCalPage.TPFact = double.Parse(reader["value"], CultureInfo.InvariantCulture);
                        curCalPage.TPFactValid = bool.Parse(reader["valid"]);
                    }
                    else if(reader.NodeType == XmlNodeType.Element && reader.Name.Equals("background")) {
                        curCalPage.BackgroundType = Module1.ParseBackgroundType(reader["type"]);
                        curCalPage.BackgroundValue = double.Parse(reader["value"], CultureInfo.InvariantCulture);
                    }
                    else if(reader.NodeType == XmlNodeType.Element && reader.Name.Equals("backgroundFile")) {
                        CalFile.BackgroundFile bgFile = new CalFile.BackgroundFile();
                        bgFile.XOffset = uint.Parse(reader["xOffset"], CultureInfo.InvariantCulture);
                        bgFile.YOffset = uint.Parse(reader["yOffset"], CultureInfo.InvariantCulture);
                        bgFile.Width = uint.Parse(reader["width"], CultureInfo.InvariantCulture);
                        bgFile.Height = uint.Parse(reader["height"], CultureInfo.InvariantCulture);
                        // type is the numeric DataType byte that SaveXml writes.
                        int dataType = byte.Parse(reader["type"], CultureInfo.InvariantCulture);
                        bgFile.DataType = (DataType)dataType;

                        // We're going to use the byte array instead of the Base64 string to determine how large the file is.
                        Byte[] localArray = Convert.FromBase64String(reader.ReadString());
                        // Element count. Each case compares the decoded byte length with this
                        // count shifted left by log2 of the element size. Example: 4 by 3 Int32
                        // needs 12 << 2 = 48 bytes.
                        uint dimensions = bgFile.Height * bgFile.Width;
                        switch((DataType)dataType) {
                            case DataType.Int8:
                                if(localArray.Length != dimensions) {
                                    throw new ApplicationException("Corrupt background file detected.");
                                }
                                bgFile.Background = ArrayConverter.ToSByte(localArray);
                                break;

                            case DataType.UInt8:
                                if(localArray.Length != dimensions) {
                                    throw new ApplicationException("Corrupt background file detected.");
                                }
                                // UInt8 keeps the decoded byte array itself instead of converting
                                // it.
                                bgFile.Background = localArray;
                                break;

                            case DataType.Int16:
                                if(localArray.Length != (dimensions << 1)) {
                                    throw new ApplicationException("Corrupt background file detected.");
                                }
                                bgFile.Background = ArrayConverter.ToInt16(localArray);
                                break;

                            case DataType.UInt16:
                                if(localArray.Length != (dimensions << 1)) {
                                    throw new ApplicationException("Corrupt background file detected.");
                                }
                                bgFile.Background = ArrayConverter.ToUInt16(localArray);
                                break;

                            case DataType.Int32:
                                if(localArray.Length != (dimensions << 2)) {
                                    throw new ApplicationException("Corrupt background file detected.");
                                }
                                bgFile.Background = ArrayConverter.ToInt32(localArray);
                                break;

                            case DataType.UInt32:
                                if(localArray.Length != (dimensions << 2)) {
                                    throw new ApplicationException("Corrupt background file detected.");
                                }
                                bgFile.Background = ArrayConverter.ToUInt32(localArray);
                                break;

                            case DataType.Int64:
                                if(localArray.Length != (dimensions << 3)) {
                                    throw new ApplicationException("Corrupt background file detected.");
                                }
                                bgFile.Background = ArrayConverter.ToInt64(localArray);
                                break;

                            case DataType.UInt64:
                                if(localArray.Length != (dimensions << 3)) {
                                    throw new ApplicationException("Corrupt background file detected.");
                                }
                                bgFile.Background = ArrayConverter.ToUInt64(localArray);
                                break;

                            case DataType.Flt32:
                                if(localArray.Length != (dimensions << 2)) {
                                    throw new ApplicationException("Corrupt background file detected.");
                                }
                                bgFile.Background = ArrayConverter.ToSingle(localArray);
                                break;

                            case DataType.Flt64:
                                if(localArray.Length != (dimensions << 3)) {
                                    throw new ApplicationException("Corrupt background file detected.");
                                }
                                bgFile.Background = ArrayConverter.ToDouble(localArray);
                                break;
                            case DataType.RGB24:
                            case DataType.RGB48:
                                throw new ApplicationException("RGB background files not supported.");
                            // A type with no case leaves Background null, and the entry is still
                            // added to the page.
                            default:

                                break;
                        }
                        curCalPage.BackgroundFiles.Add(bgFile);

                    }
                    else if(reader.NodeType == XmlNodeType.Element && reader.Name.Equals("check")) {
                        curCalPage.CheckCounts = double.Parse(reader["counts"], CultureInfo.InvariantCulture);
                        curCalPage.CheckRadiance = double.Parse(reader["radiance"], CultureInfo.InvariantCulture);
                        curCalPage.CheckTemperature = double.Parse(reader["temperature"], CultureInfo.InvariantCulture);
                        curCalPage.CheckLookup = double.Parse(reader["lookup"], CultureInfo.InvariantCulture);
                    }
                    else if(reader.NodeType == XmlNodeType.Element && reader.Name.Equals("calPoint")) {
                        CalFile.CalPoint newCalPoint = new CalFile.CalPoint();
                        newCalPoint.Enabled = bool.Parse(reader["enabled"]);
                        newCalPoint.Temperature = double.Parse(reader["temperature"], CultureInfo.InvariantCulture);
                        newCalPoint.Emissivity = double.Parse(reader["emissivity"], CultureInfo.InvariantCulture);
                        newCalPoint.Area = double.Parse(reader["area"], CultureInfo.InvariantCulture);
                        newCalPoint.Distance = double.Parse(reader["distance"], CultureInfo.InvariantCulture);
                        newCalPoint.Radiance = double.Parse(reader["radiance"], CultureInfo.InvariantCulture);
                        newCalPoint.Measurement = double.Parse(reader["measurement"], CultureInfo.InvariantCulture);
                        newCalPoint.ReflectedRadianceType = Module1.ParseReflectedRadianceType(reader["reflectedRadianceType"]);
                        newCalPoint.ReflectedEmissivity = double.Parse(reader["reflectedEmissivity"], CultureInfo.InvariantCulture);
                        newCalPoint.ReflectedTemperature = double.Parse(reader["reflectedTemperature"], CultureInfo.InvariantCulture);
                        newCalPoint.ReflectedRadiance = double.Parse(reader["reflectedRadiance"], CultureInfo.InvariantCulture);
                        curCalPage.CalPoints.Add(newCalPoint);
                    }
                    else if(reader.NodeType == XmlNodeType.Element && reader.Name.Equals("lookup")) {
                        curCalPage.LookupStart = double.Parse(reader["start"], CultureInfo.InvariantCulture);
                        curCalPage.LookupEnd = double.Parse(reader["end"], CultureInfo.InvariantCulture);
                        curCalPage.LookupDelta = double.Parse(reader["delta"], CultureInfo.InvariantCulture);
                        curCalPage.LookupEmissivity = double.Parse(reader["emissivity"], CultureInfo.InvariantCulture);
                        Module1.ParseXY(reader.ReadString(), out curCalPage.Radiance, out curCalPage.Temperature);
                    }
                    else if(reader.NodeType == XmlNodeType.EndElement && reader.Name.Equals("calPage")) {
                        curCalPage = null;
                    }
                    else if(reader.NodeType == XmlNodeType.Element) {
                        // A tag goes to the open page, or to the file tags when no page is open.
                        if(reader.Name.Equals("tag")) {
                            NameValuePair tag = new NameValuePair();
                            tag.Name = reader["name"];
                            tag.Value = reader["value"];
                            if(curCalPage is null) {
                                this.Tags.Add(tag);
                            }
                            else {
                                curCalPage.Tags.Add(tag);
                            }
                        }
                    }
                }
            }
            else {
                throw new ApplicationException("Not an RCal file.");
            }
        }


        /// <summary>
        /// Writes the binary layout that Load reads, section by section in the same order, with
        /// header revision 0 and every optional section present. Enabled and disabled points are
        /// written in separate sections, so after a reload every enabled point comes before every
        /// disabled one.
        /// </summary>
        private void SaveBinary(Stream stream) {
            int additionalResponseDataArrayLength;
            int calPointIndex;
            int calPointCount;
            int curCalPageIndex;
            int modtranLengthFromPthThrml;
            int modtranLengthFromTotTrans;
            int additionalCalPointCount;
            int additionalResponseIndex;
            int spectralResponseDataArrayLen;
            int tagIdx;
            int curResponseIndex;
            int bkgFileIdx;
            byte[] backgroundBuffer = null;
            int backgroundBufferLen;
            int byteAdj;
            BinaryWriter writer = new BinaryWriter(stream);

            // Write File Header to stream (10 bytes)
            byte[] hdr = {(byte)'_', (byte)'_', (byte)'_', (byte)'_',
                              (byte)'R', (byte)'C', (byte)'A', (byte)'L'};
            writer.Write(hdr);
            // Header revision 0, the only value Load accepts.
            writer.Write((ushort)0);

            // Write SpectralResponseFilename
            IOUtil.WriteArchiveString(writer, this.SpectralResponseFilename);
            // Flags are written as Int32 0 or 1, which Load reads back as nonzero means true.
            writer.Write(((this.SpectralResponseEnabled) ? 1 : 0));
            IOUtil.WriteArchiveString(writer, this.ModtranFilename);
            writer.Write(((this.ModtranTotTransEnabled) ? 1 : 0));
            writer.Write(((this.ModtranPthThrmlEnabled) ? 1 : 0));
            writer.Write((uint)(this.Responses.Count));

            if(0 < this.Responses.Count) {
                curResponseIndex = 0;
                do {
                    IOUtil.WriteArchiveString(writer, this.Responses[curResponseIndex].Filename);
                    writer.Write((int)((this.Responses[curResponseIndex].Enabled) ? 1 : 0));
                    curResponseIndex += 1;
                } while(curResponseIndex < this.Responses.Count);
            }
            writer.Write((uint)(this.CalPages.Count));
            if(0 < this.CalPages.Count) {
                curCalPageIndex = 0;
                do {
                    writer.Write((Boolean)(this.CalPages[(int)curCalPageIndex].IsRadiance));
                    writer.Write((int)(this.CalPages[(int)curCalPageIndex].AreaUnits));
                    writer.Write((int)(this.CalPages[(int)curCalPageIndex].DistanceUnits));
                    // The top-hat block is written into every page header to keep the page layout
                    // fixed, although Load keeps only page 0's copy.
                    writer.Write((int)((this.EnableTopHat) ? 1 : 0));
                    writer.Write(TopHatStart);
                    writer.Write(TopHatEnd);
                    writer.Write(TopHatDelta);

                    // Write # of cal points to stream
                    calPointCount = 0;
                    if(0 < this.CalPages[(int)curCalPageIndex].CalPoints.Count) {
                        calPointIndex = 0;
                        do {
                            if((Boolean)(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].Enabled)) {
                                calPointCount = calPointCount + 1;
                            }
                            calPointIndex = calPointIndex + 1;
                        } while(calPointIndex < this.CalPages[(int)curCalPageIndex].CalPoints.Count);
                    }

                    // Only enabled points are counted and written here. Disabled ones go to a
                    // later section.
                    writer.Write((uint)calPointCount);
                    if(0 < this.CalPages[(int)curCalPageIndex].CalPoints.Count) {
                        calPointIndex = 0;
                        do {
                            if((Boolean)(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].Enabled)) {
                                writer.Write(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].Temperature);
                                writer.Write(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].Emissivity);
                                writer.Write(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].Area);
                                writer.Write(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].Distance);
                                writer.Write(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].Measurement);
                                // A boolean written after each point, which Load reads and drops.
                                writer.Write(true);
                            }
                            calPointIndex = calPointIndex + 1;
                        } while(calPointIndex < this.CalPages[(int)curCalPageIndex].CalPoints.Count);
                    }

                    writer.Write((double)(this.CalPages[(int)curCalPageIndex].CheckCounts));
                    writer.Write((double)(this.CalPages[(int)curCalPageIndex].CheckRadiance));
                    writer.Write((uint)(this.CalPages[(int)curCalPageIndex].Order));
                    writer.Write((double)(this.CalPages[(int)curCalPageIndex].LookupStart));
                    writer.Write((double)(this.CalPages[(int)curCalPageIndex].LookupEnd));
                    writer.Write((double)(this.CalPages[(int)curCalPageIndex].LookupEmissivity));
                    writer.Write((double)(this.CalPages[(int)curCalPageIndex].LookupDelta));
                    writer.Write((double)(this.CalPages[(int)curCalPageIndex].CheckTemperature));
                    writer.Write((double)(this.CalPages[(int)curCalPageIndex].CheckLookup));
                    writer.Write((uint)(this.CalPages[(int)curCalPageIndex].TempOrder));
                    // The lookup count is followed by raw byte dumps from ArrayConverter.GetBytes:
                    // all radiances, then all temperatures, matching Load's two blocks.
                    writer.Write((uint)(this.CalPages[(int)curCalPageIndex].Radiance.Length));

                    if(this.CalPages[(int)curCalPageIndex].Radiance.Length != this.CalPages[(int)curCalPageIndex].Temperature.Length) {
                        throw new ApplicationException("File corrupt: lookup table radiance/temperature size mismatch");
                    }

                    writer.Write(ArrayConverter.GetBytes(this.CalPages[(int)curCalPageIndex].Radiance));
                    writer.Write(ArrayConverter.GetBytes(this.CalPages[(int)curCalPageIndex].Temperature));
                    curCalPageIndex = curCalPageIndex + 1;
                } while(curCalPageIndex < this.CalPages.Count);
            }

            // Reflected data for the enabled points only, in list order, matching the records Load
            // attaches to the enabled points it read in the first section.
            if((uint)this.CalPages.Count > 0) {
                curCalPageIndex = 0;
                do {
                    if(0 < this.CalPages[(int)curCalPageIndex].CalPoints.Count) {
                        calPointIndex = 0;
                        do {
                            if((Boolean)(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].Enabled)) {
                                writer.Write((uint)(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].ReflectedRadianceType));
                                writer.Write((double)(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].ReflectedEmissivity));
                                writer.Write((double)(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].ReflectedTemperature));
                                writer.Write((double)(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].ReflectedRadiance));
                            }
                            calPointIndex = calPointIndex + 1;
                        } while(calPointIndex < this.CalPages[(int)curCalPageIndex].CalPoints.Count);
                    }
                    curCalPageIndex = curCalPageIndex + 1;
                } while(curCalPageIndex < this.CalPages.Count);
            }

            // Disabled points with their reflected data inline, preceded by their count per page.
            if(this.CalPages.Count > 0) {
                curCalPageIndex = 0;
                do {
                    additionalCalPointCount = 0;
                    calPointIndex = 0;
                    if(0 < this.CalPages[(int)curCalPageIndex].CalPoints.Count) {
                        do {
                            if((Boolean)(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].Enabled == false)) {
                                additionalCalPointCount = additionalCalPointCount + 1;
                            }
                            calPointIndex = calPointIndex + 1;
                        } while(calPointIndex < this.CalPages[(int)curCalPageIndex].CalPoints.Count);
                    }
                    writer.Write((uint)additionalCalPointCount);
                    if(0 < this.CalPages[(int)curCalPageIndex].CalPoints.Count) {
                        calPointIndex = 0;
                        do {
                            if((Boolean)(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].Enabled) == false) {
                                writer.Write(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].Temperature);
                                writer.Write(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].Emissivity);
                                writer.Write(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].Area);
                                writer.Write(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].Distance);
                                writer.Write(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].Measurement);
                                writer.Write(true);
                                writer.Write((uint)(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].ReflectedRadianceType));
                                writer.Write((double)(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].ReflectedEmissivity));
                                writer.Write((double)(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].ReflectedTemperature));
                                writer.Write((double)(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].ReflectedRadiance));
                            }
                            calPointIndex = calPointIndex + 1;
                        } while(calPointIndex < this.CalPages[(int)curCalPageIndex].CalPoints.Count);
                    }
                    curCalPageIndex = curCalPageIndex + 1;
                } while(curCalPageIndex < this.CalPages.Count);
            }

            // Every x/y pair must have matching lengths. Both Modtran curves must also have the
            // same length, because they share one count and one x column.
            spectralResponseDataArrayLen = SpectralResponse.x.Length;
            if(spectralResponseDataArrayLen != SpectralResponse.y.Length) {
                throw new ApplicationException("File corrupt: Spectral response x/y size mismatch.");
            }
            modtranLengthFromTotTrans = ModtranTotTrans.x.Length;
            if(modtranLengthFromTotTrans != ModtranTotTrans.y.Length) {
                throw new ApplicationException("File corrupt: Modtran x/y/y size mismatch.");
            }
            modtranLengthFromPthThrml = ModtranPthThrml.x.Length;
            if(modtranLengthFromPthThrml != ModtranPthThrml.y.Length) {
                throw new ApplicationException("File corrupt: Modtran x/y/y size mismatch.");
            }
            if(modtranLengthFromTotTrans != modtranLengthFromPthThrml) {
                throw new ApplicationException("File corrupt: Modtran x/y/y size mismatch.");
            }
            writer.Write((uint)spectralResponseDataArrayLen);
            writer.Write(ArrayConverter.GetBytes(SpectralResponse.x));
            writer.Write(ArrayConverter.GetBytes(SpectralResponse.y));
            // Only the transmission x values are written. ModtranPthThrml.x is not stored, and
            // Load rebuilds it as a copy of this axis.
            writer.Write((uint)ModtranTotTrans.x.Length);
            writer.Write(ArrayConverter.GetBytes(ModtranTotTrans.x));
            writer.Write(ArrayConverter.GetBytes(ModtranTotTrans.y));
            writer.Write(ArrayConverter.GetBytes(ModtranPthThrml.y));

            writer.Write((Double)(this.BandpassLow));
            writer.Write((Double)(this.BandpassHigh));

            // Curve data for each response in list order, matched by position to the names written
            // in the header section.
            if(this.Responses.Count > 0) {
                additionalResponseIndex = 0;
                do {
                    additionalResponseDataArrayLength = this.Responses[(int)additionalResponseIndex].Data.x.Length;
                    if(additionalResponseDataArrayLength != this.Responses[(int)additionalResponseIndex].Data.y.Length) {
                        throw new ApplicationException("File corrupt: Additional response x/y size mismatch.");
                    }
                    writer.Write((uint)this.Responses[(int)additionalResponseIndex].Data.x.Length);
                    writer.Write(ArrayConverter.GetBytes(this.Responses[(int)additionalResponseIndex].Data.x));
                    writer.Write(ArrayConverter.GetBytes(this.Responses[(int)additionalResponseIndex].Data.y));
                    additionalResponseIndex = additionalResponseIndex + 1;
                } while(additionalResponseIndex < this.Responses.Count);
            }

            // Per page, radiances of the enabled points, then of the disabled points, then both
            // coefficient sets, each with a count prefix and R2.
            if(this.CalPages.Count > 0) {
                curCalPageIndex = 0;
                do {
                    if(this.CalPages[(int)curCalPageIndex].CalPoints.Count > 0) {
                        calPointIndex = 0;
                        do {
                            if(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].Enabled) {
                                writer.Write((Double)(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].Radiance));
                            }
                            calPointIndex = calPointIndex + 1;
                        } while(calPointIndex < this.CalPages[(int)curCalPageIndex].CalPoints.Count);
                    }
                    if(this.CalPages[(int)curCalPageIndex].CalPoints.Count > 0) {
                        calPointIndex = 0;
                        do {
                            if(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].Enabled == false) {
                                writer.Write((Double)(this.CalPages[(int)curCalPageIndex].CalPoints[(int)calPointIndex].Radiance));
                            }
                            calPointIndex = calPointIndex + 1;
                        } while(calPointIndex < this.CalPages[(int)curCalPageIndex].CalPoints.Count);
                    }
                    writer.Write((UInt32)(this.CalPages[(int)curCalPageIndex].Coefficients.Length));
                    writer.Write(ArrayConverter.GetBytes(this.CalPages[(int)curCalPageIndex].Coefficients));
                    writer.Write((Double)this.CalPages[(int)curCalPageIndex].CoefficientsR2);
                    writer.Write((UInt32)(this.CalPages[(int)curCalPageIndex].TempCoefficients.Length));
                    writer.Write(ArrayConverter.GetBytes(this.CalPages[(int)curCalPageIndex].TempCoefficients));
                    writer.Write((Double)(this.CalPages[(int)curCalPageIndex].TempCoefficientsR2));
                    curCalPageIndex = curCalPageIndex + 1;
                } while(curCalPageIndex < this.CalPages.Count);
            }

            // Revision 3
            writer.Write((Boolean)this.BandpassOverride);
            writer.Write((Double)this.BandpassLowUsed);
            writer.Write((Double)this.BandpassHighUsed);
            writer.Write((Double)this.Range);
            writer.Write((Boolean)this.RangeValid);
            // IVFOV is written before IHFOV, the order Load reads.
            writer.Write((Double)this.IVFOV);
            writer.Write((Double)this.IHFOV);
            writer.Write((Boolean)this.FOVValid);
            if(this.CalPages.Count > 0) {
                curCalPageIndex = 0;
                do {
                    writer.Write((Boolean)(this.CalPages[(int)curCalPageIndex].CoeffOverride));
                    writer.Write((Int32)(this.CalPages[(int)curCalPageIndex].OrderUsed));
                    writer.Write((UInt32)(this.CalPages[(int)curCalPageIndex].CoeffsUsed.Length));
                    writer.Write(ArrayConverter.GetBytes(this.CalPages[(int)curCalPageIndex].CoeffsUsed));
                    writer.Write((Boolean)(this.CalPages[(int)curCalPageIndex].TempCoeffOverride));
                    writer.Write((Int32)(this.CalPages[(int)curCalPageIndex].TempOrderUsed));
                    writer.Write((UInt32)(this.CalPages[(int)curCalPageIndex].TempCoeffsUsed.Length));
                    writer.Write(ArrayConverter.GetBytes(CalPages[(int)curCalPageIndex].TempCoeffsUsed));
                    writer.Write((Double)(this.CalPages[(int)curCalPageIndex].TPFact));
                    writer.Write((Boolean)(this.CalPages[(int)curCalPageIndex].TPFactValid));
                    writer.Write((Int32)(this.CalPages[(int)curCalPageIndex].BackgroundType));
                    writer.Write((Double)(this.CalPages[(int)curCalPageIndex].BackgroundValue));
                    // A UInt32 per page that Load skips.
                    writer.Write((UInt32)0);
                    curCalPageIndex = curCalPageIndex + 1;
                } while(curCalPageIndex < this.CalPages.Count);
            }

            // Revision 4
            writer.Write((uint)this.Tags.Count);
            tagIdx = 0;
            if(0 < this.Tags.Count) {
                do {
                    // Tag strings use WriteTimString, which Load pairs with ReadTimString; the
                    // response file names above use the archive-string pair instead.
                    IOUtil.WriteTimString(writer, this.Tags[(int)tagIdx].Name);
                    IOUtil.WriteTimString(writer, this.Tags[(int)tagIdx].Value);
                    tagIdx = tagIdx + 1;
                } while(tagIdx < this.Tags.Count);
            }
            if(0 < this.CalPages.Count) {
                curCalPageIndex = 0;
                do {
                    writer.Write((uint)this.CalPages[(int)curCalPageIndex].Tags.Count);
                    if(0 < this.CalPages[(int)curCalPageIndex].Tags.Count) {
                        tagIdx = 0;
                        do {
                            IOUtil.WriteTimString(writer, this.CalPages[(int)curCalPageIndex].Tags[(int)tagIdx].Name);
                            IOUtil.WriteTimString(writer, (this.CalPages[(int)curCalPageIndex].Tags[(int)tagIdx].Value));
                            tagIdx = tagIdx + 1;
                        } while(tagIdx < this.CalPages[(int)curCalPageIndex].Tags.Count);
                    }
                    curCalPageIndex = curCalPageIndex + 1;
                } while(curCalPageIndex < this.CalPages.Count);
            }

            // Revisions 5 - 8
            writer.Write((Int32)8); // Indicates minor update for properties
            // Range bounds for each page. Load reads them only when bytes remain after the marker,
            // which is always the case for files written here.
            if(0 < this.CalPages.Count) {
                curCalPageIndex = 0;
                do {
                    writer.Write((Boolean)(this.CalPages[(int)curCalPageIndex].AutoRange));
                    writer.Write((Double)(this.CalPages[(int)curCalPageIndex].RangeMinCounts));
                    writer.Write((Double)(this.CalPages[(int)curCalPageIndex].RangeMaxCounts));
                    writer.Write((Double)(this.CalPages[(int)curCalPageIndex].RangeMinRadiance));
                    writer.Write((Double)(this.CalPages[(int)curCalPageIndex].RangeMaxRadiance));
                    writer.Write((Double)(this.CalPages[(int)curCalPageIndex].RangeMinTemperature));
                    writer.Write((Double)(this.CalPages[(int)curCalPageIndex].RangeMaxTemperature));
                    curCalPageIndex = curCalPageIndex + 1;
                } while(curCalPageIndex < this.CalPages.Count);
            }
            // Background files per page: count, then for each file its offsets, size, type byte, a
            // zero UInt32 that Load skips, the payload length and the payload.
            if(0 < this.CalPages.Count) {
                curCalPageIndex = 0;
                do {
                    writer.Write((UInt32)this.CalPages[(int)curCalPageIndex].BackgroundFiles.Count);
                    if(0 < this.CalPages[(int)curCalPageIndex].BackgroundFiles.Count) {
                        bkgFileIdx = 0;
                        do {
                            writer.Write((UInt32)(this.CalPages[(int)curCalPageIndex].BackgroundFiles[(int)bkgFileIdx].XOffset));
                            writer.Write((UInt32)(this.CalPages[(int)curCalPageIndex].BackgroundFiles[(int)bkgFileIdx].YOffset));
                            writer.Write((UInt32)(this.CalPages[(int)curCalPageIndex].BackgroundFiles[(int)bkgFileIdx].Width));
                            writer.Write((UInt32)(this.CalPages[(int)curCalPageIndex].BackgroundFiles[(int)bkgFileIdx].Height));
                            writer.Write((Byte)(this.CalPages[(int)curCalPageIndex].BackgroundFiles[(int)bkgFileIdx].DataType));
                            writer.Write((UInt32)0);

                            // Each typed array becomes raw bytes, and byteAdj records the element
                            // size for the length check. Example: Flt32 at 640 by 480 gives
                            // 1228800 bytes. Types without a case, RGB included, throw.
                            switch(this.CalPages[(int)curCalPageIndex].BackgroundFiles[(int)bkgFileIdx].DataType) {
                                case DataType.Int8:
                                    backgroundBuffer = ArrayConverter.GetBytes(CalPages[(int)curCalPageIndex].BackgroundFiles[(int)bkgFileIdx].Background as sbyte[]);
                                    byteAdj = 1;
                                    break;
                                case DataType.UInt8:
                                    backgroundBuffer = CalPages[(int)curCalPageIndex].BackgroundFiles[(int)bkgFileIdx].Background as byte[];
                                    byteAdj = 1;
                                    break;
                                case DataType.Int16:
                                    backgroundBuffer = ArrayConverter.GetBytes(CalPages[(int)curCalPageIndex].BackgroundFiles[(int)bkgFileIdx].Background as short[]);
                                    byteAdj = 2;
                                    break;
                                case DataType.UInt16:
                                    backgroundBuffer = ArrayConverter.GetBytes(CalPages[(int)curCalPageIndex].BackgroundFiles[(int)bkgFileIdx].Background as UInt16[]);
                                    byteAdj = 2;
                                    break;
                                case DataType.Int32:
                                    backgroundBuffer = ArrayConverter.GetBytes(CalPages[(int)curCalPageIndex].BackgroundFiles[(int)bkgFileIdx].Background as int[]);
                                    byteAdj = 4;
                                    break;
                                case DataType.UInt32:
                                    backgroundBuffer = ArrayConverter.GetBytes(CalPages[(int)curCalPageIndex].BackgroundFiles[(int)bkgFileIdx].Background as UInt32[]);
                                    byteAdj = 4;
                                    break;
                                case DataType.Int64:
                                    backgroundBuffer = ArrayConverter.GetBytes(CalPages[(int)curCalPageIndex].BackgroundFiles[(int)bkgFileIdx].Background as Int64[]);
                                    byteAdj = 8;
                                    break;
                                case DataType.UInt64:
                                    backgroundBuffer = ArrayConverter.GetBytes(CalPages[(int)curCalPageIndex].BackgroundFiles[(int)bkgFileIdx].Background as UInt64[]);
                                    byteAdj = 8;
                                    break;
                                case DataType.Flt32:
                                    backgroundBuffer = ArrayConverter.GetBytes(CalPages[(int)curCalPageIndex].BackgroundFiles[(int)bkgFileIdx].Background as Single[]);
                                    byteAdj = 4;
                                    break;
                                case DataType.Flt64:
                                    backgroundBuffer = ArrayConverter.GetBytes(CalPages[(int)curCalPageIndex].BackgroundFiles[(int)bkgFileIdx].Background as Double[]);
                                    byteAdj = 8;
                                    break;
                                default:
                                    throw new ApplicationException("Unsupported background file type");
                            }

                            backgroundBufferLen = backgroundBuffer.Length;

                            // The payload must hold exactly height times width elements of the
                            // stated size; otherwise saving throws.
                            if(backgroundBufferLen !=
                                  this.CalPages[(int)curCalPageIndex].BackgroundFiles[(int)bkgFileIdx].Height *
                                  this.CalPages[(int)curCalPageIndex].BackgroundFiles[(int)bkgFileIdx].Width *
                                  byteAdj) {
                                throw new ApplicationException("File Corrupt: Background file size mismatch.");
                            }
                            // Length prefix that Load checks against the remaining bytes and
                            // against the size for DataType.
                            writer.Write((UInt32)backgroundBufferLen);
                            writer.Write(backgroundBuffer);
                            bkgFileIdx = bkgFileIdx + 1;
                        } while(bkgFileIdx < this.CalPages[(int)curCalPageIndex].BackgroundFiles.Count);
                    }

                    curCalPageIndex = curCalPageIndex + 1;
                } while(curCalPageIndex < this.CalPages.Count);
            }
        }

        /// <summary>
        /// Writes the document LoadXml reads: rcal at revision 8, file-level elements first, then
        /// calPages, then file-level tags after the pages so they are read while no page is open.
        /// Doubles use the R format with the invariant culture so that they parse back to the same
        /// value.
        /// </summary>
        private void SaveXml(Stream stream) {
            XmlWriter writer;
            XmlWriterSettings settings = new XmlWriterSettings();
            int tagsIdx;
            int resIndex;
            int calIterIdx;
            int calPagesIndex;
            int bkgFileIdx;
            int tagsIterator;
            byte[] bgData;
            string txt_coeffs;
            string txt_tempCoeffs;
            string txt_cal;
            string txt_back;
            string txt_data;
            string txt_lookup;

            settings.Indent = true;

            writer = XmlWriter.Create(stream, settings);
            writer.WriteStartDocument(true);
            writer.WriteStartElement("rcal");
            writer.WriteAttributeString("revision", "8");

            writer.WriteStartElement("bandpass");
            writer.WriteAttributeString("low", BandpassLow.ToString("R", CultureInfo.InvariantCulture));
            writer.WriteAttributeString("high", BandpassHigh.ToString("R", CultureInfo.InvariantCulture));
            writer.WriteEndElement();

            writer.WriteStartElement("bandpassOverride");
            writer.WriteAttributeString("low", BandpassLowUsed.ToString("R", CultureInfo.InvariantCulture));
            writer.WriteAttributeString("high", BandpassHighUsed.ToString("R", CultureInfo.InvariantCulture));
            // Booleans are written with ToString, giving True or False, which bool.Parse in
            // LoadXml accepts.
            writer.WriteAttributeString("valid", BandpassOverride.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();

            writer.WriteStartElement("range");
            writer.WriteAttributeString("value", Range.ToString("R", CultureInfo.InvariantCulture));
            writer.WriteAttributeString("valid", RangeValid.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();

            writer.WriteStartElement("fov");
            writer.WriteAttributeString("horz", IHFOV.ToString("R", CultureInfo.InvariantCulture));
            writer.WriteAttributeString("vert", IVFOV.ToString("R", CultureInfo.InvariantCulture));
            writer.WriteAttributeString("valid", FOVValid.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();

            writer.WriteStartElement("spectralResponse");
            writer.WriteAttributeString("file", SpectralResponseFilename);
            // Only the spectral flag is stored; on load EnableTopHat is derived as its opposite.
            writer.WriteAttributeString("type", (SpectralResponseEnabled ? "file" : "tophat"));
            writer.WriteAttributeString("start", TopHatStart.ToString("R", CultureInfo.InvariantCulture));
            writer.WriteAttributeString("end", TopHatEnd.ToString("R", CultureInfo.InvariantCulture));
            writer.WriteAttributeString("delta", TopHatDelta.ToString("R", CultureInfo.InvariantCulture));
            // Empty text is skipped, leaving an empty element.
            txt_back = Module1.XYToString(SpectralResponse.x, SpectralResponse.y);
            if(txt_back.Length != 0) {
                writer.WriteValue(txt_back);
            }
            writer.WriteEndElement();

            writer.WriteStartElement("modtran");
            writer.WriteAttributeString("file", ModtranFilename);
            writer.WriteAttributeString("totTransEnabled", ModtranTotTransEnabled.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("pathThrmlEnabled", ModtranPthThrmlEnabled.ToString(CultureInfo.InvariantCulture));
            // Three columns, built from the shared transmission x and the two y arrays;
            // ModtranPthThrml.x is not written.
            txt_cal = Module1.XYYToString(ModtranTotTrans.x, ModtranTotTrans.y, ModtranPthThrml.y);
            if(txt_cal.Length != 0) {
                writer.WriteValue(txt_cal);
            }
            writer.WriteEndElement();

            // LoadXml does not match this container element; it reads only the additionalResponse
            // children.
            if(this.Responses.Count != 0) {
                writer.WriteStartElement("additonalResponses");
                resIndex = 0;
                if(0 < this.Responses.Count) {
                    do {
                        writer.WriteStartElement("additionalResponse");
                        writer.WriteAttributeString("file", Responses[(int)resIndex].Filename);
                        writer.WriteAttributeString("enabled", Responses[(int)resIndex].Enabled.ToString(CultureInfo.InvariantCulture));
                        txt_data = Module1.XYToString(this.Responses[(int)resIndex].Data.x, this.Responses[(int)resIndex].Data.y);
                        if(txt_data.Length != 0) {
                            writer.WriteValue(txt_data);
                        }
                        writer.WriteEndElement();
                        resIndex = resIndex + 1;
                    } while(resIndex < this.Responses.Count);
                }
                writer.WriteEndElement();
            }

            if(this.CalPages.Count != 0) {
                writer.WriteStartElement("calPages");
                calPagesIndex = 0;
                if(0 < this.CalPages.Count) {
                    do {
                        writer.WriteStartElement("calPage");
                        writer.WriteAttributeString("radiance", CalPages[(int)calPagesIndex].IsRadiance.ToString(CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("areaUnits", Module1.AreaUnitsToString(CalPages[(int)calPagesIndex].AreaUnits));
                        writer.WriteAttributeString("distanceUnits", Module1.DistanceUnitsToString(CalPages[(int)calPagesIndex].DistanceUnits));

                        // The page range is nested inside calPage, which is how LoadXml tells it
                        // apart from the file-level range written above.
                        writer.WriteStartElement("range");
                        writer.WriteAttributeString("auto", CalPages[(int)calPagesIndex].AutoRange.ToString(CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("minCounts", CalPages[(int)calPagesIndex].RangeMinCounts.ToString("R", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("maxCounts", CalPages[(int)calPagesIndex].RangeMaxCounts.ToString("R", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("minRadiance", CalPages[(int)calPagesIndex].RangeMinRadiance.ToString("R", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("maxRadiance", CalPages[(int)calPagesIndex].RangeMaxRadiance.ToString("R", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("minTemperature", CalPages[(int)calPagesIndex].RangeMinTemperature.ToString("R", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("maxTemperature", CalPages[(int)calPagesIndex].RangeMaxTemperature.ToString("R", CultureInfo.InvariantCulture));
                        writer.WriteEndElement();

                        writer.WriteStartElement("coeffs");
                        writer.WriteAttributeString("order", CalPages[(int)calPagesIndex].Order.ToString(CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("r2", CalPages[(int)calPagesIndex].CoefficientsR2.ToString("R", CultureInfo.InvariantCulture));
                        txt_coeffs = Module1.ValuesToString(CalPages[(int)calPagesIndex].Coefficients);
                        if(txt_coeffs.Length != 0) {
                            writer.WriteValue(txt_coeffs);

                        }
                        writer.WriteEndElement();

                        writer.WriteStartElement("coeffsOverride");
                        writer.WriteAttributeString("order", CalPages[(int)calPagesIndex].OrderUsed.ToString(CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("valid", CalPages[(int)calPagesIndex].CoeffOverride.ToString(CultureInfo.InvariantCulture));
                        txt_cal = Module1.ValuesToString(CalPages[(int)calPagesIndex].CoeffsUsed);
                        if(txt_cal.Length != 0) {
                            writer.WriteValue(txt_cal);
                        }
                        writer.WriteEndElement();

                        writer.WriteStartElement("tempCoeffs");
                        writer.WriteAttributeString("order", CalPages[(int)calPagesIndex].TempOrder.ToString(CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("r2", CalPages[(int)calPagesIndex].TempCoefficientsR2.ToString("R", CultureInfo.InvariantCulture));
                        txt_tempCoeffs = Module1.ValuesToString(CalPages[(int)calPagesIndex].TempCoefficients);
                        if(txt_tempCoeffs.Length != 0) {
                            writer.WriteValue(txt_tempCoeffs);
                        }
                        writer.WriteEndElement();

                        writer.WriteStartElement("tempCoeffsOverride");
                        writer.WriteAttributeString("order", CalPages[(int)calPagesIndex].TempOrderUsed.ToString(CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("valid", CalPages[(int)calPagesIndex].TempCoeffOverride.ToString(CultureInfo.InvariantCulture));
                        txt_data = Module1.ValuesToString(CalPages[(int)calPagesIndex].TempCoeffsUsed);
                        if(txt_data.Length != 0) {
                            writer.WriteValue(txt_data);
                        }
                        writer.WriteEndElement();

                        writer.WriteStartElement("tpfact");
                        writer.WriteAttributeString("value", CalPages[(int)calPagesIndex].TPFact.ToString("R", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("valid", CalPages[(int)calPagesIndex].TPFactValid.ToString(CultureInfo.InvariantCulture));
                        writer.WriteEndElement();

                        // backgroundFiles is nested inside background, so the background element
                        // closes only after all files are written.
                        writer.WriteStartElement("background");
                        writer.WriteAttributeString("type", Module1.BackgroundTypeToString(CalPages[(int)calPagesIndex].BackgroundType));
                        writer.WriteAttributeString("value", CalPages[(int)calPagesIndex].BackgroundValue.ToString("R", CultureInfo.InvariantCulture));

                        if(CalPages[(int)calPagesIndex].BackgroundFiles.Count != 0) {
                            writer.WriteStartElement("backgroundFiles");


                            bkgFileIdx = 0;
                            if(0 < CalPages[(int)calPagesIndex].BackgroundFiles.Count) {
                                do {
                                    writer.WriteStartElement("backgroundFile");
                                    writer.WriteAttributeString("xOffset", CalPages[(int)calPagesIndex].BackgroundFiles[(int)bkgFileIdx].XOffset.ToString(CultureInfo.InvariantCulture));
                                    writer.WriteAttributeString("yOffset", CalPages[(int)calPagesIndex].BackgroundFiles[(int)bkgFileIdx].YOffset.ToString(CultureInfo.InvariantCulture));
                                    writer.WriteAttributeString("width", CalPages[(int)calPagesIndex].BackgroundFiles[(int)bkgFileIdx].Width.ToString(CultureInfo.InvariantCulture));
                                    writer.WriteAttributeString("height", CalPages[(int)calPagesIndex].BackgroundFiles[(int)bkgFileIdx].Height.ToString(CultureInfo.InvariantCulture));
                                    // The type is written as its numeric byte, matching byte.Parse
                                    // in LoadXml.
                                    writer.WriteAttributeString("type", ((Byte)CalPages[(int)calPagesIndex].BackgroundFiles[(int)bkgFileIdx].DataType).ToString(CultureInfo.InvariantCulture));

                                    bgData = null;

                                    switch(CalPages[(int)calPagesIndex].BackgroundFiles[(int)bkgFileIdx].DataType) {
                                        case DataType.Int8:
                                            bgData = ArrayConverter.GetBytes(CalPages[(int)calPagesIndex].BackgroundFiles[(int)bkgFileIdx].Background as sbyte[]);
                                            break;
                                        case DataType.UInt8:
                                            bgData = CalPages[(int)calPagesIndex].BackgroundFiles[(int)bkgFileIdx].Background as byte[];
                                            break;
                                        case DataType.Int16:
                                            bgData = ArrayConverter.GetBytes(CalPages[(int)calPagesIndex].BackgroundFiles[(int)bkgFileIdx].Background as short[]);
                                            break;
                                        case DataType.UInt16:
                                            bgData = ArrayConverter.GetBytes(CalPages[(int)calPagesIndex].BackgroundFiles[(int)bkgFileIdx].Background as UInt16[]);
                                            break;
                                        case DataType.Int32:
                                            bgData = ArrayConverter.GetBytes(CalPages[(int)calPagesIndex].BackgroundFiles[(int)bkgFileIdx].Background as int[]);
                                            break;
                                        case DataType.UInt32:
                                            bgData = ArrayConverter.GetBytes(CalPages[(int)calPagesIndex].BackgroundFiles[(int)bkgFileIdx].Background as UInt32[]);
                                            break;
                                        case DataType.Int64:
                                            bgData = ArrayConverter.GetBytes(CalPages[(int)calPagesIndex].BackgroundFiles[(int)bkgFileIdx].Background as Int64[]);
                                            break;
                                        case DataType.UInt64:
                                            bgData = ArrayConverter.GetBytes(CalPages[(int)calPagesIndex].BackgroundFiles[(int)bkgFileIdx].Background as UInt64[]);
                                            break;
                                        case DataType.Flt32:
                                            bgData = ArrayConverter.GetBytes(CalPages[(int)calPagesIndex].BackgroundFiles[(int)bkgFileIdx].Background as Single[]);
                                            break;
                                        case DataType.Flt64:
                                            bgData = ArrayConverter.GetBytes(CalPages[(int)calPagesIndex].BackgroundFiles[(int)bkgFileIdx].Background as Double[]);
                                            break;
                                    }

                                    // A type with no case leaves bgData null and the element
                                    // empty.
                                    if(bgData != null) {
                                        writer.WriteBase64(bgData, 0, bgData.Length);
                                    }

                                    writer.WriteEndElement();
                                    bkgFileIdx = bkgFileIdx + 1;
                                } while(bkgFileIdx < CalPages[(int)calPagesIndex].BackgroundFiles.Count);
                            }
                            writer.WriteEndElement();
                        }

                        writer.WriteEndElement();

                        writer.WriteStartElement("check");
                        writer.WriteAttributeString("counts", CalPages[(int)calPagesIndex].CheckCounts.ToString("R", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("radiance", CalPages[(int)calPagesIndex].CheckRadiance.ToString("R", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("temperature", CalPages[(int)calPagesIndex].CheckTemperature.ToString("R", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("lookup", CalPages[(int)calPagesIndex].CheckLookup.ToString("R", CultureInfo.InvariantCulture));
                        writer.WriteEndElement();

                        // Every point is written with its own enabled flag, so XML keeps points in
                        // list order, unlike the binary layout.
                        writer.WriteStartElement("calPoints");

                        calIterIdx = 0;
                        if(0 < CalPages[(int)calPagesIndex].CalPoints.Count) {
                            do {
                                writer.WriteStartElement("calPoint");
                                writer.WriteAttributeString("enabled", CalPages[(int)calPagesIndex].CalPoints[(int)calIterIdx].Enabled.ToString(CultureInfo.InvariantCulture));
                                writer.WriteAttributeString("temperature", CalPages[(int)calPagesIndex].CalPoints[(int)calIterIdx].Temperature.ToString("R", CultureInfo.InvariantCulture));
                                writer.WriteAttributeString("emissivity", CalPages[(int)calPagesIndex].CalPoints[(int)calIterIdx].Emissivity.ToString("R", CultureInfo.InvariantCulture));
                                writer.WriteAttributeString("area", CalPages[(int)calPagesIndex].CalPoints[(int)calIterIdx].Area.ToString("R", CultureInfo.InvariantCulture));
                                writer.WriteAttributeString("distance", CalPages[(int)calPagesIndex].CalPoints[(int)calIterIdx].Distance.ToString("R", CultureInfo.InvariantCulture));
                                writer.WriteAttributeString("radiance", CalPages[(int)calPagesIndex].CalPoints[(int)calIterIdx].Radiance.ToString("R", CultureInfo.InvariantCulture));
                                writer.WriteAttributeString("measurement", CalPages[(int)calPagesIndex].CalPoints[(int)calIterIdx].Measurement.ToString("R", CultureInfo.InvariantCulture));
                                writer.WriteAttributeString("reflectedRadianceType", Module1.ReflectedRadianceTypeToString(CalPages[(int)calPagesIndex].CalPoints[(int)calIterIdx].ReflectedRadianceType));
                                writer.WriteAttributeString("reflectedEmissivity", CalPages[(int)calPagesIndex].CalPoints[(int)calIterIdx].ReflectedEmissivity.ToString("R", CultureInfo.InvariantCulture));
                                writer.WriteAttributeString("reflectedTemperature", CalPages[(int)calPagesIndex].CalPoints[(int)calIterIdx].ReflectedTemperature.ToString("R", CultureInfo.InvariantCulture));
                                writer.WriteAttributeString("reflectedRadiance", CalPages[(int)calPagesIndex].CalPoints[(int)calIterIdx].ReflectedRadiance.ToString("R", CultureInfo.InvariantCulture));
                                writer.WriteEndElement();

                                calIterIdx = (int)(calIterIdx + 1);
                            } while(calIterIdx < CalPages[(int)calPagesIndex].CalPoints.Count);
                        }
                        writer.WriteEndElement();

                        writer.WriteStartElement("lookup");
                        writer.WriteAttributeString("start", CalPages[(int)calPagesIndex].LookupStart.ToString("R", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("end", CalPages[(int)calPagesIndex].LookupEnd.ToString("R", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("delta", CalPages[(int)calPagesIndex].LookupDelta.ToString("R", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("emissivity", CalPages[(int)calPagesIndex].LookupEmissivity.ToString("R", CultureInfo.InvariantCulture));
                        // The lookup arrays are written as parallel columns, read back by
                        // Module1.ParseXY into Radiance and Temperature.
                        txt_lookup = Module1.XYToString(CalPages[(int)calPagesIndex].Radiance, CalPages[(int)calPagesIndex].Temperature);
                        if(txt_lookup.Length != 0) {
                            writer.WriteValue(txt_lookup);
                        }
                        writer.WriteEndElement();

                        // Page tags are written before the calPage closes, so LoadXml assigns them
                        // to this page.
                        if(CalPages[(int)calPagesIndex].Tags.Count != 0) {
                            writer.WriteStartElement("tags");
                            tagsIterator = 0;
                            if(0 < CalPages[(int)calPagesIndex].Tags.Count) {
                                do {
                                    writer.WriteStartElement("tag");
                                    writer.WriteAttributeString("name", CalPages[(int)calPagesIndex].Tags[(int)tagsIterator].Name);
                                    writer.WriteAttributeString("value", CalPages[(int)calPagesIndex].Tags[(int)tagsIterator].Value);
                                    writer.WriteEndElement();
                                    tagsIterator = (int)(tagsIterator + 1);
                                } while(tagsIterator < CalPages[(int)calPagesIndex].Tags.Count);
                            }

                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();

                        calPagesIndex = calPagesIndex + 1;
                    } while(calPagesIndex < CalPages.Count);
                }
                writer.WriteEndElement();
            }

            // File tags come after calPages has closed, so LoadXml reads them while no page is
            // open.
            if(this.Tags.Count != 0) {
                writer.WriteStartElement("tags");
                tagsIdx = 0;
                if(0 < this.Tags.Count) {
                    do {
                        writer.WriteStartElement("tag");
                        writer.WriteAttributeString("name", this.Tags[(int)tagsIdx].Name);
                        writer.WriteAttributeString("value", this.Tags[(int)tagsIdx].Value);
                        writer.WriteEndElement();
                        tagsIdx = tagsIdx + 1;
                    } while(tagsIdx < this.Tags.Count);
                }
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
            // Flush without Close leaves the caller's stream open; Save() relies on this to rewind
            // and read it.
            writer.Flush();
        }
        #endregion
    }
}
