using System;
using System.IO;

namespace Valvobex.GALVEFEN.Formats.Utilities.IR.Radiometry.UserCal
{
    public class UserConverter
    {
        #region class members

        private CalFile Cal;                   // Calibration file object.
        private NormFile[] Norms;              // Four NUC file objects.
        private AbateEntry[] AbateCfg;         // Four-entry abatement configuration.
        private NormFile EmptyNorm;            // Placeholder NUC file object.
        private ScratchEntry[] Scratch;        // Four-entry scratch area.

        private struct AbateEntry
        {
            public double tmax;                // Max temperature to use this configuration.
            public ushort counts;              // Max NUC'ed value to return.
            public Byte preset;                // Preset to use for this configuration.
        }

        private struct ScratchEntry
        {
            public double BgMin;               // Min digital count of background file.
            public double BgMax;               // Max digital count of background file.
            public double BgOffset;            // Amount to offset signal before applying coeffs.
            public double BgGain;              // Amount to gain signal before applying coeffs.
            public bool BgEasy;                // If TRUE, then file meets easy constraints.
            public UInt16 BgSpan;              // Span between min and max counts of file.
            public int[] BgAsInt;              // Array containing background file in integers.
            public int[] BgHard;               // Array containing background file after adjustments.
            public Array BgFile;               // Array containing background file as it was stored.

            public double[] ReverseCoeffs;     // Coefficients for reverse linear transform.  Null means unknown.
            public int ReversePolyOrder;       // Indicates how to reverse transform.
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Sets up a converter for a calibration file and its NUC files, for images of a given size.
        /// </summary>
        /// <param name="cal">Calibration file object.</param>
        /// <param name="norms">NUC file objects by preset, at most four.  Entries may be null.</param>
        /// <param name="width">Width of the images in pixels.</param>
        /// <param name="height">Height of the images in pixels.</param>
        public UserConverter(CalFile cal, NormFile[] norms, uint width, uint height)
        {
            byte p;                             // Preset, which is also the calibration page.
            int transformType;                  // Calibration transform type.
            double[] coeffs;                    // Calibration coefficients.
            CalRange range;                     // Counts and temperature range of a page.

            Cal = cal;
            Norms = new NormFile[4];
            Array.Copy(norms, Norms, Math.Min(norms.Length, 4));
            EmptyNorm = new NormFile();

            //
            // One abatement entry per calibration page, sorted by maximum temperature as Abate expects.
            //

            AbateCfg = new AbateEntry[Math.Min(Cal.PageCount, 4)];
            for (p = 0; p < AbateCfg.Length; p++)
            {
                range = Cal.GetCalRange(p);
                AbateCfg[p].tmax = range.MaxTemperature;
                AbateCfg[p].counts = (ushort)range.MaxCounts;
                AbateCfg[p].preset = p;
            }
            Array.Sort(AbateCfg, CompareAbateEntry);

            //
            // Scratch area per preset: background file data, and the reverse transform where it isn't linear.
            //

            Scratch = new ScratchEntry[4];
            for (p = 0; p < Scratch.Length; p++)
            {
                Scratch[p].BgHard = new int[width * height];
                Scratch[p].BgAsInt = new int[width * height];
                Scratch[p].BgGain = 1.0;
                if (!Cal.PageExists(p))
                    continue;
                if (Cal.GetBackgroundType(p) == BackgroundType.File)
                {
                    Scratch[p].BgFile = Cal.GetBackgroundFile(p, width, height);
                    Module1.ToInt(Scratch[p].BgFile, Scratch[p].BgAsInt);
                    Module1.MinMax(Scratch[p].BgFile, ref Scratch[p].BgMin, ref Scratch[p].BgMax);
                    Scratch[p].BgSpan = (UInt16)(Scratch[p].BgMax - Scratch[p].BgMin);
                    Scratch[p].BgEasy = Scratch[p].BgFile is UInt16[];
                }
                Cal.GetCoefficients(p, out transformType, out coeffs);
                if (transformType != 1 && transformType != -1 && transformType != -2)
                    Cal.GetReverseCoefficients(p, out Scratch[p].ReversePolyOrder, out Scratch[p].ReverseCoeffs);
            }
        }
        #endregion

        #region Methods

        #region ApplyNUC

        /// <summary>
        /// Returns true if applying a particular non-uniformity correction involves a LUT lookup.
        /// </summary>
        /// <param name="preset">Which non-uniformity correction file to inspect.</param>
        /// <returns>True if using a NUC file causes table lookups.</returns>
        public bool NeedToApplyNUC(sbyte preset)
        {
            NormFile temp;

            // A preset of -1 asks whether any loaded NUC file has tables. Any other out-of-range
            // preset answers false.
            if (preset == -1)
            {
                foreach (NormFile current in Norms)
                {
                    if (current != null)
                    {
                        if (current.HasTables)
                            return true;
                    }
                }
            }
            else if ((preset >= 0) && (preset < Norms.Length))
            {
                temp = Norms[preset];
                if (temp != null)
                    if (temp.HasTables)
                        return true;
            }
            return (false);
        }

