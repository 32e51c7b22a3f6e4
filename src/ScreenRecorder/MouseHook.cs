/*
 * Watches global mouse input through a low-level mouse hook installed on its own background STA
 * thread, which polls for messages so the hook callback can run. Hook turns each event into
 * callbacks: moves and wheel deltas go to listeners, and filters can swallow a click or wheel
 * event so it goes no further. Start and Stop share only the volatile installed flag: the thread
 * unhooks itself once it sees the flag cleared, and a later Start joins that thread first. All
 * listeners and filters are invoked on the hook thread, not the UI thread.
 */
using ScreenRecorder;
using App.Widgets;
using IoPath = System.IO.Path;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Diagnostics.Tracing;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace ScreenRecorder;

public sealed class MouseHook : IDisposable
    {
        event Action<Point, int>? mouseMoved;
        event Action<Point, int>? wheelAction;
        Func<Point, bool>? wheelSwallow;
        event Action<Point, bool>? pendingActivate;
        Func<Point, bool>? shouldSwallow;
        /// <summary>
        /// Set when message 513 is swallowed, so the next 514 is swallowed too and the pair stays
        /// matched.
        /// </summary>
        bool swallowing;
        nint hook;
        Thread? thr;
        volatile bool installed;
        /// <summary>
        /// Held in a field so the delegate passed to native code is not collected while the hook is
        /// installed.
        /// </summary>
        NativeMethods.HookProc? proc;
        /// <summary>
        /// This (Point, int) overload subscribes to move events, each delivered with 0 as its
        /// second argument.
        /// </summary>
        public void AddButtonListener(Action<Point, int> handler) { mouseMoved += handler; }
        public void RemoveButtonListener(Action<Point, int> handler) { mouseMoved -= handler; }
        public void AddWheelListener(Action<Point, int> handler) { wheelAction += handler; }
        public void RemoveWheelListener(Action<Point, int> handler) { wheelAction -= handler; }
        public Func<Point, bool>? GetWheelFilter() => wheelSwallow;
        public void SetWheelFilter(Func<Point, bool>? filter) { wheelSwallow = filter; }
        public void AddButtonListener(Action<Point, bool> handler) { pendingActivate += handler; }
        public void RemoveButtonListener(Action<Point, bool> handler) { pendingActivate -= handler; }
        public Func<Point, bool>? GetClickFilter() => shouldSwallow;
        public void SetClickFilter(Func<Point, bool>? filter) { shouldSwallow = filter; }
        public bool IsRunning() => installed;
        public void Start()
        {
            if (installed) return;
            // A thread left by a Stop just before still holds the hook: it unhooks and ends
            // within one pass of its loop, before the new one sets its own.
            thr?.Join();
            // Set before the thread starts so Run's loop sees it true; Run clears it again if the
            // hook cannot be installed.
            installed = true;
            proc = Hook;
            thr = new Thread(Run) { IsBackground = true, Name = "MouseHook" };
            thr.SetApartmentState(ApartmentState.STA);
            thr.Start();
        }
        /// <summary>
        /// Only clears the flag. The hook thread unhooks itself on its next loop pass; a Start
        /// before then waits for it.
        /// </summary>
        public void Stop() => installed = false;
        void Run()
        {
            hook = NativeMethods.SetWindowsHookEx(NativeMethods.WhMouseLl, proc!, NativeMethods.GetModuleHandle(""), 0);
            // A failed install clears installed and ends the thread, so IsRunning reports false.
            if (hook == 0) { installed = false; return; }
            // The flag is checked once per pass, and an idle pass sleeps 1 ms, so a Stop takes
            // effect within about one pass.
            while (installed)
            {
                if (NativeMethods.PeekMessage(out var m, 0, 0, 0, 1u)) { NativeMethods.TranslateMessage(ref m); NativeMethods.DispatchMessage(ref m); }
                else Thread.Sleep(1);
            }
            NativeMethods.UnhookWindowsHookEx(hook);
        }
        nint Hook(int code, nint w, nint l)
        {
            // Negative codes skip all handling and go straight to CallNextHookEx.
            if (code >= 0)
            {
                var info = Marshal.PtrToStructure<NativeMethods.MouseHookStruct>(l);
                var p = new Point(info.Point.X, info.Point.Y);
                var msg = w.ToInt32();
                if (msg == NativeMethods.WmMouseMove) mouseMoved?.Invoke(p, 0);
                if (msg == 513 && shouldSwallow?.Invoke(p) == true)
                {
                    swallowing = true;
                    pendingActivate?.Invoke(p, true);
                    // Returning nonzero stops the event from reaching other hooks and windows.
                    return 1;
                }
                if (msg == 514 && swallowing)
                {
                    swallowing = false;
                    pendingActivate?.Invoke(p, false);
                    return 1;
                }
                if (msg == NativeMethods.WmMouseWheel || msg == NativeMethods.WmMouseHWheel)
                {
                    // The delta is the high 16 bits of MouseData read as signed: 0xFF880000 gives
                    // 0xFF88, which is -120.
                    int d = (short)(info.MouseData >> 16);
                    wheelAction?.Invoke(p, d);
                    // Wheel listeners are notified even when the filter then swallows the event.
                    if (wheelSwallow?.Invoke(p) == true) return 1;
                }
            }
            return NativeMethods.CallNextHookEx(hook, code, w, l);
        }
        /// <summary>
        /// Only clears the flag; unlike Start, it does not wait for the hook thread to end.
        /// </summary>
        public void Dispose() { installed = false; }
    }
