/*
 * Declares the Win32 and C runtime entry points the program calls directly, then uses them for
 * three jobs. It unpacks a checksummed parameter block into global settings, packs those settings
 * into a raw 640-byte record for a thumbnail renderer, and runs a background thread that keeps
 * dismissing error windows while a flag stays zero. GetCommandLineParameters fills globals such as
 * _p_URL, _g_WidthWnd and _p_STTEXStopRenderingName, whose names line up with GetHTMLThumbnail's
 * parameters. The monitor thread and the document-completed handler reach the rest of the program
 * only through shared static fields and the _h_MonitorThreadFinished event.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;

internal partial class Module1
{
    /// <summary>
    /// Standard message ids: WM_CLOSE asks a window to close, and BM_CLICK makes a button act as if
    /// clicked. The monitor thread sends one or the other.
    /// </summary>
    private const uint WM_CLOSE = 0x0010;
    private const uint BM_CLICK = 0x00F5;

    /// <summary>
    /// Every import carries SuppressUnmanagedCodeSecurity, which skips the runtime's permission
    /// stack walk on each call. Each also sets SetLastError, so the runtime saves the Win32 error
    /// code after the call.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void Sleep(uint milliseconds);

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int GetDlgCtrlID(HWND__* hwnd);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int lstrcmpiA(sbyte* string1, sbyte* string2);

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe HWND__* GetWindow(HWND__* hwnd, uint command);

    /// <summary>
    /// C runtime functions use Cdecl, so the caller pops the arguments; this must match the C
    /// runtime's own convention or the stack is unbalanced on 32-bit builds.
    /// </summary>
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* strstr(sbyte* text, sbyte* pattern);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int _memicmp(void* buffer1, void* buffer2, uint count);

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe HWND__* GetParent(HWND__* hwnd);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int lstrcmpA(sbyte* string1, sbyte* string2);

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int GetClassNameA(HWND__* hwnd, sbyte* className, int maxCount);

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint GetWindowThreadProcessId(HWND__* hwnd, uint* processId);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* GetCurrentThread();

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int SetThreadPriority(void* thread, int priority);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint GetLastError();

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* CreateMutexA(_SECURITY_ATTRIBUTES* attributes, int initialOwner, sbyte* name);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint GetTickCount();

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* lstrcpyA(sbyte* to, sbyte* from);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe char* lstrcpyW(char* to, char* from);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int MultiByteToWideChar(uint codePage, uint flags, sbyte* from, int length, char* to, int size);

    [DllImport("msvcrt.dll", EntryPoint = "free", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void delete(void* block);

    [DllImport("msvcrt.dll", EntryPoint = "malloc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* @new(uint size);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int SetEvent(void* handle);

    [DllImport("ole32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void CoTaskMemFree(void* block);

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe HWND__* CreateWindowExW(uint exStyle, char* className, char* windowName, uint style, int x, int y, int width, int height, HWND__* parent, HMENU__* menu, HINSTANCE__* instance, void* param);

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe ushort RegisterClassExW(tagWNDCLASSEXW* windowClass);

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe HICON__* LoadCursorW(HINSTANCE__* instance, char* cursorName);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int lstrlenA(sbyte* text);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int lstrlenW(char* text);

    /// <summary>
    /// WPARAM and LPARAM are declared as 32-bit values, which match the native pointer-sized types
    /// only when the process runs as 32-bit.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int DefWindowProcW(HWND__* hwnd, uint message, uint wParam, int lParam);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint WaitForSingleObject(void* handle, uint milliseconds);

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int PostMessageW(HWND__* hwnd, uint message, uint wParam, int lParam);

    [DllImport("ole32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* CoTaskMemAlloc(uint size);

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void PostQuitMessage(int exitCode);

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int DestroyWindow(HWND__* hwnd);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int CloseHandle(void* handle);

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int KillTimer(HWND__* hwnd, uint timerId);

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int DispatchMessageW(tagMSG* message);

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int TranslateMessage(tagMSG* message);

    /// <summary>
    /// Returns nonzero for a normal message, zero once WM_QUIT arrives and -1 on error, so a loop
    /// must not test it as a plain boolean.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int GetMessageW(tagMSG* message, HWND__* hwnd, uint filterMin, uint filterMax);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* CreateEventW(_SECURITY_ATTRIBUTES* attributes, int manualReset, int initialState, char* name);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint GetCurrentProcessId();

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int SendMessageW(HWND__* hwnd, uint message, uint wParam, int lParam);

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int IsWindow(HWND__* hwnd);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int _wtoi(char* text);

    [DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int LoadStringW(HINSTANCE__* instance, uint id, char* buffer, int bufferMax);

    /// <summary>
    /// Validates and unpacks the parameter block at _pCData, whose byte length is _g_Len_pCData.
    /// Returns 1 after filling the globals, or 0 when the checksum does not match, in which case no
    /// global is assigned.
    /// </summary>
    internal static unsafe int GetCommandLineParameters()
    {
        // The last 4 bytes hold the stored checksum; pos marks them and also serves as the end of
        // the summed range.
        sbyte* pos = (sbyte*)((byte*)_pCData + _g_Len_pCData - 4);
        uint* word = (uint*)_pCData;
        uint checksum = 0u;
        // The stored value is read before the next line zeroes that slot, and the slot stays zero
        // afterwards, so the buffer no longer carries its checksum once this method has run.
        uint storedChecksum = *(uint*)pos;
        *(int*)pos = 0;
        // XORs every 32-bit word before the checksum slot. Example: words 0x11 and 0x22 give 0x33,
        // which must equal the stored value.
        while (word < (uint*)pos)
        {
            checksum ^= *word;
            word++;
        }
        if (storedChecksum != checksum)
        {
            return 0;
        }
        // Layout from the start is a null-terminated UTF-16 URL, then a null-terminated ANSI work
        // file name, then packed fields in native byte order. The globals point into the block
        // instead of copying from it, so the block must stay alive while they are used.
        _p_URL = (char*)_pCData;
        // Skips the URL and its 2-byte terminator: a 5-char URL takes 5*2+2 = 12 bytes, so the
        // file name starts at offset 12.
        _p_WorkFile = (sbyte*)((byte*)_pCData + lstrlenW((char*)_pCData) * 2 + 2);
        // After the file name and its 1-byte terminator come width, height and max thumb size as
        // 16-bit values, then a 32-bit time limit.
        pos = _p_WorkFile + lstrlenA(_p_WorkFile) + 1;
        _g_WidthWnd = *(ushort*)pos;
        pos += 2;
        _g_HeightWnd = *(ushort*)pos;
        pos += 2;
        _g_MaxThumbSize = *(ushort*)pos;
        pos += 2;
        _g_dwTimeLimit = *(uint*)pos;
        pos += 4;
        // One 16-bit field carries two values: the low byte is the JPEG quality and the high byte
        // is the no-JPEG flag. For 0x0150 the flag becomes 1 and the quality 0x50, which is 80.
        _g_JPEGQuality = *(ushort*)pos;
        _g_bNoJpegingThumb = (byte)(_g_JPEGQuality >> 8);
        _g_JPEGQuality = _g_JPEGQuality & 255;
        // The null-terminated ANSI stop-rendering name follows directly after that 16-bit field.
        _p_STTEXStopRenderingName = pos + 2;
        return 1;
    }

    /// <summary>
    /// Copies the settings into a newly allocated 640-byte record, calls RenderThumbnail on it and,
    /// on a result of 1, hands back the HTML body pointer and length. pHTMLBody and LenHTMLBody are
    /// cleared first, so every failure path leaves them null and 0.
    /// </summary>
    internal static unsafe int GetHTMLThumbnail(char* pUrl, sbyte* pFName, int WidthWnd, int HeightWnd, int MaxThumbSize, uint dwTimeLimit, int JPEGQuality, byte bNoJpegingThumb, sbyte* pSTTEXStopRenderingName, sbyte** pHTMLBody, int* LenHTMLBody)
    {
        *pHTMLBody = null;
        *LenHTMLBody = 0;
        // The stop name goes into the 64 bytes from 568 up to 632, so it can have at most 63
        // characters plus its terminator.
        if (lstrlenA(pSTTEXStopRenderingName) >= 632 - 568)
        {
            return -1;
        }
        // This is a raw 640-byte block addressed by fixed offsets: the URL pointer at 0, the wide
        // file name at 8 (260 chars), the JPEG quality at 528 (8 bytes), the HTML length and
        // pointer at 540/544, width and height at 552/556, the max size at 560, the time limit at
        // 564, the stop name at 568 and the flag at 632.
        CGetHtmlThumb* thumb = (CGetHtmlThumb*)@new(640u);
        if (thumb == null)
        {
            return -2;
        }
        // The URL pointer, body pointer and body length slots are set before anything can fail,
        // because malloc does not zero the block.
        byte* fields = (byte*)thumb;
        *(void**)fields = null;
        *(sbyte**)(fields + 544) = null;
        *(int*)(fields + 540) = 0;
        // Converts the ANSI file name with the system code page (0) and the precomposed flag (1)
        // into the 260-char buffer at offset 8, which spans 520 bytes and ends at 528. If the name
        // and its terminator do not fit, the call returns 0 and this method returns -1.
        if (MultiByteToWideChar(0u, 1u, pFName, -1, (char*)(fields + 8), 260) == 0)
        {
            delete(thumb);
            return -1;
        }
        // The byte size of the URL copy includes the terminator: a 10-char URL needs 10*2+2 = 22
        // bytes.
        void* url = CoTaskMemAlloc((uint)(lstrlenW(pUrl) * 2 + 2));
        *(void**)fields = url;
        if (url == null)
        {
            // Only the block needs freeing here, since the URL allocation failed and nothing else
            // was acquired.
            delete(thumb);
            return -2;
        }
        lstrcpyW((char*)url, pUrl);
        *(uint*)(fields + 564) = dwTimeLimit;
        *(int*)(fields + 560) = MaxThumbSize;
        lstrcpyA((sbyte*)(fields + 568), pSTTEXStopRenderingName);
        *(int*)(fields + 552) = WidthWnd;
        *(int*)(fields + 556) = HeightWnd;
        *(long*)(fields + 528) = JPEGQuality;
        *(fields + 632) = bNoJpegingThumb;
        // Returns -1 for bad input, -2 for allocation failure, and otherwise whatever
        // RenderThumbnail returns. Only 1 counts as success.
        int result = RenderThumbnail(thumb);
        // The body pointer is passed out, not freed, so the caller owns that buffer once 1 comes
        // back. On any other result the outputs keep their null and 0.
        if (result == 1)
        {
            *pHTMLBody = *(sbyte**)(fields + 544);
            *LenHTMLBody = *(int*)(fields + 540);
        }
        // The URL copy and the block are always released here, whatever RenderThumbnail returned.
        CoTaskMemFree(*(void**)fields);
        delete(thumb);
        return result;
    }

    /// <summary>
    /// Ignores its arguments and only raises the shared _g_isReady flag to 1 when the browser
    /// reports a finished document; it never resets the flag.
    /// </summary>
    internal static void documentCompletedEventHandler(object sender, WebBrowserDocumentCompletedEventArgs e)
    {
        _g_isReady = 1;
    }

    /// <summary>
    /// Runs on its own thread until the int that pParam points to turns nonzero. It checks that
    /// value before the first pass and after each one, so a nonzero value at start skips the loop
    /// entirely.
    /// </summary>
    internal static unsafe void WebBrowserMonitorProc(void* pParam)
    {
        // Priority 2 is THREAD_PRIORITY_HIGHEST, letting this polling thread run ahead of
        // normal-priority work.
        SetThreadPriority(GetCurrentThread(), 2);
        // The manual-reset event is created unsignaled and never set, so each wait below simply
        // times out after 150 ms and acts as a sleep. The stop flag is therefore seen within about
        // 150 ms plus one window enumeration.
        void* waitEvent = CreateEventW(null, 1, 0, null);
        if (*(int*)pParam == 0)
        {
            do
            {
                WaitForSingleObject(waitEvent, 150u);
                // Both globals are cleared before each scan, so a handle recorded in the previous
                // pass cannot trigger a second message.
                _hwnd_WebBrowserError = null;
                _g_FlVistaTypeError = 0;
                // Acts only when EnumWindows returned 0, meaning the enumeration stopped early or
                // failed, and a window handle was also recorded.
                if (EnumWindows(FindErrorWindow, 0) == 0 && _hwnd_WebBrowserError != null)
                {
                    // With the Vista-type flag set, the window itself is sent WM_CLOSE and the
                    // flag is reset; otherwise the handle is treated as a button and clicked.
                    // SendMessageW blocks until that window's thread handles the message.
                    if (_g_FlVistaTypeError != 0)
                    {
                        SendMessageW(_hwnd_WebBrowserError, WM_CLOSE, 0u, 0);
                        _hwnd_WebBrowserError = null;
                        _g_FlVistaTypeError = 0;
                    }
                    else
                    {
                        SendMessageW(_hwnd_WebBrowserError, BM_CLICK, 0u, 0);
                        _hwnd_WebBrowserError = null;
                    }
                }
            } while (*(int*)pParam == 0);
        }
        // This cleanup runs whether or not the loop ran. _h_MonitorThreadFinished is signaled
        // last, so any thread waiting on it knows this thread is done with the event and the
        // shared globals.
        CloseHandle(waitEvent);
        SetEvent(_h_MonitorThreadFinished);
    }
}