        /// <summary>
        /// Executes a normal or inverse non-uniformity correction.  The non-uniformity correction is applied to each
        /// pixel, plus the pixels immediate neighbors are replicated to the bad pixel.
        /// </summary>
        /// <param name="data">A source image data array.  It might contain 16-bit binary or F2 data.</param>
        /// <param name="dataOut">A destination image data array to store results.</param>
        /// <param name="lengthInOut">The length in bytes of the data buffers.</param>
        /// <param name="gain">Table of gains, ranging from 0 to 255 and defaulting to 128=1.0.</param>
        /// <param name="offset">Table of offsets, ranging from -255 to +255 and defaulting to 0.</param>
        /// <param name="bpm">Table of bad pixel mappings.</param>
        public static unsafe void ApplyNUC(IntPtr data, IntPtr dataOut, int lengthInOut, float[] gain, Int16[] offset,
                                   uint[] bpm)
        {
            // Both buffers are read and written as 16-bit words, so the loop counter indexes
            // pixels and runs to lengthInOut / 2. Bounds on both buffers are not checked, so they
            // must hold at least lengthInOut bytes.
            UInt16* ptr_data = (UInt16*)data.ToPointer();
            UInt16* ptr_dataOut = (UInt16*)dataOut.ToPointer();
            UInt32 i = 0;						// Counts total pixels processed.
            UInt32 r;

            while (i < lengthInOut / 2)
            {
                // A bad pixel map shorter than the image leaves the tail uncorrected for bad
                // pixels; those pixels map to themselves.
                if ((bpm != null) && (i < bpm.Length))
                    r = bpm[i];					// Get index of replacement pixel.
                else
                    r = i;
                if (r < i)
                    ptr_dataOut[i] = ptr_dataOut[r];	// Replicate modified pixel.
                else
                {
                    if (gain != null)
                    {
                        if (offset != null)
                        {
                            // The result is clamped to 0..16383, so the output always fits in 14
                            // bits and leaves the top two bits clear. For example, gain 1.5, pixel
                            // 12000 and offset 10 gives 18010, which is stored as 16383.
                            float temp = (float)(gain[r] * ptr_data[r] + offset[r]);
                            float dig;

                            if (temp < 0.0f) dig = 0.0f;
                            else if (temp > 16383.0f) dig = 16383.0f;
                            else dig = temp;
                            ptr_dataOut[i] = unchecked((UInt16)((UInt32)Math.Round(dig) & 0xffff));
                        }
                        else
                        {
                            float temp = (float)(gain[r] * ptr_data[r]);
                            float dig;

                            if (temp < 0.0f) dig = 0.0f;
                            else if (temp > 16383.0f) dig = 16383.0f;
                            else dig = temp;
                            ptr_dataOut[i] = unchecked((UInt16)((UInt32)Math.Round(dig) & 0xffff));
                        }
                    }
                    else if (offset != null)
                    {
                        float temp = (float)(offset[r] + ptr_data[r]);
                        float dig;

                        if (temp < 0.0f) dig = 0.0f;
                        else if (temp > 16383.0f) dig = 16383.0f;
                        else dig = temp;
                        ptr_dataOut[i] = unchecked((UInt16)((UInt32)Math.Round(dig) & 0xffff));
                    }
                    else
                        ptr_dataOut[i] = ptr_data[r];
                }
                i++;
            }
        }

        /// <summary>
        /// Executes a normal or inverse non-uniformity correction.  The non-uniformity correction is applied to each
        /// pixel, plus the pixels immediate neighbors are replicated to the bad pixel.
        /// </summary>
        /// <param name="data">An image data array, which will be modified in place.</param>
        /// <param name="offsetSource">The offset to the first content pixel to correct.</param>
        /// <param name="gain">Table of gains, normalized to 128=1.0.</param>
        /// <param name="offset">Table of offsets, scaled in 16 bit LSBs.</param>
        /// <param name="bpm">Table of bad pixel mappings.</param>
        public static void ApplyNUC(UInt16[] data, int offsetSource, float[] gain, Int16[] offset, UInt32[] bpm)
        {
            // Pixels before offsetSource are left untouched, for example a header held in the same
            // array.
            UInt32 i = (UInt32)offsetSource;						// Counts total bytes processed.
            UInt32 r;

            while (i < (UInt32)data.Length)
            {
                if ((bpm != null) && (i < bpm.Length))
                    r = bpm[i];					// Get index of replacement pixel.
                else
                    r = i;
                // The array is modified in place, so a lower replacement index reads the already
                // corrected neighbour. In this overload the replicated pixel is therefore
                // corrected data, and processing in ascending order is required for that.
                if (r < i)
                    data[i] = data[r];			// Replicate modified pixel.
                else
                {
                    if (gain != null)
                    {
                        if (offset != null)
                        {
                            float temp = (float)(data[r] * gain[r] + offset[r]);
                            float dig;

                            if (temp < 0.0f) dig = 0.0f;
                            else if (temp > 16383.0f) dig = 16383.0f;
                            else dig = temp;
                            data[i] = unchecked((UInt16)((UInt32)Math.Round(dig) & 0xffff));
                        }
                        else
                        {
                            float temp = (float)(data[r] * gain[r]);
                            float dig;

                            if (temp < 0.0f) dig = 0.0f;
                            else if (temp > 16383.0f) dig = 16383.0f;
                            else dig = temp;
                            data[i] = unchecked((UInt16)((UInt32)Math.Round(dig) & 0xffff));
                        }
                    }
                    else if (offset != null)
                    {
                        float temp = (float)(offset[r] + data[r]);
                        float dig;

                        if (temp < 0.0f) dig = 0.0f;
                        else if (temp > 16383.0f) dig = 16383.0f;
                        else dig = temp;
                        data[i] = unchecked((UInt16)((UInt32)Math.Round(dig) & 0xffff));
                    }
                    else if (i != r)
                        data[i] = data[r];
                }
                i++;
            }
        }

