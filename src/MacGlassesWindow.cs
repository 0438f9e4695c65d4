/*
 * Drives the app's macOS window through the Objective-C runtime by sending selectors with
 * objc_msgSend, with the frame getter using objc_msgSend_stret on x64. Show finds an NSScreen by
 * its localized name and, the first time, retains the main or key window and saves its frame,
 * style mask, level and hidesOnDeactivate. It then lays the window over that screen's frame.
 * Restore writes the saved values back and releases the window, and Active tells callers whether a
 * window is held.
 */
using System;
using System.Runtime.InteropServices;

namespace CalroNia
{
    /// <summary>
    /// Moves the application's own macOS window onto a chosen screen and
    /// restores its original frame, style and level afterwards.
    /// </summary>
    internal sealed class MacGlassesWindow
    {
        const string ObjC = "/usr/lib/libobjc.A.dylib";
        /// <summary>
        /// Used as the entire style mask in Show, so every other saved style bit stays off until
        /// Restore.
        /// </summary>
        const long Resizable = 1 << 3;
        /// <summary>
        /// Key handed to CGWindowLevelForKey, which maps it to the level actually applied.
        /// </summary>
        const int MainMenuWindowLevel = 8;

        [DllImport(ObjC, EntryPoint = "objc_getClass")]
        static extern IntPtr objc_getClass(string name);
        [DllImport(ObjC, EntryPoint = "sel_registerName")]
        static extern IntPtr sel_registerName(string name);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        static extern IntPtr Message(IntPtr target, IntPtr selector);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        static extern IntPtr Message(IntPtr target, IntPtr selector, IntPtr value);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        static extern NativeRect RectMessage(IntPtr target, IntPtr selector);
        [DllImport(ObjC, EntryPoint = "objc_msgSend_stret")]
        static extern void RectMessageX64(out NativeRect rect, IntPtr target, IntPtr selector);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        static extern void SetRect(IntPtr target, IntPtr selector, NativeRect rect, byte redraw);
        [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
        static extern int CGWindowLevelForKey(int key);

        struct NativeRect { public double X, Y, Width, Height; }

        static IntPtr Get(IntPtr target, string selector) => Message(target, sel_registerName(selector));
        static void Set(IntPtr target, string selector, IntPtr value) =>
            Message(target, sel_registerName(selector), value);

        static NativeRect Frame(IntPtr target)
        {
            IntPtr selector = sel_registerName("frame");
            // Only x64 needs the stret entry point for this four-double rect; other architectures
            // return it through objc_msgSend.
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
                return RectMessage(target, selector);
            RectMessageX64(out var rect, target, selector);
            return rect;
        }

        static string DisplayName(IntPtr screen)
        {
            // localizedName yields an NSString, and the text behind its UTF8String pointer is
            // copied into a managed string.
            IntPtr namePointer = Get(Get(screen, "localizedName"), "UTF8String");
            return Marshal.PtrToStringUTF8(namePointer);
        }

        static IntPtr FindScreen(string name)
        {
            IntPtr screens = Get(objc_getClass("NSScreen"), "screens");
            // The count comes back as a pointer-sized value and is narrowed to int.
            int count = (int)Get(screens, "count");
            for (int i = 0; i < count; i++)
            {
                IntPtr screen = Message(screens, sel_registerName("objectAtIndex:"), new IntPtr(i));
                // Names are compared ordinally and the first match wins, so two screens with the
                // same name both resolve to the first one.
                if (string.Equals(DisplayName(screen), name, StringComparison.Ordinal)) return screen;
            }
            return IntPtr.Zero;
        }

        NativeRect savedFrame;
        IntPtr window, savedStyle, savedLevel, savedHidesOnDeactivate;

        internal bool Active => window != IntPtr.Zero;

        internal bool IsOn(string name) =>
            Active && DisplayName(Get(window, "screen")) == name;

        internal bool Show(string name)
        {
            IntPtr screen = FindScreen(name);
            // An unknown name returns false before any window state changes, letting the caller
            // fall back.
            if (screen == IntPtr.Zero) return false;

            if (!Active)
            {
                IntPtr application = Get(objc_getClass("NSApplication"), "sharedApplication");
                IntPtr source = Get(application, "mainWindow");
                // mainWindow is tried first, then keyWindow; with neither there is no window to
                // move.
                if (source == IntPtr.Zero) source = Get(application, "keyWindow");
                if (source == IntPtr.Zero) return false;

                // retain keeps the window alive while it is held; the matching release is in
                // Restore.
                window = Get(source, "retain");
                // Saved only on the first Show, so moving between screens keeps the original frame
                // for Restore.
                savedFrame = Frame(window);
                savedStyle = Get(window, "styleMask");
                savedLevel = Get(window, "level");
                savedHidesOnDeactivate = Get(window, "hidesOnDeactivate");
            }

            Set(window, "setStyleMask:", new IntPtr(Resizable));
            Set(window, "setLevel:", new IntPtr(CGWindowLevelForKey(MainMenuWindowLevel)));
            Set(window, "setHidesOnDeactivate:", new IntPtr(1));
            // The last argument asks for a redraw at the new frame.
            SetRect(window, sel_registerName("setFrame:display:"), Frame(screen), 1);
            Set(window, "makeKeyAndOrderFront:", IntPtr.Zero);
            return true;
        }

        internal void Restore()
        {
            // With no window held this does nothing, so repeated calls are harmless.
            if (!Active) return;
            Set(window, "setStyleMask:", savedStyle);
            Set(window, "setLevel:", savedLevel);
            Set(window, "setHidesOnDeactivate:", savedHidesOnDeactivate);
            SetRect(window, sel_registerName("setFrame:display:"), savedFrame, 1);
            Get(window, "release");
            // Zeroing the pointer ends Active, so the next Show captures fresh state.
            window = IntPtr.Zero;
        }
    }
}
