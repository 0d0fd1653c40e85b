/*
 * Renders a web page off-screen into an image file and hands back the page's HTML, all driven by a
 * binary parameter block. Main copies the block file named by its first argument into native
 * memory. GetCommandLineParameters decodes that memory into the static fields, which are then
 * passed to GetHTMLThumbnail; any HTML it returns is copied to standard output, and its result
 * becomes the exit code. RenderThumbnail reads its settings from fixed offsets of a CGetHtmlThumb
 * block and hosts a WebBrowser in a form that is never shown. It polls until _g_isReady is set,
 * the time limit passes or a named stop object appears, then draws, shrinks and saves the image
 * and writes the HTML back into the block. A monitor thread runs alongside it, and FindErrorWindow
 * is the EnumWindows callback that picks out this process's error dialogs.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// Native types, used only through pointers. CGetHtmlThumb is the raw 640-byte block of GetHTMLThumbnail.
internal struct HWND__ { }
internal struct HMENU__ { }
internal struct HINSTANCE__ { }
internal struct HICON__ { }
internal struct tagWNDCLASSEXW { }
internal struct tagMSG { }
internal struct _SECURITY_ATTRIBUTES { }
internal struct CGetHtmlThumb { }

internal partial class Module1
{
    internal unsafe delegate int WNDENUMPROC(HWND__* hwnd, int lParam);

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int EnumWindows(WNDENUMPROC enumProc, int lParam);

    // The parameter block and what GetCommandLineParameters decodes from it.
    internal static unsafe void* _pCData;
    internal static int _g_Len_pCData;
    internal static unsafe char* _p_URL;
    internal static unsafe sbyte* _p_WorkFile;
    internal static int _g_WidthWnd, _g_HeightWnd, _g_MaxThumbSize;
    internal static uint _g_dwTimeLimit;
    internal static int _g_JPEGQuality;
    internal static byte _g_bNoJpegingThumb;
    internal static unsafe sbyte* _p_STTEXStopRenderingName;

    /// <summary>
    /// RenderThumbnail's wait loop polls _g_isReady; FindErrorWindow writes the two error fields
    /// and only ever sets the Vista flag to 1, never back to 0.
    /// </summary>
    internal static int _g_isReady;
    internal static unsafe HWND__* _hwnd_WebBrowserError;
    internal static int _g_FlVistaTypeError;
    internal static unsafe void* _h_MonitorThreadFinished;

    // ANSI class names, kept for the life of the process.
    private static readonly unsafe sbyte* _s_DialogClass = (sbyte*)Marshal.StringToHGlobalAnsi("#32770");
    private static readonly unsafe sbyte* _s_DirectUIClass = (sbyte*)Marshal.StringToHGlobalAnsi("DirectUIHWND");
    private static readonly unsafe sbyte* _s_ButtonClass = (sbyte*)Marshal.StringToHGlobalAnsi("Button");

    [STAThread]
    internal static unsafe int Main(string[] args)
    {
        // args[0] must name the block file. Its bytes are copied whole into native memory because
        // GetCommandLineParameters works from _pCData and _g_Len_pCData rather than from an array.
        byte[] block = File.ReadAllBytes(args[0]);
        _g_Len_pCData = block.Length;
        _pCData = @new((uint)block.Length);
        Marshal.Copy(block, 0, (IntPtr)_pCData, block.Length);
        int result = 0;
        if (GetCommandLineParameters() == 1)
        {
            sbyte* html;
            int length;
            result = GetHTMLThumbnail(_p_URL, _p_WorkFile, _g_WidthWnd, _g_HeightWnd, _g_MaxThumbSize, _g_dwTimeLimit, _g_JPEGQuality, _g_bNoJpegingThumb, _p_STTEXStopRenderingName, &html, &length);
            if (html != null)
            {
                using (Stream output = Console.OpenStandardOutput())
                {
                    new UnmanagedMemoryStream((byte*)html, length).CopyTo(output);
                }
                delete(html);
            }
        }
        delete(_pCData);
        return result;
    }

    internal static unsafe int RenderThumbnail(CGetHtmlThumb* pThumb)
    {
        // Block offsets: a pointer to the URL at 0; the file name as inline UTF-16 from 8 up to
        // 528 (260 characters); quality at 528; the returned HTML length at 540 and its pointer at
        // 544; width, height, maxSize and the time limit from 552; the ANSI stop name in the 64
        // bytes from 568; and the no-JPEG flag at 632.
        byte* fields = (byte*)pThumb;
        string url = new string(*(char**)fields);
        string fileName = new string((char*)(fields + 8));
        long quality = *(long*)(fields + 528);
        int width = *(int*)(fields + 552);
        int height = *(int*)(fields + 556);
        int maxSize = *(int*)(fields + 560);
        uint timeLimit = *(uint*)(fields + 564);
        sbyte* stopName = (sbyte*)(fields + 568);
        byte noJpeg = *(fields + 632);
        // The event is manual-reset and starts unsignaled. The finally block waits on it, so the
        // monitor thread has to signal it once it sees the stop flag.
        _h_MonitorThreadFinished = CreateEventW(null, 1, 0, null);
        // The flag lives in native memory shared with the monitor thread. It is freed only in the
        // finally block, after that thread has signalled that it is done, so the thread never
        // reads freed memory.
        int* stopFlag = (int*)@new(4u);
        *stopFlag = 0;
        new Thread(() => WebBrowserMonitorProc(stopFlag)).Start();
        Form form = new Form();
        try
        {
            WebBrowser browser = new WebBrowser();
            browser.Size = new Size(width, height);
            form.Controls.Add(browser);
            browser.DocumentCompleted += documentCompletedEventHandler;
            _g_isReady = 0;
            uint start = GetTickCount();
            browser.Navigate(url);
            while (_g_isReady == 0)
            {
                // Unsigned subtraction survives GetTickCount's wrap: a start of 0xFFFFFF00 and a
                // current count of 0x100 give 0x200, which is 512 ms.
                if (GetTickCount() - start > timeLimit)
                {
                    // This return and the stop return below leave no image file and no HTML in the
                    // block, but the finally block still runs.
                    return 0;
                }
                // The stop object exists when creating it answers ERROR_ALREADY_EXISTS.
                void* stopObject = CreateMutexA(null, 0, stopName);
                uint error = GetLastError();
                // The handle is closed at once, so this poll never keeps the object alive itself;
                // the object exists only while some other holder keeps it open.
                CloseHandle(stopObject);
                if (error == 183)
                {
                    return 0;
                }
                // DoEvents runs, on this thread, the queued messages and events the browser needs;
                // Sleep(10) keeps the loop from spinning.
                Application.DoEvents();
                Sleep(10);
            }
            using (Bitmap page = new Bitmap(width, height))
            {
                browser.DrawToBitmap(page, new Rectangle(0, 0, width, height));
                // Shrunk to fit maxSize x maxSize with its aspect kept, never enlarged.
                int thumbWidth = width, thumbHeight = height;
                // With maxSize 200, an 800x600 page becomes 200x150 and a 300x600 page becomes
                // 100x200. A square page takes the width branch. Math.Max keeps a very thin page,
                // such as 1000x1, at 1 pixel instead of 0.
                if (width > maxSize || height > maxSize)
                {
                    if (width >= height)
                    {
                        thumbWidth = maxSize;
                        thumbHeight = Math.Max(1, height * maxSize / width);
                    }
                    else
                    {
                        thumbHeight = maxSize;
                        thumbWidth = Math.Max(1, width * maxSize / height);
                    }
                }
                using (Bitmap thumbnail = new Bitmap(page, thumbWidth, thumbHeight))
                {
                    if (noJpeg != 0)
                    {
                        thumbnail.Save(fileName, ImageFormat.Bmp);
                    }
                    else
                    {
                        ImageCodecInfo jpeg = Array.Find(ImageCodecInfo.GetImageEncoders(), codec => codec.FormatID == ImageFormat.Jpeg.Guid);
                        EncoderParameters parameters = new EncoderParameters(1);
                        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                        thumbnail.Save(fileName, jpeg, parameters);
                    }
                }
            }
            // The HTML is encoded with Encoding.Default and stored with a trailing zero byte,
            // which the stored length leaves out.
            byte[] html = Encoding.Default.GetBytes(browser.DocumentText);
            sbyte* copy = (sbyte*)@new((uint)html.Length + 1u);
            if (copy == null)
            {
                return -2;
            }
            Marshal.Copy(html, 0, (IntPtr)copy, html.Length);
            copy[html.Length] = 0;
            *(sbyte**)(fields + 544) = copy;
            *(int*)(fields + 540) = html.Length;
            return 1;
        }
        finally
        {
            *stopFlag = 1;
            // 0xFFFFFFFF is INFINITE, so this waits as long as the monitor takes to finish.
            WaitForSingleObject(_h_MonitorThreadFinished, 0xFFFFFFFFu);
            CloseHandle(_h_MonitorThreadFinished);
            delete(stopFlag);
            form.Dispose();
        }
    }

    // EnumWindows callback: finds an error dialog of this process and the window to act on; 0 stops.
    internal static unsafe int FindErrorWindow(HWND__* hwnd, int lParam)
    {
        uint processId = 0u;
        GetWindowThreadProcessId(hwnd, &processId);
        sbyte* className = stackalloc sbyte[256];
        // Returning 1 keeps EnumWindows going past windows of other processes and windows that are
        // not of the standard dialog class.
        if (processId != GetCurrentProcessId() || GetClassNameA(hwnd, className, 256) == 0 || lstrcmpA(className, _s_DialogClass) != 0)
        {
            return 1;
        }
        // GetWindow with 5 (GW_CHILD) and then 2 (GW_HWNDNEXT) walks the dialog's direct children
        // in order, and the first child that matches decides the result.
        for (HWND__* child = GetWindow(hwnd, 5u); child != null; child = GetWindow(child, 2u))
        {
            GetClassNameA(child, className, 256);
            // A DirectUIHWND child stores the whole dialog and sets the Vista flag, while a Yes or
            // OK button stores only the button. The Button comparison ignores case; the class
            // comparisons above do not.
            if (lstrcmpA(className, _s_DirectUIClass) == 0)
            {
                _hwnd_WebBrowserError = hwnd;
                _g_FlVistaTypeError = 1;
                return 0;
            }
            int id = GetDlgCtrlID(child);
            // IDYES is 6 and IDOK is 1.
            if (lstrcmpiA(className, _s_ButtonClass) == 0 && (id == 6 || id == 1))
            {
                _hwnd_WebBrowserError = child;
                return 0;
            }
        }
        return 1;
    }
}