        /// <summary>
        /// Executes a normal or inverse non-uniformity correction.  The non-uniformity correction is applied to each
        /// pixel, plus the pixels immediate neighbors are replicated to the bad pixel.
        /// </summary>
        /// <param name="data">An image data array, which will be modified in place.</param>
        /// <param name="gain">Table of gains, normalized to 128=1.0.</param>
        /// <param name="offset">Table of offsets, scaled in 16 bit LSBs.</param>
        /// <param name="bpm">Table of bad pixel mappings.</param>
        public static void ApplyNUC(UInt16[] data, float[] gain, Int16[] offset, UInt32[] bpm)
        {
            ApplyNUC(data, 0, gain, offset, bpm);
        }

        /// <summary>
        /// Executes a normal or inverse non-uniformity correction that would be applied to any digital count images that
        /// were loaded with a store preset setting of the NUC preset specified.
        /// </summary>
        /// <param name="preset">Preset indicating which stored non-uniformity correction to use.</param>
        /// <param name="dataIn">A source image data array, pointing to raw binary data.</param>
        /// <param name="dataOut">A destination image data array, pointing to a pre-allocated buffer for results.</param>
        /// <param name="lengthInOut">Length of the data buffers in bytes.</param>
        public void ApplyNUC(byte preset, IntPtr dataIn, IntPtr dataOut, int lengthInOut)
        {
            // A preset past the end of Norms, an absent NUC file, or one without tables leaves the
            // output buffer unwritten; the caller must not rely on dataOut being filled.
            if (preset < Norms.Length)
            {
                NormFile norm = Norms[preset];
                if (norm != null)
                    if (norm.HasTables)
                    {
                        ApplyNUC(dataIn, dataOut, lengthInOut, norm.Gain, norm.Offset, norm.BadPixelMap);
                    }
            }
        }

        /// <summary>
        /// Executes a normal or inverse non-uniformity correction that would be applied to any digital count images that
        /// were loaded with a store preset setting of the NUC preset specified.
        /// </summary>
        /// <param name="preset">Preset indicating which stored non-uniformity correction to use.</param>
        /// <param name="data">An image data array, which will be modified in place.</param>
        public void ApplyNUC(byte preset, UInt16[] data)
        {
            // This is a silent no-op when the preset has no usable NUC tables; the data is
            // returned unchanged.
            if (preset < Norms.Length)
            {
                NormFile norm = Norms[preset];
                if (norm != null)
                    if (norm.HasTables)
                    {
                        ApplyNUC(data, 0, norm.Gain, norm.Offset, norm.BadPixelMap);
                    }
            }
        }

        /// <summary>
        /// Executes a normal or inverse non-uniformity correction that would be applied to any digital count images that
        /// were loaded with a store preset setting of the NUC preset specified.
        /// </summary>
        /// <param name="preset">Preset indicating which stored non-uniformity correction to use.</param>
        /// <param name="data">An image data array, which will be modified in place.</param>
        /// <param name="offset">The offset to the first content pixel to correct.</param>
        public void ApplyNUC(byte preset, UInt16[] data, int offset)
        {
            if (preset < Norms.Length)
            {
                NormFile norm = Norms[preset];
                if (norm != null)
                    if (norm.HasTables)
                    {
                        ApplyNUC(data, offset, norm.Gain, norm.Offset, norm.BadPixelMap);
                    }
            }
        }
        #endregion

        #region Pre-LUT Transform

        /// <summary>
        /// Returns true if applying preprocessing for LUT'ing at a particular preset involves file background subtraction.
        /// </summary>
        /// <param name="preset">The power-up state to inspect.</param>
        /// <returns>True if using a power-up state would cause file background subtraction.</returns>
        public bool NeedToPrepareForLUT(byte preset)
        {
            // Only presets whose calibration page exists and uses a background file need
            // PrepareForLUT; value or absent backgrounds are handled inside the LUT itself.
            return (Cal.PageExists(preset) && (Cal.GetBackgroundType(preset) == BackgroundType.File));
        }

