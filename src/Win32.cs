/*
 * Value structs declare their fields in native memory order, so reordering or retyping fields
 * breaks interop.
 */
using System;  // IntPtr

namespace RimeMascot {
    struct POINT { public int X; public int Y; }
    struct SIZE  { public int Width; public int Height; }
    /// <summary>
    /// Width is Right minus Left.
    /// </summary>
    struct RECT  { public int Left, Top, Right, Bottom; }

    struct BLENDFUNCTION {
        public byte Op;       // AC_SRC_OVER (0)
        public byte Flags;
        public byte Alpha;    // SourceConstantAlpha (0-255)
        public byte Format;
    }

    delegate bool EnumProc(IntPtr h, IntPtr p);
}
