/*
 * xUnit tests for Module1. They build parameter blocks in the layout GetCommandLineParameters
 * decodes, serve pages from temporary files, and drive GetHTMLThumbnail, the monitor thread and
 * the whole program in a separate process. Each test checks return codes, the HTML handed back,
 * and whether an image file was written. The tests set Module1's static fields themselves before
 * calling code that reads them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

public class ModuleTests
{
    /// <summary>
    /// Layout: the URL as UTF-16 with a terminator, and the work file as Encoding.Default text with
    /// a terminator. Then come width, height and maxSize as 16-bit values, the 32-bit time limit, a
    /// 16-bit quality and the stop name with a terminator, followed by a 32-bit checksum. Byte i is
    /// XORed in at bit 8*(i%4), so byte 5 lands in bits 8 to 15.
    /// </summary>
    private static byte[] Block(string url, string workFile, ushort width, ushort height, ushort maxSize, uint timeLimit, ushort quality, string stopName)
    {
        List<byte> data = new List<byte>(Encoding.Unicode.GetBytes(url + "\0"));
        data.AddRange(Encoding.Default.GetBytes(workFile + "\0"));
        data.AddRange(BitConverter.GetBytes(width));
        data.AddRange(BitConverter.GetBytes(height));
        data.AddRange(BitConverter.GetBytes(maxSize));
        data.AddRange(BitConverter.GetBytes(timeLimit));
        data.AddRange(BitConverter.GetBytes(quality));
        data.AddRange(Encoding.Default.GetBytes(stopName + "\0"));
        uint checksum = 0;
        for (int i = 0; i < data.Count; i++)
        {
            checksum ^= (uint)data[i] << (8 * (i % 4));
        }
        data.AddRange(BitConverter.GetBytes(checksum));
        return data.ToArray();
    }

    private static string Temp(string extension)
    {
        return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
    }

    private static string Page(string html)
    {
        string path = Temp(".html");
        File.WriteAllText(path, html);
        return new Uri(path).AbsoluteUri;
    }

    /// <summary>
    /// Fixes maxSize at 200 and quality at 80. The returned HTML is read with Encoding.Default and
    /// freed with Module1.delete; the two ANSI names are freed with FreeHGlobal.
    /// </summary>
    private static unsafe int Thumbnail(string url, string workFile, int width, int height, uint timeLimit, byte noJpeg, string stopName, out string html)
    {
        IntPtr file = Marshal.StringToHGlobalAnsi(workFile), stop = Marshal.StringToHGlobalAnsi(stopName);
        sbyte* body;
        int length, result;
        fixed (char* pUrl = url)
        {
            result = Module1.GetHTMLThumbnail(pUrl, (sbyte*)file, width, height, 200, timeLimit, 80, noJpeg, (sbyte*)stop, &body, &length);
        }
        html = body == null ? null : new string(body, 0, length, Encoding.Default);
        Module1.delete(body);
        Marshal.FreeHGlobal(file);
        Marshal.FreeHGlobal(stop);
        return result;
    }

    private static unsafe HWND__* Window(string className, HWND__* parent, int id)
    {
        fixed (char* name = className)
        {
            return Module1.CreateWindowExW(0u, name, null, 0u, 0, 0, 0, 0, parent, (HMENU__*)id, null, null);
        }
    }

    [Fact]
    public unsafe void GetCommandLineParameters_sets_the_globals_only_when_the_checksum_matches()
    {
        // 41 bytes before the checksum: the last partial word is padded with zero bytes.
        byte[] changed = Block("http://b/", "v.bmp", 1, 2, 3, 4, 5, "cd");
        // Flipping bit 0 of byte 3 flips bit 24 of the expected checksum, so this block must fail
        // to decode.
        changed[3] ^= 1;
        // The good block is decoded first and the bad one second, so the assertions below expect a
        // failed decode to leave the good block's values in place. They also expect a quality of
        // 80 and a no-JPEG flag of 1 from the 0x0150 passed as quality.
        foreach (var (block, result) in new[] { (Block("http://a/", "w.jpg", 1024, 768, 120, 30000, 0x0150, "ab"), 1), (changed, 0) })
        {
            Module1._pCData = (void*)Marshal.AllocHGlobal(block.Length);
            Module1._g_Len_pCData = block.Length;
            Marshal.Copy(block, 0, (IntPtr)Module1._pCData, block.Length);
            Assert.Equal(result, Module1.GetCommandLineParameters());
        }

        Assert.Equal("http://a/", new string(Module1._p_URL));
        Assert.Equal("w.jpg", new string(Module1._p_WorkFile));
        Assert.Equal(new[] { 1024, 768, 120, 80, 1 }, new[] { Module1._g_WidthWnd, Module1._g_HeightWnd, Module1._g_MaxThumbSize, Module1._g_JPEGQuality, Module1._g_bNoJpegingThumb });
        Assert.Equal(30000u, Module1._g_dwTimeLimit);
        Assert.Equal("ab", new string(Module1._p_STTEXStopRenderingName));
    }

    [Fact]
    public void GetHTMLThumbnail_writes_the_thumbnail_shrunk_to_fit_and_hands_back_the_html()
    {
        const string html = "<html><head><title>t</title></head><body>thumb</body></html>";
        string url = Page(html);
        // Expected sizes follow the fit-within-200 rule: 800x600 becomes 200x150, 300x600 becomes
        // 100x200, and 120x90 already fits and is kept.
        foreach (var (width, height, noJpeg, size, format) in new[]
        {
            (800, 600, (byte)0, new Size(200, 150), ImageFormat.Jpeg),
            (300, 600, (byte)1, new Size(100, 200), ImageFormat.Bmp),
            (120, 90, (byte)0, new Size(120, 90), ImageFormat.Jpeg),
        })
        {
            // The .img extension says nothing about the format; RawFormat shows what was actually
            // written.
            string file = Temp(".img");
            Assert.Equal(1, Thumbnail(url, file, width, height, 20000u, noJpeg, "no-stop", out string body));
            Assert.Equal(html, body);
            using (Image image = Image.FromFile(file))
            {
                Assert.Equal(format, image.RawFormat);
                Assert.Equal(size, image.Size);
            }
        }
    }

    [Fact]
    public void GetHTMLThumbnail_refuses_a_long_stop_name_or_work_file_name()
    {
        string url = Page("<html></html>");
        // A 64-character stop name needs 65 bytes with its terminator, and 300 characters exceed
        // the room for the work file. Both calls are expected to give -1, and the first one also
        // to hand back no HTML.
        Assert.Equal(-1, Thumbnail(url, Temp(".jpg"), 100, 100, 20000u, 0, new string('s', 64), out string body));
        Assert.Null(body);
        Assert.Equal(-1, Thumbnail(url, new string('f', 300), 100, 100, 20000u, 0, "no-stop", out body));
    }

    [Fact]
    public void GetHTMLThumbnail_gives_0_when_the_time_limit_passes()
    {
        // The listener never answers, so the page cannot finish and only the 1.5 s time limit can
        // end the call; the 8 s upper bound allows for start-up and shutdown.
        TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        string file = Temp(".jpg");
        Stopwatch clock = Stopwatch.StartNew();
        Assert.Equal(0, Thumbnail("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/", file, 100, 100, 1500u, 0, "no-stop", out _));
        Assert.InRange(clock.ElapsedMilliseconds, 1500, 8000);
        Assert.False(File.Exists(file));
        silent.Stop();
    }

    [Fact]
    public unsafe void GetHTMLThumbnail_gives_0_while_the_stop_object_exists()
    {
        string stopName = "thumb-stop-" + Guid.NewGuid().ToString("N");
        IntPtr name = Marshal.StringToHGlobalAnsi(stopName);
        // Holding the named mutex open makes the stop object exist for the whole call, so the call
        // should end with 0 before any image is written.
        void* stopObject = Module1.CreateMutexA(null, 0, (sbyte*)name);
        string file = Temp(".jpg");
        Assert.Equal(0, Thumbnail(Page("<html></html>"), file, 100, 100, 20000u, 0, stopName, out _));
        Assert.False(File.Exists(file));
        Module1.CloseHandle(stopObject);
        Marshal.FreeHGlobal(name);
    }

    [Fact]
    public unsafe void Monitor_closes_yes_and_vista_dialogs_and_ends_on_its_stop_flag()
    {
        // Only #32770 dialogs count. cancelDialog's button has id 2 (IDCANCEL), which is neither
        // Yes nor OK, and otherClass has a Yes id but the wrong class, so both must survive.
        HWND__* cancelDialog = Window("#32770", null, 0);
        Window("Button", cancelDialog, 2);
        HWND__* otherClass = Window("#32771", null, 0);
        Window("Button", otherClass, 6);
        HWND__* yesDialog = Window("#32770", null, 0);
        HWND__* yesButton = Window("Button", yesDialog, 6);
        HWND__* vistaDialog = Window("#32770", null, 0);
        Window("DirectUIHWND", vistaDialog, 0);

        Module1._h_MonitorThreadFinished = Module1.CreateEventW(null, 1, 0, null);
        IntPtr stop = Marshal.AllocHGlobal(4);
        Marshal.WriteInt32(stop, 0);
        new Thread(() => Module1.WebBrowserMonitorProc((void*)stop)).Start();
        Thread.Sleep(1000);
        Assert.Equal(0, Module1.IsWindow(yesButton));
        Assert.Equal(0, Module1.IsWindow(yesDialog));
        Assert.Equal(0, Module1.IsWindow(vistaDialog));
        Assert.Equal(1, Module1.IsWindow(cancelDialog));
        Assert.Equal(1, Module1.IsWindow(otherClass));

        Marshal.WriteInt32(stop, 1);
        // 0 is WAIT_OBJECT_0: once the flag is set, the monitor must signal its finished event
        // within 2 s.
        Assert.Equal(0u, Module1.WaitForSingleObject(Module1._h_MonitorThreadFinished, 2000u));
    }

    [Fact]
    public void Program_prints_the_html_and_exits_with_the_result_or_0_on_a_bad_block()
    {
        const string html = "<html><body>started</body></html>";
        string thumbnail = Temp(".jpg"), blockFile = Temp(".bin");
        byte[] block = Block(Page(html), thumbnail, 640, 480, 160, 20000u, 80, "no-stop");
        // The same array is reused. The first run leaves it intact and expects exit code 1 with
        // the HTML on standard output. The second flips bit 0 of byte 0, so the checksum fails and
        // the program must print nothing and exit 0.
        foreach (var (changed, code, output) in new[] { (false, 1, html), (true, 0, "") })
        {
            block[0] ^= (byte)(changed ? 1 : 0);
            File.WriteAllBytes(blockFile, block);
            // Runs the assembly that contains Module1 under mono, with the block file as its only
            // argument.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(Module1).Assembly.Location + "\" \"" + blockFile + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process program = Process.Start(start))
            {
                Assert.Equal(output, program.StandardOutput.ReadToEnd());
                program.WaitForExit();
                Assert.Equal(code, program.ExitCode);
            }
        }
        Assert.True(File.Exists(thumbnail));
    }
}