        /// <summary>
        /// Examines an image to determine gain/offset that will maximized precision for file background subtraction prior to LUT'ing,
        /// and applies transform to input image.
        /// </summary>
        /// <param name="data">Data to prepare for 16-bit look up table processing.</param>
        public void PrepareForLUT(UInt16[] data)
        {
            #region Variables

            int i;								// Counter.
            int[] minima;						// Tracks minimum offset in each background subtracted file.
            int[] maxima;						// Tracks maximum offset in each background subtracted file.

            #endregion

            minima = new int[Scratch.Length];
            maxima = new int[Scratch.Length];

            #region Compute gains and offsets needed to spread background values across 14 bits

            Byte p;								// Which file this pixel comes from.
            bool[] got;							// Indicates whether this is the first sample examined for a given file.
            UInt16 dig;							// Original digital count value of this pixel.
            int size = data.Length;

            //
            // Loop through each pixel in the image and categorize level according to NUC file.  Track largest and
            // smallest "background file minus background file offset" pixel values in each file. Note that we pay
            // attention only to the background file and ignores values in "overlap" regions.
            //

            got = new bool[Scratch.Length];
            for (i = 0; i < size; i++)
            {
                //
                // Convert integer data to signed and cache result, since we'll use it over and over again.
                //

                dig = data[i];					// Original digital count value of this pixel.
                // The top two bits of each pixel carry the preset index, 0..3, written by the
                // two-output Abate. The low 14 bits hold the count. Scratch must therefore have at
                // least four entries with BgHard and BgAsInt sized to the image.
                p = (byte)(dig >> 14);			// Which file this pixel comes from.
                // The background is subtracted before min and max tracking, so the ranges below
                // describe signal relative to background, which can be negative.
                Scratch[p].BgHard[i] = (dig & 0x3fff) - Scratch[p].BgAsInt[i];
                // The first pixel of each preset seeds both min and max. Presets with no pixels
                // keep 0 for both, which gives gain 1 and offset 0.
                if (!got[p])
                {
                    got[p] = true;
                    minima[p] = Scratch[p].BgHard[i];
                    maxima[p] = minima[p];
                }
                else
                {
                    if (Scratch[p].BgHard[i] < minima[p])
                        minima[p] = Scratch[p].BgHard[i];
                    if (Scratch[p].BgHard[i] > maxima[p])
                        maxima[p] = Scratch[p].BgHard[i];
                }
            }

            //
            // Loop through each NUC file and compute necessary gain and offset.  Note that we keep things as ints
            // during computations, since files could conceivably be stored with 14 bits per pixel (such as test
            // patterns!).
            //

            for (p = 0; p < Scratch.Length; p++)
            {
                // A spread that fits in 14 bits is only shifted. For example, a spread of 20000
                // gets gain 20000/16383, about 1.22, so the largest value lands at 16383.
                if ((maxima[p] - minima[p]) <= 0x3fff)
                {
                    Scratch[p].BgOffset = -minima[p];
                    Scratch[p].BgGain = 1.0;
                }
                else
                {
                    Scratch[p].BgOffset = -minima[p];
                    Scratch[p].BgGain = (maxima[p] - minima[p]) / 16383.0;
                }
            }
            #endregion

            #region Apply transform

            //
            // Loop through each pixel in the image and apply offset and gain to each pixel based on which NUC file the
            // pixel corresponds to.
            //

            for (i = 0; i < size; i++)
            {
                p = (byte)(data[i] >> 14);
                float temp = (float)((Scratch[p].BgHard[i] - minima[p]) / Scratch[p].BgGain);
                float level;

                if (temp < 0.0f) level = 0.0f;
                else if (temp > 16383.0f) level = 16383.0f;
                else level = temp;
                UInt16 outDig = unchecked((UInt16)((UInt32)Math.Round(level) & 0xffff));
                // The preset bits are restored after rescaling, so downstream lookup can still
                // select the per-preset quarter of the LUT built by CreateLUT.
                data[i] = (UInt16)(outDig | (p << 14));
            }
            #endregion
        }

