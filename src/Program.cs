/*
 * Runs a command-line bridge that drives a fingerprint reader through the native dpfpdd device
 * library and the dpfj feature library. It writes each result as indented JSON on standard output
 * and sends diagnostics to standard error. Main dispatches on the first argument to listing
 * devices, capturing a print, or matching a probe template against candidates. Capture opens the
 * reader, grabs an ANSI 381 image, derives an ANSI 378 template from it with ExtractFeatures and
 * builds a data URI of the image with ConvertRawImageToBase64. Matching decodes base64 templates
 * and scores each pair with CompareFingerprints, keeping the lowest score, and native buffers are
 * freed in finally blocks.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Collections.Generic;
using System.IO;

namespace FingerPrintBridge
{
    class Program
    {
        // Constants
        private const int DPFJ_FID_ANSI_381_2004 = 1;
        /// <summary>
        /// These format identifiers are passed to dpfj: the FID value describes the captured image
        /// and the FMD value the template. The same FMD value is used for both extraction and
        /// comparison, so templates produced by --capture can be fed back into --match.
        /// </summary>
        private const int DPFJ_FMD_ANSI_378_2004 = 1;
        private const int DPFJ_SUCCESS = 0;
        private const int DPFJ_E_MORE_DATA = -24;
        /// <summary>
        /// Integer division of this value gives the match threshold: 2147483647 / 100000 = 21474,
        /// so only scores below 21474 count as a match in MatchFingerprints.
        /// </summary>
        private const int DPFJ_PROBABILITY_ONE = 0x7fffffff;
        // dpfj_compare yields a dissimilarity score; accept at a false match rate of 1 in 100000
        private const int DPFJ_MATCH_THRESHOLD = DPFJ_PROBABILITY_ONE / 100000;
        private const int DPFPDD_SUCCESS = 0;
        /// <summary>
        /// The code treats this code as the expected answer to a size-only call made with a null
        /// buffer, and any other non-success value as failure.
        /// </summary>
        private const int DPFPDD_E_MORE_DATA = -24;
        private const uint DPFPDD_PRIORITY_DEFAULT = 0;
        /// <summary>
        /// The format must agree with DPFJ_FID_ANSI_381_2004 in ExtractFeatures, because the
        /// captured buffer is handed there unchanged.
        /// </summary>
        private const uint DPFPDD_IMG_FMT_ANSI381 = 1;
        private const uint DPFPDD_IMG_PROC_NONE = 0;

        // DigitalPersona DPFJ functions
        [DllImport("dpfj.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int dpfj_create_fmd_from_fid(
            int fid_format, IntPtr fid, int fid_size,
            int fmd_format, IntPtr fmd, ref int fmd_size);

        /// <summary>
        /// Both templates are given with view index 0. MatchFingerprints treats the score written
        /// to match_score as a dissimilarity, where lower means more alike.
        /// </summary>
        [DllImport("dpfj.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int dpfj_compare(
            int fmd_format1, IntPtr fmd1, int fmd1_size, int fmd1_view_idx,
            int fmd_format2, IntPtr fmd2, int fmd2_size, int fmd2_view_idx,
            ref int match_score);

        // DigitalPersona DPFPDD functions (fingerprint device driver)
        [DllImport("dpfpdd.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int dpfpdd_init();

        [DllImport("dpfpdd.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int dpfpdd_exit();

        /// <summary>
        /// Used in two steps: a null buffer to learn the count, then an array of that many
        /// DPFPDD_DEV_INFO entries.
        /// </summary>
        [DllImport("dpfpdd.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int dpfpdd_query_devices(IntPtr pDevInfo, ref uint pDevCount);

        /// <summary>
        /// With no CharSet given, device_name is marshalled as an ANSI string; it is either the
        /// name read from DPFPDD_DEV_INFO or the value passed with --device.
        /// </summary>
        [DllImport("dpfpdd.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int dpfpdd_open(string device_name, ref IntPtr device_handle);

        [DllImport("dpfpdd.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int dpfpdd_close(IntPtr device_handle);

        /// <summary>
        /// CaptureFingerprint calls this twice: first with image_data null so that image_size is
        /// filled in, then with a buffer of that size.
        /// </summary>
        [DllImport("dpfpdd.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int dpfpdd_capture(IntPtr device_handle, uint priority, int timeout, 
            ref DPFPDD_CAPTURE_PARAM capture_param, IntPtr capture_result, ref uint image_size, IntPtr image_data);

        [DllImport("dpfpdd.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int dpfpdd_get_device_status(IntPtr device_handle, ref uint status);

        // Struct definitions
        [StructLayout(LayoutKind.Sequential)]
        private struct DPFPDD_DEV_INFO
        {
            /// <summary>
            /// The code writes this size field before each query. With the default ANSI character
            /// set the struct marshals to 4 + 64 + 64 = 132 bytes, which is the stride used to walk
            /// the device array.
            /// </summary>
            public uint size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string sn;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DPFPDD_CAPTURE_PARAM
        {
            /// <summary>
            /// Set to the marshalled size of this struct before it is passed to dpfpdd_capture.
            /// </summary>
            public uint size;
            public uint image_fmt;
            public uint image_proc;
            public uint image_res;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DPFPDD_IMAGE_INFO
        {
            public uint size;
            public uint width;
            public uint height;
            public uint res;
            public uint bpp;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DPFPDD_CAPTURE_RESULT
        {
            public uint size;
            /// <summary>
            /// A value of zero makes CaptureFingerprint fail even when the call itself returned
            /// success, and quality is then reported in the error.
            /// </summary>
            public int success;
            public int quality;
            /// <summary>
            /// The nested info carries the width, height and bpp that ConvertRawImageToBase64 uses
            /// to lay out pixels. Its own size field is set before capture.
            /// </summary>
            public DPFPDD_IMAGE_INFO info;
        }

        static void Main(string[] args)
        {
            // Diagnostics go to standard error so that standard output carries only the JSON
            // result or the help text.
            try
            {
                // Logging für Debugging-Zwecke hinzufügen
                Console.Error.WriteLine($"OS: {Environment.OSVersion}");
                Console.Error.WriteLine($"64bit OS: {Environment.Is64BitOperatingSystem}");
                Console.Error.WriteLine($"64bit Process: {Environment.Is64BitProcess}");
                Console.Error.WriteLine($"Current Directory: {Environment.CurrentDirectory}");
                Console.Error.WriteLine($".NET Version: {Environment.Version}");

                if (args.Length == 0)
                {
                    Console.Error.WriteLine("No command specified. Use --help for usage information.");
                    Environment.Exit(1);
                }

                string command = args[0];

                // Only args[0] selects the command. Later arguments are parsed by the command
                // itself, and --help and --list-devices ignore them.
                switch (command)
                {
                    case "--help":
                        ShowHelp();
                        break;
                    case "--list-devices":
                        ListDevices();
                        break;
                    case "--capture":
                        CaptureFingerprint(args);
                        break;
                    case "--match":
                        MatchFingerprints(args);
                        break;
                    default:
                        Console.Error.WriteLine($"Unknown command: {command}");
                        Environment.Exit(1);
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Error: {ex.Message}");
                Console.Error.WriteLine($"Stack Trace: {ex.StackTrace}");
                // Any exception from a command ends here, which is how the commands report
                // failure. Standard output gets a JSON object with success false and the message
                // plus stack trace, and the process exits with code 1. The devices field is an
                // empty array in this object whatever the command was.
                OutputJson(new { success = false, error = ex.Message + "\r\n" + ex.StackTrace, devices = new object[0] });
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Writes usage as plain text to standard output; this is the one command whose standard
        /// output is not JSON.
        /// </summary>
        static void ShowHelp()
        {
            Console.WriteLine("DigitalPersona Fingerprint Bridge");
            Console.WriteLine("Usage:");
            Console.WriteLine("  --help                    Show this help message");
            Console.WriteLine("  --list-devices            List available fingerprint devices");
            Console.WriteLine("  --capture [options]       Capture a fingerprint");
            Console.WriteLine("    --device <id>           Specify device ID (optional)");
            Console.WriteLine("    --timeout <ms>          Specify timeout in milliseconds (default: 30000)");
            Console.WriteLine("  --match [options]         Match fingerprints");
            Console.WriteLine("    --probe <features>      Probe features to match");
            Console.WriteLine("    --candidate <id> <features>  Candidate features for comparison (can be multiple)");
        }

        /// <summary>
        /// Serializes the anonymous objects by their property names, indented, as the single JSON
        /// document on standard output.
        /// </summary>
        static void OutputJson(object data)
        {
            var options = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(data, options);
            Console.WriteLine(json);
        }

        static void ListDevices()
        {
            int result = dpfpdd_init();
            if (result != DPFPDD_SUCCESS)
            {
                throw new Exception($"Failed to initialize DPFPDD: {result}");
            }

            try
            {
                uint devCount = 0;
                // A count-only query with a null buffer. With at least one device attached the
                // library answers DPFPDD_E_MORE_DATA; with none it answers SUCCESS and a zero
                // count, which gives an empty list.
                result = dpfpdd_query_devices(IntPtr.Zero, ref devCount);
                if (result != DPFPDD_E_MORE_DATA && result != DPFPDD_SUCCESS)
                {
                    throw new Exception($"Failed to query devices count: {result}");
                }

                var devices = new List<object>();

                if (devCount > 0)
                {
                    // Allocate memory for all devices
                    int structSize = Marshal.SizeOf(typeof(DPFPDD_DEV_INFO));
                    // With two devices at 132 bytes each this allocates 264 bytes, and the second
                    // entry starts at offset 132.
                    IntPtr pDevInfo = Marshal.AllocHGlobal((int)devCount * structSize);

                    try
                    {
                        // Initialize each structure with the correct size
                        for (int i = 0; i < devCount; i++)
                        {
                            IntPtr current = new IntPtr(pDevInfo.ToInt64() + (i * structSize));
                            // Given the sequential layout, these first four bytes of each entry
                            // are the uint size field.
                            Marshal.WriteInt32(current, structSize); // Set the size field to structSize
                        }

                        // devCount is passed by ref again, so the parse loop below uses whatever
                        // count this call reports.
                        result = dpfpdd_query_devices(pDevInfo, ref devCount);
                        if (result != DPFPDD_SUCCESS)
                        {
                            throw new Exception($"Failed to query devices: {result}");
                        }

                        // Parse all devices
                        for (int i = 0; i < devCount; i++)
                        {
                            IntPtr current = new IntPtr(pDevInfo.ToInt64() + (i * structSize));
                            var devInfo = (DPFPDD_DEV_INFO)Marshal.PtrToStructure(current, typeof(DPFPDD_DEV_INFO));
                            
                            // Both id and name take the device name, which is also the string that
                            // --device expects for --capture.
                            devices.Add(new
                            {
                                id = devInfo.name,
                                name = devInfo.name,
                                serial = devInfo.sn
                            });
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(pDevInfo);
                    }
                }

                OutputJson(new
                {
                    success = true,
                    devices = devices
                });
            }
            finally
            {
                // Runs on success and on any exception raised after a successful init.
                dpfpdd_exit();
            }
        }

        static void CaptureFingerprint(string[] args)
        {
            string deviceId = null;
            int timeout = 30000; // 30 Sekunden Default

            // Parse arguments
            for (int i = 1; i < args.Length; i++)
            {
                // Unknown arguments are skipped and a flag with no following value is ignored. A
                // repeated flag keeps its last value, and an unparsable timeout leaves the default
                // of 30000.
                if (args[i] == "--device" && i + 1 < args.Length)
                {
                    deviceId = args[++i];
                }
                else if (args[i] == "--timeout" && i + 1 < args.Length)
                {
                    if (int.TryParse(args[++i], out int parsedTimeout))
                    {
                        timeout = parsedTimeout;
                    }
                }
            }

            int result = dpfpdd_init();
            if (result != DPFPDD_SUCCESS)
            {
                throw new Exception($"Failed to initialize DPFPDD: {result}");
            }

            try
            {
                // Get devices if no device ID specified
                if (string.IsNullOrEmpty(deviceId))
                {
                    uint devCount = 0;
                    result = dpfpdd_query_devices(IntPtr.Zero, ref devCount);
                    // Unlike ListDevices, a SUCCESS answer to the count query counts as no devices
                    // here, so capture needs DPFPDD_E_MORE_DATA together with a non-zero count.
                    if (result != DPFPDD_E_MORE_DATA || devCount == 0)
                    {
                        throw new Exception("No fingerprint devices found");
                    }

                    int structSize = Marshal.SizeOf(typeof(DPFPDD_DEV_INFO));
                    IntPtr pDevInfo = Marshal.AllocHGlobal((int)devCount * structSize);
                    try
                    {
                        // Pre-initialize structures with the correct size
                        for (int i = 0; i < devCount; i++)
                        {
                            IntPtr current = new IntPtr(pDevInfo.ToInt64() + (i * structSize));
                            Marshal.WriteInt32(current, structSize); // Set the size field to structSize
                        }

                        result = dpfpdd_query_devices(pDevInfo, ref devCount);
                        if (result != DPFPDD_SUCCESS)
                        {
                            throw new Exception($"Failed to query devices: {result}");
                        }

                        // Only the first entry is read, so without --device the reader used is the
                        // first one the library lists.
                        var firstDevice = (DPFPDD_DEV_INFO)Marshal.PtrToStructure(pDevInfo, typeof(DPFPDD_DEV_INFO));
                        deviceId = firstDevice.name;
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(pDevInfo);
                    }
                }

                // Open device
                IntPtr hDevice = IntPtr.Zero;
                // This method owns hDevice and closes it in the finally below before dpfpdd_exit
                // runs.
                result = dpfpdd_open(deviceId, ref hDevice);
                if (result != DPFPDD_SUCCESS)
                {
                    throw new Exception($"Failed to open device: {result}");
                }

                try
                {
                    // Get device status
                    uint status = 0;
                    // A failing status query aborts the command before any capture is attempted.
                    result = dpfpdd_get_device_status(hDevice, ref status);
                    if (result != DPFPDD_SUCCESS)
                    {
                        throw new Exception($"Failed to get device status: {result}");
                    }

                    // Set up capture parameters
                    DPFPDD_CAPTURE_PARAM param = new DPFPDD_CAPTURE_PARAM
                    {
                        size = (uint)Marshal.SizeOf(typeof(DPFPDD_CAPTURE_PARAM)),
                        image_fmt = DPFPDD_IMG_FMT_ANSI381,
                        image_proc = DPFPDD_IMG_PROC_NONE,
                        image_res = 500
                    };

                    // Allocate capture result
                    int resultSize = Marshal.SizeOf(typeof(DPFPDD_CAPTURE_RESULT));
                    // The library writes the result through pResult, so the struct lives in
                    // unmanaged memory. StructureToPtr fills it from the managed copy with both
                    // size fields set.
                    IntPtr pResult = Marshal.AllocHGlobal(resultSize);
                    try
                    {
                        // Prepare result structure with correct size
                        DPFPDD_CAPTURE_RESULT captureResult = new DPFPDD_CAPTURE_RESULT
                        {
                            size = (uint)resultSize,
                            info = new DPFPDD_IMAGE_INFO
                            {
                                size = (uint)Marshal.SizeOf(typeof(DPFPDD_IMAGE_INFO))
                            }
                        };
                        // fDeleteOld is false because the freshly allocated block holds no earlier
                        // structure that would need releasing.
                        Marshal.StructureToPtr(captureResult, pResult, false);

                        // Get image size first (init with NULL image data)
                        uint imageSize = 0;
                        result = dpfpdd_capture(hDevice, DPFPDD_PRIORITY_DEFAULT, timeout, ref param, pResult, ref imageSize, IntPtr.Zero);
                        // The size probe must answer DPFPDD_E_MORE_DATA. Any other code, including
                        // success, aborts, since no image buffer size would be known.
                        if (result != DPFPDD_E_MORE_DATA)
                        {
                            throw new Exception($"Failed to get image size for capture: {result}");
                        }

                        // Allocate memory for image data
                        IntPtr pImageData = Marshal.AllocHGlobal((int)imageSize);
                        try
                        {
                            // Reset result structure with correct size before capture
                            Marshal.StructureToPtr(captureResult, pResult, false);

                            // Capture fingerprint
                            Console.Error.WriteLine($"Waiting up to {timeout/1000} seconds for fingerprint...");
                            // The wait message before this call rounds down: a timeout of 2500 ms
                            // prints 2 seconds.
                            result = dpfpdd_capture(hDevice, DPFPDD_PRIORITY_DEFAULT, timeout, ref param, pResult, ref imageSize, pImageData);
                            if (result != DPFPDD_SUCCESS)
                            {
                                if (result == -51) // DPFPDD_E_TIMEOUT
                                {
                                    throw new Exception("Capture timed out");
                                }
                                else
                                {
                                    throw new Exception($"Failed to capture fingerprint: {result}");
                                }
                            }

                            // Read result
                            captureResult = (DPFPDD_CAPTURE_RESULT)Marshal.PtrToStructure(pResult, typeof(DPFPDD_CAPTURE_RESULT));
                            // A call can return success yet leave success at zero in the result.
                            // That case is treated as a failure carrying the reported quality.
                            if (captureResult.success == 0)
                            {
                                throw new Exception($"Capture unsuccessful, quality: {captureResult.quality}");
                            }

                            Console.Error.WriteLine("Fingerprint captured successfully");

                            // Copy image data to managed byte array
                            byte[] imageData = new byte[imageSize];
                            // imageSize is a ref argument, so after the second call it gives the
                            // byte count that is copied here.
                            Marshal.Copy(pImageData, imageData, 0, (int)imageSize);

                            // Extract fingerprint features
                            byte[] featureData = ExtractFeatures(imageData, (int)imageSize);

                            // Convert raw image data to base64 encoded PNG or raw data for display
                            string imageBase64 = ConvertRawImageToBase64(imageData, (int)imageSize, captureResult.info);

                            // image is a data URI string, and features is the base64 template that
                            // --match accepts as --probe or as a --candidate value.
                            OutputJson(new
                            {
                                success = true,
                                image = imageBase64,
                                features = Convert.ToBase64String(featureData),
                                quality = captureResult.quality
                            });
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(pImageData);
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(pResult);
                    }
                }
                finally
                {
                    // The finally blocks unwind in reverse order: image buffer, result struct,
                    // device handle, then library exit.
                    dpfpdd_close(hDevice);
                }
            }
            finally
            {
                dpfpdd_exit();
            }
        }

        /// <summary>
        /// Treats the whole captured buffer as an ANSI 381 image record and turns it into an ANSI
        /// 378 template. It uses the dpfj size-then-fill pattern and returns the template as a
        /// managed array.
        /// </summary>
        static byte[] ExtractFeatures(byte[] imageData, int imageSize)
        {
            // First call to get required size
            int featureSize = 0;
            // The library reads the image through a pointer, so the managed bytes are copied into
            // an unmanaged block, which the outer finally frees.
            IntPtr pImageData = Marshal.AllocHGlobal(imageSize);
            Marshal.Copy(imageData, 0, pImageData, imageSize);
            
            try
            {
                // Get required size for features
                int result = dpfj_create_fmd_from_fid(DPFJ_FID_ANSI_381_2004, pImageData, imageSize, DPFJ_FMD_ANSI_378_2004, IntPtr.Zero, ref featureSize);
                // The size call must answer DPFJ_E_MORE_DATA. Success or any error aborts, because
                // featureSize would then not be known.
                if (result != DPFJ_E_MORE_DATA)
                {
                    throw new Exception($"Failed to get feature size: {result}");
                }

                // Allocate buffer for features
                IntPtr pFeatures = Marshal.AllocHGlobal(featureSize);
                
                try
                {
                    // Extract features
                    result = dpfj_create_fmd_from_fid(DPFJ_FID_ANSI_381_2004, pImageData, imageSize, DPFJ_FMD_ANSI_378_2004, pFeatures, ref featureSize);
                    // featureSize is ref, so after success it holds the bytes actually written.
                    // That value sizes the managed array and drives the copy that follows.
                    if (result != DPFJ_SUCCESS)
                    {
                        throw new Exception($"Failed to extract features: {result}");
                    }

                    // Copy features data to managed array - use featureSize directly
                    byte[] featureData = new byte[featureSize];
                    Marshal.Copy(pFeatures, featureData, 0, featureSize);
                    return featureData;
                }
                finally
                {
                    Marshal.FreeHGlobal(pFeatures);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(pImageData);
            }
        }

        /// <summary>
        /// Returns a data URI: a PNG for 8-bit images, built from the trailing width x height
        /// bytes, or otherwise the whole buffer as image/raw. Failures inside, such as zero
        /// dimensions or a buffer shorter than width x height, end in the catch and yield the raw
        /// form, so the capture still succeeds.
        /// </summary>
        static string ConvertRawImageToBase64(byte[] imageData, int imageSize, DPFPDD_IMAGE_INFO info)
        {
            try
            {
                int width = (int)info.width;
                int height = (int)info.height;
                int bpp = (int)info.bpp;

                // Only 8-bit grayscale images are converted
                if (bpp != 8)
                {
                    // For non-grayscale images, return raw data
                    return "data:image/raw;base64," + Convert.ToBase64String(imageData, 0, imageSize);
                }

                // Create a bitmap from raw grayscale data
                using (var bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format8bppIndexed))
                {
                    // Set up the color palette for grayscale
                    var palette = bitmap.Palette;
                    // Format8bppIndexed needs all 256 palette entries mapped to equal R, G and B
                    // values so that each byte shows as that gray level.
                    for (int i = 0; i < 256; i++)
                    {
                        palette.Entries[i] = System.Drawing.Color.FromArgb(i, i, i);
                    }
                    // The Palette getter returns a copy, so the edited entries take effect only
                    // when the palette is assigned back.
                    bitmap.Palette = palette;
                    
                    // Lock the bitmap memory area
                    var bitmapData = bitmap.LockBits(
                        new System.Drawing.Rectangle(0, 0, width, height),
                        System.Drawing.Imaging.ImageLockMode.WriteOnly,
                        System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
                    
                    try
                    {
                        // Copy the raw image data to the bitmap
                        int srcStride = width;
                        // The pixels are the last width x height bytes. An ANSI 381 record puts its
                        // 50-byte header before them, and raw pixels alone start at 0.
                        int srcOffset = imageSize - width * height;
                        // Bitmap rows are padded to a multiple of four bytes, so dstStride can
                        // exceed width. For width 357 the stride is 360, and each row copies
                        // min(357, 360) = 357 bytes, leaving the padding untouched.
                        int dstStride = bitmapData.Stride;
                        
                        for (int y = 0; y < height; y++)
                        {
                            // Each destination row starts y strides from Scan0, while source rows
                            // lie back to back from srcOffset.
                            IntPtr dst = new IntPtr(bitmapData.Scan0.ToInt64() + y * dstStride);
                            Marshal.Copy(imageData, srcOffset + y * srcStride, dst, Math.Min(srcStride, dstStride));
                        }
                    }
                    finally
                    {
                        // Runs even when a row copy throws, so the bitmap is unlocked before it is
                        // saved or disposed.
                        bitmap.UnlockBits(bitmapData);
                    }
                    
                    // Save the bitmap as PNG to a memory stream
                    using (var stream = new MemoryStream())
                    {
                        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                        return "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                // If image conversion fails, fall back to returning raw data
                Console.Error.WriteLine($"Error converting image: {ex.Message}");
                return "data:image/raw;base64," + Convert.ToBase64String(imageData, 0, imageSize);
            }
        }

        /// <summary>
        /// Parses one probe and any number of candidates, compares each candidate with the probe,
        /// and reports the lowest-scoring candidate and whether it passed the threshold.
        /// </summary>
        static void MatchFingerprints(string[] args)
        {
            string probe = null;
            Dictionary<string, string> candidates = new Dictionary<string, string>();
            
            // Parse arguments
            for (int i = 1; i < args.Length; i++)
            {
                // A --candidate needs both an id and features after it, and is skipped if either
                // is missing. A repeated id replaces the earlier features, so each id is compared
                // once.
                if (args[i] == "--probe" && i + 1 < args.Length)
                {
                    probe = args[++i];
                }
                else if (args[i] == "--candidate" && i + 2 < args.Length)
                {
                    string candidateId = args[++i];
                    string candidateFeatures = args[++i];
                    candidates[candidateId] = candidateFeatures;
                }
            }

            // A missing probe or missing candidates throw to Main, which reports success false.
            if (string.IsNullOrEmpty(probe))
            {
                throw new Exception("No probe features provided");
            }

            if (candidates.Count == 0)
            {
                throw new Exception("No candidate features provided");
            }

            // Convert base64 to byte arrays
            byte[] probeFeatures = Convert.FromBase64String(probe);
            
            // Find best match
            string bestMatchId = null;
            // An invalid base64 probe throws before this point and fails the whole command. A bad
            // candidate only skips that candidate, and on a tie the earlier-enumerated candidate
            // stays best.
            int bestScore = int.MaxValue;
            bool isMatch = false;

            foreach (var candidate in candidates)
            {
                try
                {
                    string candidateId = candidate.Key;
                    byte[] candidateFeatures = Convert.FromBase64String(candidate.Value);

                    int score = CompareFingerprints(probeFeatures, candidateFeatures);

                    // Lower scores win. If candidates score 50000 then 3000, the first becomes
                    // best without a match since 50000 is not below 21474, and the second replaces
                    // it and sets isMatch. isMatch is never reset, and the best score only falls,
                    // so it ends up true exactly when the final best score is below the threshold.
                    if (bestMatchId == null || score < bestScore)
                    {
                        bestScore = score;
                        bestMatchId = candidateId;
                        
                        if (score < DPFJ_MATCH_THRESHOLD)
                        {
                            isMatch = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A decode or compare failure is logged, and that candidate takes no part in
                    // the ranking.
                    Console.Error.WriteLine($"Error comparing with candidate {candidate.Key}: {ex.Message}");
                }
            }

            // If every candidate failed, matchedCandidateId is null, isMatch is false and score is
            // 0 rather than int.MaxValue, while success is still true.
            OutputJson(new
            {
                success = true,
                isMatch = isMatch,
                matchedCandidateId = bestMatchId,
                score = bestMatchId == null ? 0 : bestScore
            });
        }

        /// <summary>
        /// Copies both templates into unmanaged memory, compares them as ANSI 378 templates at view
        /// 0 and returns the library's score. A non-success code throws, which MatchFingerprints
        /// catches per candidate.
        /// </summary>
        static int CompareFingerprints(byte[] probe, byte[] candidate)
        {
            IntPtr pProbe = Marshal.AllocHGlobal(probe.Length);
            IntPtr pCandidate = Marshal.AllocHGlobal(candidate.Length);

            try
            {
                Marshal.Copy(probe, 0, pProbe, probe.Length);
                Marshal.Copy(candidate, 0, pCandidate, candidate.Length);

                int matchScore = 0;
                int result = dpfj_compare(
                    DPFJ_FMD_ANSI_378_2004, pProbe, probe.Length, 0,
                    DPFJ_FMD_ANSI_378_2004, pCandidate, candidate.Length, 0,
                    ref matchScore);

                if (result != DPFJ_SUCCESS)
                {
                    throw new Exception($"Failed to compare fingerprints: {result}");
                }

                return matchScore;
            }
            finally
            {
                // Both blocks are freed whether the compare succeeds or throws.
                Marshal.FreeHGlobal(pProbe);
                Marshal.FreeHGlobal(pCandidate);
            }
        }
    }
}
