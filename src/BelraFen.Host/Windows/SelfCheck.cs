using System.Globalization;
using System.Runtime.InteropServices;
using BelraFen.Core.Probe;
using BelraFen.Host.Interop;

namespace BelraFen.Host.Windows;

// The check that must run inside the session being qualified. One process makes both reads --
// copying the real screen, and finding its desktop elements with UI Automation -- because they
// have to describe the same moment of the same desktop. The result is one file the verifier
// reads over the control channel; the process's exit code is only ever a restatement of it.
internal static class SelfCheck
{
    // 0 only when BOTH reads succeeded. Any other outcome is the session's state: nothing could
    // be copied off the screen, or the desktop has no UI Automation surface. The file carries
    // the detail; the code alone would be enough to refuse.
    public static int Run(string resultPath)
    {
        // Both reads always run, even after a failed capture, so a single file reports every
        // problem at once instead of only the first.
        var (imageCaptured, imageDetail) = Capture();
        var (elements, elementsDetail) = CountDesktopElements();

        var problems = new List<string>();
        if (imageDetail.Length > 0)
        {
            problems.Add($"capture: {imageDetail}");
        }
        if (elementsDetail.Length > 0)
        {
            problems.Add($"ui automation: {elementsDetail}");
        }

        File.WriteAllText(
            resultPath,
            SelfCheckReport.Encode(imageCaptured, elements, string.Join("; ", problems)));

        // Zero needs a non-flat frame and at least one child element; anything else is 1, and the
        // file says which read failed.
        return imageCaptured && elements > 0 ? 0 : 1;
    }

    // The capture path's end-to-end proof: read a pixel the way any capture reads the screen.
    // `Run`'s job is to leave one file behind for everything that can fail, so this reports the
    // failure instead of throwing -- a driver call that faults resolves to the same file a
    // driver call that refuses does. Its reason stays the session's state, exactly like the
    // element count's.
    // Out-of-memory cannot be caught meaningfully and escapes.
    private static (bool, string) Capture()
    {
        try
        {
            return CaptureOrThrow();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // The message alone becomes the capture detail; `Run` adds the "capture:" prefix.
            return (false, error.Message);
        }
    }
    private static (bool, string) CaptureOrThrow()
    {
        var width = NativeMethods.GetSystemMetrics(NativeMethods.SmCxScreen);
        var height = NativeMethods.GetSystemMetrics(NativeMethods.SmCyScreen);
        // A zero or negative size ends the check before any device context is opened, so nothing
        // needs releasing.
        if (width <= 0 || height <= 0)
        {
            return (false, "the session reports no screen");
        }

        var screen = NativeMethods.GetDC(IntPtr.Zero);
        if (screen == IntPtr.Zero)
        {
            return (false, "the screen's device context could not be opened");
        }

        var memory = NativeMethods.CreateCompatibleDC(screen);
        var frame = NativeMethods.CreateCompatibleBitmap(screen, width, height);
        // The previous object is kept so it can be selected back before the bitmap is deleted; GDI
        // will not delete a bitmap still selected into a DC.
        var previous = NativeMethods.SelectObject(memory, frame);
        try
        {
            // Cleared first so the error code read after a failed BitBlt belongs to that call and
            // not to an earlier one.
            NativeMethods.SetLastError(0);
            if (!NativeMethods.BitBlt(memory, 0, 0, width, height, screen, 0, 0, NativeMethods.SrcCopy))
            {
                return (false, string.Create(CultureInfo.InvariantCulture, $"copying the {width}x{height} screen failed (win error {Marshal.GetLastWin32Error()})"));
            }

            var header = new NativeMethods.BitmapInfoHeader
            {
                Size = (uint)Marshal.SizeOf<NativeMethods.BitmapInfoHeader>(),
                Width = width,
                Height = -height,
                Planes = 1,
                BitCount = 32,
                Compression = NativeMethods.BiRgb,
            };
            // At 32 bits a row has no padding: 1920x1080 gives 1920 * 4 * 1080 = 8,294,400 bytes.
            var pixels = new byte[width * 4 * height];
            if (NativeMethods.GetDIBits(memory, frame, 0, (uint)height, pixels, ref header, NativeMethods.DibRgbColors) == 0)
            {
                return (false, "reading the copied frame back failed");
            }

            return NotFlat(pixels)
                ? (true, string.Empty)
                : (false, string.Create(CultureInfo.InvariantCulture, $"every sampled pixel of the {width}x{height} frame was one colour"));
        }
        finally
        {
            // Teardown runs in reverse order of setup: deselect, delete the bitmap, delete the
            // memory DC, then release the screen DC.
            NativeMethods.SelectObject(memory, previous);
            NativeMethods.DeleteObject(frame);
            NativeMethods.DeleteDC(memory);
            NativeMethods.ReleaseDC(IntPtr.Zero, screen);
        }
    }

    // A single sampled colour would pass a black frame and miss a real one. This looks at a
    // grid across the whole picture -- not every pixel, which for a full HD desktop is ~8
    // million reads where the ~21,000 sampled here prove the same thing.
    private static bool NotFlat(byte[] pixels)
    {
        // A buffer without a single whole pixel counts as flat.
        if (pixels.Length < 4)
        {
            return false;
        }

        // The first pixel is the reference colour. Bytes come in blue, green, red order, and the
        // fourth byte is ignored.
        var blue = pixels[0];
        var green = pixels[1];
        var red = pixels[2];

        // Stride across the buffer itself rather than computing (row, column) coordinates and
        // multiplying back up to an offset: every element access stays in-bounds by construction,
        // so there is no integer arithmetic anywhere a malformed buffer or a surprising capture
        // size could push past `int`.
        const int SampleStride = 97 * 4;

        // Sampling starts at the second pixel and steps 97 pixels (388 bytes). A 8,294,400-byte
        // frame gives about 21,400 samples. Offsets stay multiples of 4, so offset + 2 is always
        // inside the buffer.
        for (var offset = 4; offset < pixels.Length; offset += SampleStride)
        {
            if (pixels[offset] != blue || pixels[offset + 1] != green || pixels[offset + 2] != red)
            {
                return true;
            }
        }

        return false;
    }

    // UI Automation answers only out of a session whose desktop an element tree can describe --
    // winlogon and a disconnected session cannot -- so its root having children is the second
    // read. The COM server runs in this process; a vtable type is how it is called from .NET.
    // Same reportable-not-thrown rule as `Capture`, and the same `OutOfMemory` carve-out.
    private static (int, string) CountDesktopElements()
    {
        IUIAutomation? automation = null;
        try
        {
            var type = Type.GetTypeFromCLSID(UiAutomation.ClassId);
            if (type is null)
            {
                return (0, "the UI Automation client is not registered");
            }

            automation = (IUIAutomation?)Activator.CreateInstance(type);
            if (automation is null)
            {
                return (0, "the UI Automation client could not be created");
            }

            var root = automation.GetRootElement();
            var every = automation.CreateTrueCondition();
            // Only the root's direct children are counted, not the whole tree.
            var children = root.FindAll(UiAutomation.TreeScopeChildren, every).Length;
            return children > 0
                ? (children, string.Empty)
                : (0, "the desktop's root element has no children");
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // The exception's type name is kept beside its message in the detail.
            return (0, $"{error.GetType().Name}: {error.Message}");
        }
        finally
        {
            // Released exactly once and on every path.
            if (automation is not null)
            {
                Marshal.FinalReleaseComObject(automation);
            }
        }
    }
}