        /// <summary>
        /// Transforms an image such that it will maximize precision in a subsequent 16-bit look up table transformation.
        /// </summary>
        /// <param name="preset">The power-up state that will be used for processing.</param>
        /// <param name="data">The data to scale in place.</param>
        public void PrepareForLUT(byte preset, UInt16[] data)
        {
            #region Variables

            UInt16 minimum = 0, maximum = 0;	// Minimum and maximum values in image.
            int min, max;						// Min and max values in "background minus background file" data.
            int i;								// Counter.
            int span;							// Difference between max and min against background.
            int dataSize;						// Number of pixels in source images.
            int p;

            #endregion

            #region Initialize

            //
            // Pre-initialize various things.
            //

            p = preset;
            dataSize = data.Length;
            #endregion

            #region Determine Optimal Offset and Gain

            //
            // Find minimum and maximum values in each of the three inputs.
            //

            if (Scratch[p].BgEasy)
            {
                //
                // Determine min and max values in all data samples.  Note that we can use conversions that don't please
                // the compiler, because we know that the data is integer.
                //

                UInt16[] refer = Scratch[p].BgFile as UInt16[];
                // CountsMinMax fills minimum and maximum from the image; both start at 0, so its behaviour
                // on an empty image decides the result here.
                Module1.CountsMinMax(data, ref minimum, ref maximum);

                //
                // Determine whether or not all of the counts will fit within the available data range.  If not, do hacked
                // version.
                //

                if ((Scratch[p].BgSpan + (maximum - minimum)) <= 0x3fff)
                {
                    //
                    // Loop through image and apply transform directly (no intermediate storage required).
                    //

                    for (i = 0; i < dataSize; i++)
                        data[i] = unchecked((UInt16)((Scratch[p].BgSpan - minimum + (int)data[i] - (int)(refer[i] - Scratch[p].BgMin)) & 0xffff));

                    //
                    // Set up gain and offset used for transform.
                    //

                    Scratch[p].BgOffset = Scratch[p].BgMin - minimum + Scratch[p].BgSpan;
                    Scratch[p].BgGain = 1.0;
                    return;
                }

                //
                // Compute intermediate data.
                //

                Scratch[p].BgHard[0] = data[0] - (int)refer[0];
                max = min = Scratch[p].BgHard[0];
                for (i = 1; i < dataSize; i++)
                {
                    Scratch[p].BgHard[i] = data[i] - (int)refer[i];
                    min = Math.Min(min, Scratch[p].BgHard[i]);
                    max = Math.Max(max, Scratch[p].BgHard[i]);
                }
            }
            else
            {
                //
                // Compute intermediate data.
                //

                Scratch[p].BgHard[0] = data[0] - Scratch[p].BgAsInt[0];
                max = min = Scratch[p].BgHard[0];
                for (i = 1; i < dataSize; i++)
                {
                    Scratch[p].BgHard[i] = data[i] - Scratch[p].BgAsInt[i];
                    min = Math.Min(min, Scratch[p].BgHard[i]);
                    max = Math.Max(max, Scratch[p].BgHard[i]);
                }
            }

            //
            // Compute gain and offset resulting in optimal answers from formula:
            //
            //		gain*(signal - min) + offset = 0 to 16383.
            //
            // Where min is the min against background, thus representing migration of the farthest incoming low
            // pixel value to zero.  Offset is adjusted so that background is positioned at half-way point.
            //

            span = max - min;
            // The differences are shifted so the lowest becomes 0. They are compressed only when
            // the spread exceeds 14 bits, which keeps full precision whenever possible.
            if (span <= 0x3fff)
            {
                Scratch[p].BgOffset = -min;
                Scratch[p].BgGain = 1.0;
                for (i = 0; i < dataSize; i++)
                    data[i] = unchecked((UInt16)(Scratch[p].BgHard[i] - min));
            }
            else
            {
                Scratch[p].BgOffset = -min;
                Scratch[p].BgGain = span / 16383.0;
                for (i = 0; i < dataSize; i++)
                {
                    data[i] = unchecked((UInt16)((Scratch[p].BgHard[i] - min) / Scratch[p].BgGain));
                }
            }
            #endregion
        }
        #endregion

        #region LUT Start Histogram Generation

        /// <summary>
        /// This function generates a look up table as if an NUC file did not exist.  Since there is no background
        /// file, the function requires no parameters.
        /// </summary>
        /// <param name="lut">Space for new look up table.</param>
        /// <param name="emissivity">Emissivity to use in history.</param>
        /// <param name="transmission">Transmission to use in history.</param>
        public void CreateLUT(float[] lut, double emissivity, double transmission)
        {
            byte i;							// The pixel state in question.
            int j;							// Counts number of samples in an array.
            int k;							// Offsets to LUTs based on state.
            double bgOffset;				// Background file offset required for proper processing.
            double bgGain;					// Background file gain required for proper processing.
            int transformType;				// Calibration transform type.
            double[] coeffs;				// Pointer to calibration coefficients.
            double[] argu;					// Lookup table argument.
            double[] temp;					// Lookup table results.
            float result;					// Floating point transformation output.

            argu = null;
            temp = null;
            coeffs = null;
            k = 0;
            // The transmission is inverted once here because EvaluateCalibration takes its reciprocal. A
            // transmission of 0 gives infinity, not an exception.
            transmission = 1.0 / transmission;
            // The LUT is laid out as consecutive 16384-entry blocks, one per calibration page. lut
            // must hold PageCount × 16384 floats, so that a 14-bit count with its 2-bit preset can
            // index it directly.
            for (i = 0; i < Cal.PageCount; i++)
            {
                if (Cal.PageExists(i))
                {
                    if (Cal.GetBackgroundType(i) == BackgroundType.Value)
                    {
                        bgOffset = Cal.GetBackgroundValue(i);
                        bgGain = 1.0;
                    }
                    else if (Cal.GetBackgroundType(i) == BackgroundType.File)
                    {
                        bgOffset = Scratch[i].BgOffset;
                        bgGain = Scratch[i].BgGain;
                    }
                    else
                    {
                        bgOffset = 0.0;
                        bgGain = 1.0;
                    }
                    Cal.GetCoefficients(i, out transformType, out coeffs);
                    Cal.GetLookup(i, out argu, out temp);
                    // Each input count is scaled by the background gain before the forward
                    // transform. This undoes the compression done in PrepareForLUT, so the LUT
                    // sees counts in their original scale.
                    for (j = 0; j < 16384; j++)
                    {
                        result = (float)Module1.RadianceToTemperature(Module1.EvaluateCalibration(j * bgGain, coeffs, transformType, bgOffset, transmission), argu, temp, emissivity);
                        lut[j + k] = result;
                    }
                }
                else
                {
                    // Missing pages are zero-filled, so pixels tagged with an absent preset map to
                    // 0 and not to stale data.
                    for (j = 0; j < 16384; j++)
                        lut[j + k] = 0.0f;
                }
                k += 16384;
            }
        }

