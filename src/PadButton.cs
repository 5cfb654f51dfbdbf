namespace Selbevan.Client
{
    /// <summary>A gamepad control by its position, so one hint names the same button on every pad family.</summary>
    public enum PadButton
    {
        South,
        East,
        West,
        North,
        LB,
        RB,
        LT,
        RT,
        LS,
        RS,
        L3,
        R3,
        Dpad,
        DpadUp,
        DpadDown,
        DpadLeft,
        DpadRight,
        Start,
    }
}
