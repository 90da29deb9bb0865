/*
 * Wraps a native fingerprint scanner library through P/Invoke and adds two helpers on top of it. A
 * caller gets a device handle from InitializeAndOpen and passes it to CaptureFrame for each raw
 * frame. After a successful open, neither helper closes the device or terminates the library.
 */
namespace prilenor;

public class FutronicScanner
{
    /// <summary>
    /// Sequential layout keeps the three ints in their declared order, so the native size query can
    /// fill them through the out parameter.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(
        System.Runtime.InteropServices.LayoutKind.Sequential
    )]
    public struct FTRSCAN_IMAGE_SIZE
    {
        public int nWidth;
        public int nHeight;
        public int nImageSize;
    }

    private const string DllName = "ftrScanAPI.dll";

    [System.Runtime.InteropServices.DllImport(DllName)]
    public static extern bool ftrScanInitialize();

    [System.Runtime.InteropServices.DllImport(DllName)]
    public static extern void ftrScanTerminate();

    [System.Runtime.InteropServices.DllImport(DllName)]
    public static extern System.IntPtr ftrScanOpenDevice();

    [System.Runtime.InteropServices.DllImport(DllName)]
    public static extern bool ftrScanCloseDevice(System.IntPtr deviceHandle);

    [System.Runtime.InteropServices.DllImport(DllName)]
    public static extern bool ftrScanGetImageSize(
        System.IntPtr deviceHandle,
        out FTRSCAN_IMAGE_SIZE pImageSize
    );

    [System.Runtime.InteropServices.DllImport(DllName)]
    public static extern bool ftrScanGetFrame(
        System.IntPtr deviceHandle,
        byte[] pMessageBuffer,
        System.IntPtr pFrameParameters
    );

    // Helper method to setup the scanner
    public static System.IntPtr InitializeAndOpen()
    {
        if (!ftrScanInitialize())
            throw new System.Exception("Failed to initialize Futronic Scanner API.");

        System.IntPtr handle = ftrScanOpenDevice();
        // Both zero and -1 count as a failed open. The library is terminated before throwing, so a
        // failed open does not leave it initialized.
        if (handle == System.IntPtr.Zero || handle == new System.IntPtr(-1))
        {
            ftrScanTerminate();
            throw new System.Exception(
                "Could not open Futronic device handle. Ensure the scanner is plugged in and drivers are installed."
            );
        }

        return handle;
    }

    // Helper method to capture a raw fingerprint frame
    public static byte[]? CaptureFrame(System.IntPtr deviceHandle)
    {
        // The buffer size is queried from the device on every capture. If the query fails, null is
        // returned and no frame is read.
        if (!ftrScanGetImageSize(deviceHandle, out FTRSCAN_IMAGE_SIZE imageSize))
            return null;

        byte[] imageBuffer = new byte[imageSize.nImageSize];
        // No frame parameters are passed. A failed read also returns null, so a caller cannot tell
        // it apart from a failed size query.
        if (ftrScanGetFrame(deviceHandle, imageBuffer, System.IntPtr.Zero))
        {
            return imageBuffer;
        }

        return null;
    }
}