        /// <summary>
        /// This function generates a look up table as if an NUC file were loaded with a given calibration file.
        /// Because an NUC file has been loaded, this function requires the load preset for the NUC file.
        /// </summary>
        /// <param name="preset">Preset indicating which stored non-uniformity correction to use.</param>
        /// <param name="lut">Space for new look up table.</param>
        /// <param name="start">The lowest pixel value we are interested in.</param>
        /// <param name="end">The highest pixel value we are interested in.</param>
        /// <param name="emissivity">Emissivity to use in history.</param>
        /// <param name="transmission">Transmission to use in history.</param>
        public void CreateLUT(byte preset, float[] lut, UInt16 start, UInt16 end, double emissivity, double transmission)
        {
            uint i;							// Counts total values processed.
            double bgOffset;				// Background file offset required for proper processing.
            uint j;							// Counter.
            double bgGain;					// Background file gain required for proper processing.
            int transformType;				// Calibration transform type.
            double[] coeffs;				// Pointer to calibration coefficients.
            double[] argu;					// Lookup table argument.
            double[] temp;					// Lookup table results.
            float result;					// Floating point transformation output.
            int offset;

            argu = null;
            temp = null;
            coeffs = null;
            bgOffset = 0.0;
            bgGain = 1.0;
            offset = start;
            // lut must hold exactly end − start + 1 entries, indexed from 0 at start. For example,
            // start 100 and end 355 need 256 entries.
            if (lut.Length != end - offset + 1)
                throw new ApplicationException("lut size mismatch");
            // A background type of None or Undefined keeps offset 0 and gain 1.
            if (Cal.GetBackgroundType(preset) == BackgroundType.Value)
            {
                bgOffset = Cal.GetBackgroundValue(preset);
            }
            else if (Cal.GetBackgroundType(preset) == BackgroundType.File)
            {
                bgOffset = Scratch[preset].BgOffset;
                bgGain = Scratch[preset].BgGain;
            }
            Cal.GetCoefficients(preset, out transformType, out coeffs);
            Cal.GetLookup(preset, out argu, out temp);
            transmission = 1.0 / transmission;
            // When end is 65535 and i is a uint, the loop still terminates, because i reaches
            // 65536.
            for (i = start; i <= end; i++)
            {
                //
                // Note that we transform the input illumination quantity, not the output, as you might
                // conclude at first glance.  This is because the illumination represents the sensor's
                // signal path, where the forward transform adds object reflections.  Rather than subtract
                // the object reflections from each input value, it is easier to efficiently transform
                // the input table by the inverse of the object reflection path.
                //

                result = (float)Module1.RadianceToTemperature(Module1.EvaluateCalibration(i * bgGain, coeffs, transformType, bgOffset, transmission), argu, temp, emissivity);
                j = (uint)(i - offset);
                lut[j] = result;
            }
        }
        #endregion

        #region A/D Abatement

