/*
 * Declares the Win32 entry points and structs the recorder calls into. These cover GDI device
 * contexts and bitmaps for screen capture, layered and region-shaped windows, display affinity and
 * a low-level mouse hook with its message pump. They also cover hotkeys, named pipes, waveIn audio
 * capture, key state and input injection, timer resolution, cursor drawing and system metrics. The
 * structs mirror the native layouts field by field in declaration order, so reordering or retyping
 * a field changes what native code reads. SendWakeKey is the only method with a body and the only
 * way SendInput is reached.
 */
using System;
using System.Runtime.InteropServices;

namespace ScreenRecorder;

internal static class NativeMethods
    {
        /// <summary>
        /// Raster operation codes passed as the rop argument of BitBlt, StretchBlt and PatBlt.
        /// </summary>
        public const int SrcCopy = 13369376;
        public const int Blackness = 66;
        /// <summary>
        /// Stretch mode passed to SetStretchBltMode; SetBrushOrgEx is used alongside it to align
        /// the brush origin.
        /// </summary>
        public const int Halftone = 4;
        /// <summary>
        /// Affinity values for SetWindowDisplayAffinity; WdaExcludeFromCapture keeps a window out
        /// of screen captures while it stays visible on screen.
        /// </summary>
        public const uint WdaNone = 0u;
        public const uint WdaExcludeFromCapture = 17u;
        /// <summary>
        /// Hook type and message ids that MouseHook passes to SetWindowsHookEx and compares against
        /// in its callback.
        /// </summary>
        public const int WhMouseLl = 14;
        public const int WmMouseMove = 512;
        public const int WmMouseWheel = 522;
        public const int WmMouseHWheel = 526;
        /// <summary>
        /// One notch of the wheel, so a delta of 240 from the hook means two notches and -120 one
        /// notch in the other direction.
        /// </summary>
        public const int WheelDelta = 120;
        /// <summary>
        /// Message delivered to the window given to RegisterHotKey when the hotkey is pressed.
        /// </summary>
        public const int WmHotkey = 786;
        /// <summary>
        /// Open-mode and pipe-mode flags for CreateNamedPipe.
        /// </summary>
        public const uint PipeTypeByte = 0u;
        public const uint PipeAccessOutbound = 2u;
        public const uint PipeAccessDuplex = 3u;
        public const uint PipeReadModeByte = 0u;
        public const uint PipeWait = 0u;
        /// <summary>
        /// Callback-mode flags for waveInOpen's flags argument.
        /// </summary>
        public const uint CallbackNull = 0u;
        /// <summary>
        /// Bit in WaveHeader.Flags that marks a buffer as returned by the driver.
        /// </summary>
        public const uint WhdrDone = 1u;
        public const uint CallbackFunction = 196608u;
        /// <summary>
        /// FormatTag value for uncompressed PCM in WaveFormat.
        /// </summary>
        public const uint WaveFormatPcm = 1u;
        public const int Value960 = 960;
        /// <summary>
        /// Virtual-key codes for GetAsyncKeyState.
        /// </summary>
        public const int VkMenu = 18;
        public const int VkControl = 17;
        public const int VkShift = 16;
        /// <summary>
        /// KeyboardInput.Flags bit that marks a key release; SendWakeKey writes the same value as
        /// the literal 2u.
        /// </summary>
        public const uint KeyEventKeyUp = 2u;
        /// <summary>
        /// Values for BlendFunction.BlendOp and AlphaFormat; AcSrcAlpha means the source bitmap
        /// carries premultiplied per-pixel alpha.
        /// </summary>
        public const byte AcSrcOver = 0;
        public const byte AcSrcAlpha = 1;
        /// <summary>
        /// Bit in CursorInfo.Flags that is set while the cursor is visible.
        /// </summary>
        public const int CursorShowing = 1;
        /// <summary>
        /// Flags value for DrawIconEx.
        /// </summary>
        public const uint DiNormal = 3u;
        /// <summary>
        /// GetSystemMetrics indices for the virtual screen's left, top, width and height, which
        /// span all monitors; left and top can be negative.
        /// </summary>
        public const int SmXVirtualScreen = 76;
        public const int SmYVirtualScreen = 77;
        public const int SmCxVirtualScreen = 78;
        public const int SmCyVirtualScreen = 79;
        /// <summary>
        /// GetSystemMetrics indices for the default cursor width and height.
        /// </summary>
        public const int SmCxCursor = 13;
        public const int SmCyCursor = 14;

        /// <summary>
        /// Every DC from GetDC must be handed back through ReleaseDC with the same window handle.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetDC")]
        public static extern nint GetDC(nint hwnd);
        [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
        public static extern int ReleaseDC(nint hwnd, nint hdc);
        /// <summary>
        /// Memory DCs and bitmaps created here are freed with DeleteDC and DeleteObject.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
        public static extern nint CreateCompatibleDC(nint hdc);
        [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleBitmap")]
        public static extern nint CreateCompatibleBitmap(nint hdc, int width, int height);
        /// <summary>
        /// Returns the object previously selected, which is selected back before the DC or bitmap
        /// is deleted.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
        public static extern nint SelectObject(nint hdc, nint obj);
        [DllImport("gdi32.dll", EntryPoint = "BitBlt")]
        public static extern bool BitBlt(nint hdcDest, int x, int y, int width, int height, nint hdcSrc, int srcX, int srcY, int rop);
        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        public static extern bool DeleteObject(nint obj);
        [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
        public static extern bool DeleteDC(nint hdc);
        /// <summary>
        /// Flushes batched GDI drawing so bitmap memory is up to date before it is read directly.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "GdiFlush")]
        public static extern bool GdiFlush();
        [DllImport("gdi32.dll", EntryPoint = "StretchBlt")]
        public static extern bool StretchBlt(nint hdcDest, int x, int y, int width, int height, nint hdcSrc, int srcX, int srcY, int srcWidth, int srcHeight, int rop);
        [DllImport("gdi32.dll", EntryPoint = "SetStretchBltMode")]
        public static extern int SetStretchBltMode(nint hdc, int mode);
        [DllImport("gdi32.dll", EntryPoint = "PatBlt")]
        public static extern bool PatBlt(nint hdc, int x, int y, int width, int height, int rop);
        [DllImport("gdi32.dll", EntryPoint = "SetBrushOrgEx")]
        public static extern bool SetBrushOrgEx(nint hdc, int x, int y, nint previous);
        /// <summary>
        /// Copies a bitmap's pixels into a buffer in the layout described by info.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "GetDIBits")]
        public static extern int GetDIBits(nint hdc, nint bitmap, uint start, uint lines, nint bits, ref BitmapInfoHeader info, uint usage);
        /// <summary>
        /// SetLastError lets a failed call be inspected through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowDisplayAffinity", SetLastError = true)]
        public static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);
        /// <summary>
        /// After a successful call the system owns the region handle, so the caller does not delete
        /// it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowRgn")]
        public static extern int SetWindowRgn(nint hwnd, nint region, bool redraw);
        [DllImport("gdi32.dll", EntryPoint = "CreateRoundRectRgn")]
        public static extern nint CreateRoundRectRgn(int left, int top, int right, int bottom, int ellipseWidth, int ellipseHeight);
        /// <summary>
        /// The delegate passed here has to stay referenced for as long as the hook is installed.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx")]
        public static extern nint SetWindowsHookEx(int hookId, HookProc proc, nint module, uint threadId);
        [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx")]
        public static extern bool UnhookWindowsHookEx(nint hook);
        [DllImport("user32.dll", EntryPoint = "CallNextHookEx")]
        public static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = CharSet.Unicode)]
        public static extern nint GetModuleHandle(string moduleName);
        /// <summary>
        /// Returns false at once when no message is waiting instead of blocking, which is why
        /// MouseHook sleeps between empty polls.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "PeekMessage")]
        public static extern bool PeekMessage(out NativeMessage message, nint hwnd, uint filterMin, uint filterMax, uint removeFlags);
        [DllImport("user32.dll", EntryPoint = "TranslateMessage")]
        public static extern bool TranslateMessage(ref NativeMessage message);
        [DllImport("user32.dll", EntryPoint = "DispatchMessage")]
        public static extern nint DispatchMessage(ref NativeMessage message);
        /// <summary>
        /// Each registered id is undone with UnregisterHotKey using the same window and id.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "RegisterHotKey")]
        public static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);
        [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
        public static extern bool UnregisterHotKey(nint hwnd, int id);
        [DllImport("kernel32.dll", EntryPoint = "CreateNamedPipe", CharSet = CharSet.Unicode)]
        public static extern nint CreateNamedPipe(string name, uint openMode, uint pipeMode, int maxInstances, int outBufferSize, int inBufferSize, uint defaultTimeout, nint securityAttributes);
        /// <summary>
        /// With a null overlapped pointer the call blocks until a client connects.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "ConnectNamedPipe")]
        public static extern bool ConnectNamedPipe(nint pipe, nint overlapped);
        [DllImport("kernel32.dll", EntryPoint = "DisconnectNamedPipe")]
        public static extern bool DisconnectNamedPipe(nint pipe);
        /// <summary>
        /// The waveIn functions return 0 on success and an error code otherwise.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "waveInGetNumDevs")]
        public static extern uint waveInGetNumDevs();
        [DllImport("winmm.dll", EntryPoint = "waveInGetDevCaps", CharSet = CharSet.Unicode)]
        public static extern uint waveInGetDevCaps(nint deviceId, nint caps, uint size);
        [DllImport("winmm.dll", EntryPoint = "waveInOpen")]
        public static extern uint waveInOpen(out nint handle, uint deviceId, ref WaveFormat format, nint callback, nint instance, uint flags);
        [DllImport("winmm.dll", EntryPoint = "waveInClose")]
        public static extern uint waveInClose(nint handle);
        /// <summary>
        /// A buffer is prepared before waveInAddBuffer queues it and unprepared once the driver has
        /// returned it.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "waveInPrepareHeader")]
        public static extern uint waveInPrepareHeader(nint handle, nint header, uint size);
        [DllImport("winmm.dll", EntryPoint = "waveInUnprepareHeader")]
        public static extern uint waveInUnprepareHeader(nint handle, nint header, uint size);
        [DllImport("winmm.dll", EntryPoint = "waveInAddBuffer")]
        public static extern uint waveInAddBuffer(nint handle, nint header, uint size);
        [DllImport("winmm.dll", EntryPoint = "waveInStart")]
        public static extern uint waveInStart(nint handle);
        /// <summary>
        /// Bound to the waveInStop entry point under the name Log.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "waveInStop")]
        public static extern uint Log(nint handle);
        /// <summary>
        /// Stops input and hands every queued buffer back to the caller.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "waveInReset")]
        public static extern uint waveInReset(nint handle);
        /// <summary>
        /// The result is negative while the key is held, because its top bit then is set.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
        public static extern short GetAsyncKeyState(int key);
        /// <summary>
        /// Private, so input is sent only through SendWakeKey; size must equal the marshaled size
        /// of one NativeInput.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendInput", SetLastError = true)]
        private static extern uint SendInput(uint count, NativeInput[] inputs, int size);
        /// <summary>
        /// Calls must be paired with timeEndPeriod using the same period value.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
        public static extern uint timeBeginPeriod(uint period);
        [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
        public static extern uint timeEndPeriod(uint period);
        /// <summary>
        /// bits receives a pointer to the section's pixel memory, which can be read or written
        /// directly.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "CreateDIBSection")]
        public static extern nint CreateDIBSection(nint hdc, ref BitmapInfoHeader info, uint usage, out nint bits, nint section, uint offset);
        /// <summary>
        /// Pushes a bitmap with per-pixel alpha to a layered window, blended according to blend.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "UpdateLayeredWindow", SetLastError = true)]
        public static extern bool UpdateLayeredWindow(nint hwnd, nint hdcDest, ref NativePoint destination, ref NativeSize size, nint hdcSrc, ref NativePoint source, uint colorKey, ref BlendFunction blend, uint flags);
        /// <summary>
        /// info.Size must be set to the struct size before the call.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetCursorInfo")]
        public static extern bool GetCursorInfo(ref CursorInfo info);
        /// <summary>
        /// The mask and colour bitmaps returned in info belong to the caller, who deletes them.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetIconInfo")]
        public static extern bool GetIconInfo(nint icon, out IconInfo info);
        [DllImport("user32.dll", EntryPoint = "DrawIconEx")]
        public static extern bool DrawIconEx(nint hdc, int x, int y, nint icon, int width, int height, uint step, nint brush, uint flags);
        [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
        public static extern int GetSystemMetrics(int index);
        /// <summary>
        /// The same name returns the same message id in every process, so two instances can message
        /// each other.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage", CharSet = CharSet.Unicode)]
        public static extern int RegisterWindowMessage(string name);
        /// <summary>
        /// Queues the message and returns without waiting for it to be handled.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        public static extern bool PostMessage(nint hwnd, int message, nint wParam, nint lParam);

        /// <summary>
        /// Sends a press and a release of key code 232 in one SendInput call, so the key is never
        /// left held down.
        /// </summary>
        public static void SendWakeKey()
        {
            var down = default(NativeInput);
            // Type 1 marks the keyboard variant, which matches the KeyboardInput payload.
            down.Type = 1;
            down.Input.KeyCode = 232;
            var up = default(NativeInput);
            up.Type = 1;
            up.Input.KeyCode = 232;
            up.Input.Flags = 2u;
            SendInput(2u, new[] { down, up }, Marshal.SizeOf<NativeInput>());
        }

        /// <summary>
        /// Size must be set to the struct size; a negative Height describes a top-down bitmap.
        /// </summary>
        public struct BitmapInfoHeader
        {
            public uint Size;
            public int Width;
            public int Height;
            public ushort Planes;
            public ushort BitCount;
            public uint Compression;
            public uint SizeImage;
            public int XPelsPerMeter;
            public int YPelsPerMeter;
            public uint ClrUsed;
            public uint ClrImportant;
        }
        public struct NativePoint
        {
            public int X;
            public int Y;
        }
        public struct NativeMessage
        {
            public nint Hwnd;
            public uint Message;
            public nint WParam;
            public nint LParam;
            public uint Time;
            public NativePoint Point;
        }
        /// <summary>
        /// BlockAlign is Channels times BitsPerSample / 8 and AvgBytesPerSec is SamplesPerSec times
        /// BlockAlign: 48000 Hz stereo 16-bit gives 4 and 192000.
        /// </summary>
        public struct WaveFormat
        {
            public ushort FormatTag;
            public ushort Channels;
            public uint SamplesPerSec;
            public uint AvgBytesPerSec;
            public ushort BlockAlign;
            public ushort BitsPerSample;
            public ushort ExtraSize;
        }
        private struct KeyboardInput
        {
            public ushort KeyCode;
            public ushort ScanCode;
            public uint Flags;
            public uint Time;
            public nint ExtraInfo;
        }
        public struct NativeSize
        {
            public int Width;
            public int Height;
        }
        /// <summary>
        /// Size must be set before GetCursorInfo; Flags is tested against CursorShowing.
        /// </summary>
        public struct CursorInfo
        {
            public int Size;
            public int Flags;
            public nint Cursor;
            public NativePoint ScreenPosition;
        }
        public delegate nint HookProc(int code, nint wParam, nint lParam);
        public struct MouseHookStruct
        {
            public NativePoint Point;
            /// <summary>
            /// The high 16 bits hold the signed wheel delta for wheel messages.
            /// </summary>
            public uint MouseData;
            public uint Flags;
            public uint Time;
            public nint ExtraInfo;
        }
        public delegate void WaveInProc(nint handle, uint message, nint instance, nint param1, nint param2);
        /// <summary>
        /// BytesRecorded gives the valid bytes in Data once Flags has WhdrDone set.
        /// </summary>
        public struct WaveHeader
        {
            public nint Data;
            public uint BufferLength;
            public uint BytesRecorded;
            public nint UserData;
            public uint Flags;
            public uint Loops;
            public nint NextHeader;
            public uint Reserved;
        }
        /// <summary>
        /// Padding lengthens the keyboard payload toward the size of the input union, whose mouse
        /// variant is larger, so the size passed to SendInput matches; on 64-bit the total is 40
        /// bytes.
        /// </summary>
        private struct NativeInput
        {
            public int Type;
            public KeyboardInput Input;
            public long Padding;
        }
        public struct BlendFunction
        {
            public byte BlendOp;
            public byte BlendFlags;
            public byte SourceConstantAlpha;
            public byte AlphaFormat;
        }
        /// <summary>
        /// HotspotX and HotspotY are offsets to subtract from the cursor position so the icon is
        /// drawn where the pointer points.
        /// </summary>
        public struct IconInfo
        {
            public bool IsIcon;
            public int HotspotX;
            public int HotspotY;
            public nint MaskBitmap;
            public nint ColorBitmap;
        }
    }
