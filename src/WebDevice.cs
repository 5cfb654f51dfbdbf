using UnityEngine;
using System.Runtime.InteropServices;

namespace Selbevan.Client
{
    /// Browser/phone facts (v0.6.48): viewport metrics, touch, install, orientation, and the text-input
    /// cover for mobile keyboards. No-ops outside WebGL. All conversions go through index.html helpers
    /// so Unity never needs to know DPR - it stays in CSS pixels.
    public static class WebDevice
    {
#if UNITY_WEBGL && !UNITY_EDITOR
        [DllImport("__Internal")] static extern float vrCssShortSide();
        [DllImport("__Internal")] static extern bool  selbevanIsTouch();
        [DllImport("__Internal")] static extern bool  selbevanIsInstalled();
        [DllImport("__Internal")] static extern void  selbevanOrientation(string cover);
        [DllImport("__Internal")] static extern void  selbevanBlurInput();
        [DllImport("__Internal")] static extern string selbevanLocale();
#endif
        public static float CssShortSide
        {
            get { return
#if UNITY_WEBGL && !UNITY_EDITOR
                vrCssShortSide();
#else
                0f;
#endif
            }
        }
        public static bool Touch
        {
            get { return
#if UNITY_WEBGL && !UNITY_EDITOR
                selbevanIsTouch();
#else
                false;
#endif
            }
        }
        public static bool Installed
        {
            get { return
#if UNITY_WEBGL && !UNITY_EDITOR
                selbevanIsInstalled();
#else
                false;
#endif
            }
        }
        public static Rect SafeArea => Screen.safeArea;

        public static void Landscape(string coverText)
        {
#if UNITY_WEBGL && !UNITY_EDITOR
            if (Touch) selbevanOrientation(coverText ?? "");
#endif
        }

        public static void BlurInput()
        {
#if UNITY_WEBGL && !UNITY_EDITOR
            selbevanBlurInput();
#endif
        }

        public static string LocaleTag
        {
            get { return
#if UNITY_WEBGL && !UNITY_EDITOR
                selbevanLocale();
#else
                "";
#endif
            }
        }
    }
}