        /// <summary>
        /// Finds the replacement digital count value for a digital count in a given data set such that a wider temperature
        /// range is encompassed, even though a full set of 16-bit data is not always available.  The NUC'ed data is
        /// sorted per preset, with maximum signal levels per preset as distinquished by the abatement configuration.  The
        /// routine returns both the replacement count value and the corresponding preset value.
        /// </summary>
        /// <param name="data">16-bit digital count images stored per preset.  Unused locations must be null.</param>
        /// <param name="out">Output array of NUC'ed and A/D abated values.</param>
        /// <param name="presetMap">Output array of preset values to use in abatement historgam.  Can be null.</param>
        public void Abate(UInt16[][] data, UInt16[] @out, Byte[] presetMap)
        {
            UInt16 dig = 0;				// Holds the NUC'ed pixel value under consideration.
            int i;						// Counter.
            int j;						// Counter.
            int active;					// Number of usable abatement configuration entries.
            AbateEntry[] abateUsed;		// Valid abatement entries, sorted by tmax.
            NormFile temp;				// Holds replacement NUC file object.
            NormFile current;			// Non-uniformity correction for a particular pixel.
            NormFile[] local;			// Valid local non-uniformity corrections, guaranteed to not be null.

            // Only configuration entries whose preset image is present are kept, in AbateCfg
            // order. Entries are tried from first to last, so AbateCfg must already be ordered by
            // tmax, as CompareAbateEntry sorts it, for the lowest usable range to win.
            abateUsed = new AbateEntry[4];
            active = 0;
            foreach (AbateEntry entry in AbateCfg)
            {
                if (data[entry.preset] != null)
                    abateUsed[active++] = entry;
            }
            // Absent NUC files are replaced with EmptyNorm so the per-pixel call always gets a
            // non-null object.
            local = new NormFile[4];
            for (i = 0; i < 4; i++)
            {
                temp = Norms[i];
                if (temp == null)
                    temp = EmptyNorm;
                local[i] = temp;
            }
            for (i = 0; i < @out.Length; i++)
            {
                //
                // Find first entry with acceptable count.
                //

                j = 0;
                while (j < active)
                {
                    current = local[abateUsed[j].preset];
                    dig = Module1.ApplyNUC(i, data[abateUsed[j].preset], current.Gain,
                                 current.Offset, current.BadPixelMap);
                    // The first preset whose corrected count does not exceed its ceiling is taken.
                    // If none qualifies, dig keeps the value from the last preset tried.
                    if (dig <= abateUsed[j].counts)
                        break;
                    j++;
                }
                // A fall-through keeps the last entry tried, so the reported preset is the one that
                // produced dig.
                if (j == active)
                    j = active - 1;
                @out[i] = dig;
                if (presetMap != null)
                    presetMap[i] = abateUsed[j].preset;
            }
        }

        /// <summary>
        /// Finds the replacement digital count value for a digital count in a given data set such that a wider temperature
        /// range is encompassed, even though a full set of 16-bit data is not always available.  The NUC'ed data is
        /// sorted per preset, with maximum signal levels per preset as distinquished by the abatement configuration.
        /// </summary>
        /// <param name="data">16-bit digital count images stored per preset.  Unused locations must be null.</param>
        /// <param name="out">Output array of NUC'ed and A/D abated values.  Result is encoded with preset in
        /// the high two bits.</param>
        public void Abate(UInt16[][] data, UInt16[] @out)
        {
            UInt16 dig = 0;				// Holds the NUC'ed pixel value under consideration.
            int i;						// Counter.
            int j;						// Counter.
            int active;					// Number of usable abatement configuration entries.
            Byte p;						// The preset being considered for the current entry.
            AbateEntry[] abateUsed;		// Valid abatement entries, sorted by tmax.
            NormFile temp;				// Holds replacement NUC file object.
            NormFile current;			// Non-uniformity correction for a particular pixel.
            NormFile[] local;			// Valid local non-uniformity corrections, guaranteed to not be null.

            //
            // Set up working data.
            //

            abateUsed = new AbateEntry[4];
            active = 0;
            foreach (AbateEntry entry in AbateCfg)
            {
                if (data[entry.preset] != null)
                    abateUsed[active++] = entry;
            }
            local = new NormFile[4];
            for (i = 0; i < 4; i++)
            {
                temp = Norms[i];
                if (temp == null)
                    temp = EmptyNorm;
                local[i] = temp;
            }

            //
            // Apply NUC and abatement.
            //

            for (i = 0; i < @out.Length; i++)
            {
                //
                // Find first entry with acceptable count.
                //

                j = 0;
                while (j < active)
                {
                    p = abateUsed[j].preset;
                    current = local[p];
                    dig = Module1.ApplyNUC(i, data[p], current.Gain, current.Offset,
                                 current.BadPixelMap);
                    if (dig <= abateUsed[j].counts)
                        break;
                    j++;
                }
                if (j == active)
                    j = active - 1;
                // The preset is packed into bits 14..15 above the 14-bit count. This is the layout
                // that PrepareForLUT and the CreateLUT block order decode. dig must stay at or
                // below 16383, or it spills into the preset bits.
                @out[i] = unchecked((UInt16)((((UInt32)abateUsed[j].preset) << 14) | dig));
            }
        }


        #endregion

        #region Conversion

