/*
 * Converts HUD positions given as 0..1 fractions into screen pixels and into normalized native
 * coordinates. RefreshCache reads the resolution and safe-zone size, builds a Layout around a
 * 1920x1080 reference canvas, and swaps it in under a lock. The coordinate helpers each work from
 * one copy returned by Current, so a concurrent refresh cannot mix old and new values.
 */
using System;
using System.Drawing;
using Rage;
using Rage.Native;
namespace RenvoLix
{
    internal static class HudLayoutService
    {
        static readonly object Sync=new object();
        /// <summary>
        /// Seeded with the reference size at safe zone 1, so helpers work before the first refresh
        /// and failed reads have something to fall back on.
        /// </summary>
        static Layout _cached=BuildLayout(ReferenceWidth,ReferenceHeight,1f);
        const float ReferenceWidth=1920f, ReferenceHeight=1080f;
        public static void RefreshCache()
        {
            float screenWidth=ReferenceWidth, screenHeight=ReferenceHeight, safeZone=1f;
            try { Size resolution=Game.Resolution; screenWidth=Math.Max(1f,resolution.Width); screenHeight=Math.Max(1f,resolution.Height); }
            catch { lock(Sync) { screenWidth=_cached.ScreenWidth; screenHeight=_cached.ScreenHeight; } }
            try { safeZone=NativeFunction.Natives.GET_SAFE_ZONE_SIZE<float>(); }
            catch { lock(Sync) safeZone=_cached.SafeZone; }
            // A safe zone outside 0.8..1 is treated as 1, meaning no inset.
            if(safeZone<0.8f || safeZone>1f) safeZone=1f;
            Layout computed=BuildLayout(screenWidth,screenHeight,safeZone);
            lock(Sync) _cached=computed;
        }
        /// <summary>
        /// Returns a fresh copy so callers cannot alter the shared cached instance.
        /// </summary>
        public static Layout Current() { lock(Sync) { Layout l=_cached; return new Layout{ScreenWidth=l.ScreenWidth,ScreenHeight=l.ScreenHeight,CanvasLeft=l.CanvasLeft,CanvasTop=l.CanvasTop,CanvasWidth=l.CanvasWidth,CanvasHeight=l.CanvasHeight,SafeLeft=l.SafeLeft,SafeTop=l.SafeTop,SafeWidth=l.SafeWidth,SafeHeight=l.SafeHeight,PixelScale=l.PixelScale,SafeZone=l.SafeZone,AspectRatio=l.AspectRatio}; } }
        static Layout BuildLayout(float screenWidth,float screenHeight,float safeZone)
        {
            // Fits the 16:9 canvas inside the screen and centres it. For example, 2560x1080 gives
            // scale min(1.333,1)=1, a 1920x1080 canvas, left (2560-1920)/2=320 and top 0.
            float scale=Math.Min(screenWidth/ReferenceWidth,screenHeight/ReferenceHeight);
            float canvasWidth=ReferenceWidth*scale, canvasHeight=ReferenceHeight*scale, canvasLeft=(screenWidth-canvasWidth)/2f, canvasTop=(screenHeight-canvasHeight)/2f;
            // The inset is half the trimmed share of the canvas on each side. A 1920-wide canvas
            // at safe zone 0.9 gives 1920*0.1/2=96 pixels.
            float safeInsetX=canvasWidth*(1f-safeZone)/2f, safeInsetY=canvasHeight*(1f-safeZone)/2f;
            return new Layout{ScreenWidth=screenWidth,ScreenHeight=screenHeight,CanvasLeft=canvasLeft,CanvasTop=canvasTop,CanvasWidth=canvasWidth,CanvasHeight=canvasHeight,SafeLeft=canvasLeft+safeInsetX,SafeTop=canvasTop+safeInsetY,SafeWidth=Math.Max(1f,canvasWidth-safeInsetX*2f),SafeHeight=Math.Max(1f,canvasHeight-safeInsetY*2f),PixelScale=scale,SafeZone=safeZone,AspectRatio=screenWidth/screenHeight};
        }
        public static float PixelX(float logicalX) { Layout l=Current(); return l.SafeLeft+Clamp01(logicalX)*l.SafeWidth; }
        public static float PixelY(float logicalY) { Layout l=Current(); return l.SafeTop+Clamp01(logicalY)*l.SafeHeight; }
        /// <summary>
        /// Normalized 0..1 screen coordinate, from one read of Current() so a refresh cannot mix
        /// layouts.
        /// </summary>
        public static float NativeX(float logicalX) { Layout l=Current(); return (l.SafeLeft+Clamp01(logicalX)*l.SafeWidth)/l.ScreenWidth; }
        public static float NativeY(float logicalY) { Layout l=Current(); return (l.SafeTop+Clamp01(logicalY)*l.SafeHeight)/l.ScreenHeight; }
        /// <summary>
        /// Sizes are scaled but neither clamped nor offset, unlike the position helpers.
        /// </summary>
        public static float NativeWidth(float logicalWidth) { Layout l=Current(); return logicalWidth*l.SafeWidth/l.ScreenWidth; }
        public static float NativeHeight(float logicalHeight) { Layout l=Current(); return logicalHeight*l.SafeHeight/l.ScreenHeight; }
        /// <summary>
        /// Never narrower than 320 reference pixels scaled to the current canvas.
        /// </summary>
        public static float GaugeWidthPixels(float logicalScale) { Layout l=Current(); return Math.Max(320f*l.PixelScale,l.CanvasWidth*logicalScale); }
        static float Clamp01(float value) { return value<0f?0f:value>1f?1f:value; }
        internal sealed class Layout
        {
            public float ScreenWidth, ScreenHeight, CanvasLeft, CanvasTop, CanvasWidth, CanvasHeight;
            public float SafeLeft, SafeTop, SafeWidth, SafeHeight, PixelScale, SafeZone, AspectRatio;
        }
    }
}
