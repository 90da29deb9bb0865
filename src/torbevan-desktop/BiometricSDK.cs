/*
 * Declares the P/Invoke surface of the native fingerprint library ftrapi.dll: return-code and
 * parameter constants, cdecl entry points, byte-packed structs that mirror the native layouts, and
 * the callback delegate type. CheckDll is the only managed logic. It probes a list of file
 * locations and records the outcome in the static IsDllLoaded and DllPath properties. Those
 * properties only report whether a file was found. Each DllImport is still resolved by name
 * through the runtime's own loader on its first call, independent of DllPath.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace prilenor
{
    public static class BiometricSDK
    {
        /// <summary>
        /// Must be a compile-time constant because attribute arguments require one; it serves both
        /// as the import name and as the file name CheckDll probes for.
        /// </summary>
        private const string DllName = "ftrapi.dll";

        // -----------------------------------------------------
        // SDK CONSTANTS
        // -----------------------------------------------------

        public const uint FTR_RETCODE_OK = 0x00;
        public const uint FTR_RETCODE_ERROR = 0x01;
        public const uint FTR_RETCODE_ALREADY_IN_USE = 0x03;
        public const uint FTR_RETCODE_TIMEOUT = 0x04;
        public const uint FTR_RETCODE_FINGER_NOT_PRESENT = 0x06;
        public const uint FTR_RETCODE_BAD_IMAGE = 0x07;
        public const uint FTR_RETCODE_CANCELED_BY_USER = 0x08;
        public const uint FTR_RETCODE_DEVICE_NOT_CONNECTED = 0x09;
        public const uint FTR_RETCODE_DEVICE_FAILURE = 0x0A;
        public const uint FTR_RETCODE_FAKE_SOURCE = 0x0B;
        /// <summary>
        /// Written in decimal unlike its neighbours; it equals 0xC9, so it sits far outside the
        /// 0x00–0x0B range of the other codes.
        /// </summary>
        public const uint FTR_RETCODE_EMPTY_FRAME = 201;

        // Parameters
        public const uint FTR_PARAM_IMAGE_WIDTH = 0x01;
        public const uint FTR_PARAM_IMAGE_HEIGHT = 0x02;
        public const uint FTR_PARAM_IMAGE_SIZE = 0x03;
        /// <summary>
        /// The callback-related parameters are set through FTRSetParam, whose nint argument is wide
        /// enough to hold a function pointer on both 32- and 64-bit processes.
        /// </summary>
        public const uint FTR_PARAM_CB_FRAME_SOURCE = 0x04;
        public const uint FTR_PARAM_CB_CONTROL = 0x05;
        public const uint FTR_PARAM_MAX_TEMPLATE_SIZE = 0x06;
        public const uint FTR_PARAM_MAX_FAR_REQUESTED = 0x07;
        public const uint FTR_PARAM_SYS_ERROR_CODE = 0x08;
        public const uint FTR_PARAM_FAKE_DETECT = 0x09;
        public const uint FTR_PARAM_MAX_MODELS = 0x0A;
        public const uint FTR_PARAM_FFD_CONTROL = 0x0B;
        public const uint FTR_PARAM_MIOT_CONTROL = 0x0C;
        public const uint FTR_PARAM_MAX_FARN_REQUESTED = 0x0D;
        public const uint FTR_PARAM_VERSION = 0x0E;

        // Device ID
        public const uint FSD_FUTRONIC_USB = 0x01;
        public const uint FSD_UNDEFINED = 0x00;

        // Purpose
        public const uint FTR_PURPOSE_ENROLL = 0x03;
        public const uint FTR_PURPOSE_VERIFY = 0x01;
        public const uint FTR_PURPOSE_IDENTIFY = 0x02;

        // Template Version
        public const uint FTR_VERSION_CURRENT = 0x03;
        public const uint FTR_VERSION_PREVIOUS = 0x01;
        public const uint FTR_VERSION_COMPATIBLE = 0x02;

        // Control Response
        public const uint FTR_CB_RESP_CANCEL = 0x01;
        public const uint FTR_CB_RESP_CONTINUE = 0x02;

        // State Mask
        public const uint FTR_STATE_FRAME_PROVIDED = 0x01;
        public const uint FTR_STATE_SIGNAL_PROVIDED = 0x02;

        // Signal
        public const uint FTR_SIGNAL_UNDEFINED = 0x00;
        public const uint FTR_SIGNAL_TOUCH_SENSOR = 0x01;
        public const uint FTR_SIGNAL_TAKE_OFF = 0x02;
        public const uint FTR_SIGNAL_FAKE_SOURCE = 0x03;

        public const uint FTR_FARN_DEFAULT = 21474837;

        // -----------------------------------------------------
        // API IMPORTS
        // -----------------------------------------------------

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FTRInitialize();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FTRTerminate();

        /// <summary>
        /// Value is nint so one entry point can carry either a plain number or a pointer-sized
        /// value.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FTRSetParam(uint Param, nint Value);

        /// <summary>
        /// The native side writes the parameter's current value into the caller's uint through the
        /// ref, and the uint return is the status code.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FTRGetParam(uint Param, ref uint pValue);

        /// <summary>
        /// Passing by ref hands the native side the struct's address, so it reads dwSize and pData
        /// directly.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FTRSetBaseTemplate(ref FTR_DATA pTemplate);

        /// <summary>
        /// The arrays are passed as count-plus-pointer structs; the marshaler does not follow
        /// pMembers, so the caller owns the unmanaged member memory.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FTRIdentifyN(
            ref FTR_IDENTIFY_ARRAY pAIdent,
            ref uint pdwMatchCnt,
            ref FTR_MATCHED_X_ARRAY pAMatch
        );

        /// <summary>
        /// A delegate passed to native code must stay referenced on the managed side for as long as
        /// native code may invoke it, otherwise the garbage collector can reclaim it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void FTR_CB_STATE_CONTROL(
            IntPtr MyContext,
            uint StateMask,
            IntPtr pResponse,
            uint Signal,
            IntPtr pBitmap
        );

        // -----------------------------------------------------
        // STRUCTURES (ALIGNED 1)
        // -----------------------------------------------------

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FTR_DATA
        {
            /// <summary>
            /// Pack = 1 removes padding. In a 64-bit process pData starts at offset 4 instead of 8,
            /// making the struct 12 bytes rather than 16.
            /// </summary>
            public uint dwSize;
            public IntPtr pData;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FTR_ENROLL_DATA
        {
            public uint dwSize;
            public uint dwQuality;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FTR_PROGRESS
        {
            public uint dwSize;
            public uint dwCount;

            /// <summary>
            /// Declared as int so the field stays 4 bytes and dwTotal lands at offset 12, giving a
            /// 16-byte struct.
            /// </summary>
            public int bIsRepeated;

            public uint dwTotal;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FTR_USER_CTX
        {
            public IntPtr UserData;
            public uint Size;
        }

        /// <summary>
        /// An explicit-layout union: both fields occupy the same 4 bytes, so p = 0xFFFFFFFF reads
        /// back as n = -1.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        public struct FarAttained
        {
            [FieldOffset(0)] public uint p;
            [FieldOffset(0)] public int n;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FTR_IDENTIFY_RECORD
        {
            /// <summary>
            /// The 16 key bytes are stored inline. With Pack = 1, pData follows at offset 16, so a
            /// record is 24 bytes in a 64-bit process and 20 in a 32-bit one.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] KeyValue;
            public IntPtr pData;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FTR_IDENTIFY_ARRAY
        {
            public uint TotalNumber;
            public IntPtr pMembers; 
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FTR_MATCHED_X_RECORD
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] KeyValue;
            /// <summary>
            /// The union adds 4 bytes after the 16-byte key, making each matched record 20 bytes
            /// with no padding.
            /// </summary>
            public FarAttained far_attained;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FTR_MATCHED_X_ARRAY
        {
            public uint TotalNumber;
            public IntPtr pMembers; 
        }

        /// <summary>
        /// Purpose takes one of the FTR_PURPOSE_* values. The template and enroll data are
        /// exchanged through the referenced structs.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FTREnrollX(
            IntPtr UserContext,
            uint Purpose,
            ref FTR_DATA pTemplate,
            ref FTR_ENROLL_DATA pEData
        );

        /// <summary>
        /// pResult and pFARVerify are outputs the native side writes back through their refs.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FTRVerifyN(
            IntPtr UserContext,
            ref FTR_DATA pTemplate,
            ref uint pResult,
            ref uint pFARVerify
        );

        /// <summary>
        /// Gets whether the DLL is loaded and ready
        /// </summary>
        public static bool IsDllLoaded { get; private set; } = false;
        
        /// <summary>
        /// Gets the path to the loaded DLL
        /// </summary>
        public static string DllPath { get; private set; } = "";

        /// <summary>
        /// Checks if ftrapi.dll exists and sets IsDllLoaded flag
        /// </summary>
        public static void CheckDll()
        {
            // The candidates are tried in array order, so the earliest existing path wins. On
            // case-insensitive Windows file systems the "FTRAPI.dll" entry finds the same file as
            // the first one.
            try
            {
                // Check multiple locations
                string[] possiblePaths = new string[]
                {
                    // Current directory
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DllName),
                    
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FTRAPI.dll"),
                    
                    // System path
                    Path.Combine(AppDomain.CurrentDomain.RelativeSearchPath ?? "", DllName),
                    
                    // Common DLL locations
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x86", DllName),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x64", DllName),
                    
                    // Just the DLL name
                    DllName
                };

                // A bare or relative path is checked against the process's current directory, not
                // against PATH. When RelativeSearchPath is null, the entry collapses to the bare
                // DllName.
                foreach (string path in possiblePaths)
                {
                    if (File.Exists(path))
                    {
                        DllPath = path;
                        IsDllLoaded = true;
                        // The message always prints the upper-case name, while the path shows the
                        // real match.
                        Console.WriteLine($"✅ Found FTRAPI.dll at: {path}");
                        return;
                    }
                }

                // Try to find the file anywhere using file search
                try
                {
                    // Recursively scans every subfolder of the base directory and takes the first
                    // hit; the order of the returned files is not guaranteed. An inaccessible
                    // folder throws, and the inner catch turns that into the not-found outcome
                    // below.
                    string[] foundFiles = Directory.GetFiles(
                        AppDomain.CurrentDomain.BaseDirectory, 
                        DllName, 
                        SearchOption.AllDirectories
                    );

                    if (foundFiles.Length > 0)
                    {
                        DllPath = foundFiles[0];
                        IsDllLoaded = true;
                        Console.WriteLine($"✅ Found FTRAPI.dll at: {DllPath}");
                        return;
                    }
                }
                catch
                {
                    // Ignore search errors
                }

                // Reached only when neither the fixed paths nor the recursive search produced a
                // file. DllPath falls back to the bare name rather than staying empty.
                Console.WriteLine($"❌ FTRAPI.dll not found in: {AppDomain.CurrentDomain.BaseDirectory}");
                IsDllLoaded = false;
                DllPath = DllName;
            }
            catch (Exception ex)
            {
                // An unexpected failure clears the flag but leaves DllPath at whatever value it
                // held before this call.
                Console.WriteLine($"❌ Error checking DLL: {ex.Message}");
                IsDllLoaded = false;
            }
        }
    }
}