        /// <summary>
        /// Converts a digital count value (like from a temperature scale bar) from a particular preset to the calibrated
        /// equivalent at the target.
        /// </summary>
        /// <param name="preset">The current preset.</param>
        /// <param name="signal">The digital count to convert.</param>
        /// <param name="emissivity">Emissivity to use in history.</param>
        /// <param name="transmission">Transmission to use in history.</param>
        /// <returns>An output radiometric count in target space.</returns>
        public double SignalToOutput(byte preset, double signal, double emissivity, double transmission)
        {
            double bgOffset, bgGain;
            int p;
            int transformType;			// Calibration transform type.
            double[] coeffs;			// Pointer to calibration coefficients.
            double[] argu, temp;		// Lookup table space.

            argu = null;
            temp = null;
            coeffs = null;
            bgOffset = 0.0;
            bgGain = 1.0;
            if (Cal.GetBackgroundType(preset) == BackgroundType.Value)
            {
                bgOffset = Cal.GetBackgroundValue(preset);
            }
            else if (Cal.GetBackgroundType(preset) == BackgroundType.File)
            {
                p = preset;
                bgOffset = Scratch[p].BgOffset;
                bgGain = Scratch[p].BgGain;
            }
            Cal.GetCoefficients(preset, out transformType, out coeffs);
            Cal.GetLookup(preset, out argu, out temp);
            // This mirrors CreateLUT: the transmission is inverted before EvaluateCalibration. Keep these
            // identical, or scale-bar values will disagree with the image.
            transmission = 1.0 / transmission;
            return (Module1.RadianceToTemperature(Module1.EvaluateCalibration(bgGain * signal, coeffs, transformType, bgOffset, transmission), argu,
                temp, emissivity));
        }

        /// <summary>
        /// Converts a digital count value (like from a temperature scale bar) from the target to the equivalent in a
        /// particular preset.
        /// </summary>
        /// <param name="preset">The current preset.</param>
        /// <param name="output">The digital count to convert.</param>
        /// <param name="emissivity">Emissivity to use in history.</param>
        /// <param name="transmission">Transmission to use in history.</param>
        /// <returns>A signal radiometric count in the particular preset.</returns>
        public double OutputToSignal(byte preset, double output, double emissivity, double transmission)
        {
            double signal;

            #region Variables

            int transformType;			// Calibration transform type.
            double[] coeffs;			// Pointer to calibration coefficients.
            double[] argu, temp;		// Lookup table space.
            double bgOffset;
            double bgGain;
            double inLut;
            int p;

            #endregion

            argu = null;
            temp = null;
            coeffs = null;
            bgOffset = 0.0;
            bgGain = 1.0;
            if (Cal.GetBackgroundType(preset) == BackgroundType.Value)
            {
                bgOffset = Cal.GetBackgroundValue(preset);
            }
            else if (Cal.GetBackgroundType(preset) == BackgroundType.File)
            {
                p = preset;
                bgOffset = Scratch[p].BgOffset;
                bgGain = Scratch[p].BgGain;
            }
            Cal.GetCoefficients(preset, out transformType, out coeffs);
            Cal.GetLookup(preset, out argu, out temp);
            transmission = 1.0 / transmission;
            // TemperatureToRadiance inverts the output lookup back to a pre-table value. The branches below then
            // invert the calibration transform per transformType.
            inLut = Module1.TemperatureToRadiance(output, argu, temp, emissivity);


            //
            // Check to see if we have a linear facility to do a reverse transformation.
            //

            if (transformType == 1)
            {
                // Transform type 1 ignores the background offset, unlike -2 and -1, so a
                // value-type background is not re-added here.
                signal = ((inLut / transmission - coeffs[0]) / coeffs[1]) / bgGain;
            }

            //
            // Determine if we have a linear fit over the valid temperature range, which allows a den-norm transformation.
            //

            else if (transformType == -2)
            {
                signal = (((inLut / transmission - coeffs[0]) / coeffs[1]) + bgOffset) / bgGain;
            }

            //
            // Default is to evaluate the reverse transform polynomial, which is precomputed ahead of time.  Note that we
            // always present values to the user in 16 bits.  Can't send integers 8-/12-bit calibrations....
            //

            else if (transformType == -1)
            {
                // Type -1 divides by transmission after removing coeffs[0], whereas -2 divides
                // before removing it. The two orders give different results whenever transmission
                // is not 1.
                signal = (((inLut - coeffs[0]) / transmission / coeffs[1]) + bgOffset) / bgGain;
            }
            else
            {
                // Other transform types need ReverseCoeffs precomputed for this preset; a null
                // entry means the reverse transform is unknown.
                signal = ((Module1.EvaluatePolynomial(inLut, Scratch[preset].ReverseCoeffs) + bgOffset) / bgGain);
            }
            return (signal);
        }
        #endregion

        #region Convenience

        /// <summary>
        /// Convenience routine to sort structures by maximum temperature.
        /// </summary>
        /// <param name="one">First structure to compare.</param>
        /// <param name="two">Second structure to compare.</param>
        /// <returns>0 if equal, 1 if one is greater than two, and -1 if one is less than two.</returns>
        private static int CompareAbateEntry(AbateEntry one, AbateEntry two)
        {
            // Ordering is ascending by tmax, and equal temperatures compare as 0, so their
            // relative order is left to the sort.
            if (one.tmax > two.tmax)
                return (1);
            if (one.tmax < two.tmax)
                return (-1);
            return (0);
        }
        #endregion
        #endregion
    }
}
