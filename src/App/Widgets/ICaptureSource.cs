/*
 * Declares what a capture source offers: its backend, a copy of a screen region, and release of
 * that copy.
 */
using System.Drawing;
namespace App.Widgets;

public enum ScaleMode { English, Russian }
internal interface ICaptureSource : IDisposable { Fenteria.CaptureBackend Backend { get; } nint CopyRegion(Rectangle region, bool includeCursor, out int stride, out long timestamp); void ReleaseFrame(); }
