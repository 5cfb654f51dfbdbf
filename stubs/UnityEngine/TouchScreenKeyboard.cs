// Stand-in for the Unity engine: the on-screen keyboard, which a desktop player does not have.
namespace UnityEngine
{
    public class TouchScreenKeyboard
    {
        public static bool isSupported => false;
        public static bool visible => false;
        public static Rect area => new Rect(0f, 0f, 0f, 0f);
    }

    public enum TouchScreenKeyboardType
    {
        Default = 0,
        ASCIICapable = 1,
        NumbersAndPunctuation = 2,
        URL = 3,
        NumberPad = 4,
        PhonePad = 5,
        NamePhonePad = 6,
        EmailAddress = 7,
        Social = 9,
        Search = 10,
        DecimalPad = 11
    }
}
