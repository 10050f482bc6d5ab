namespace Norritec.Shared.Pointer
{
    public enum PointerActions
    {
        Down,
        Move,
        Up,
        SingleTap,
        Fling,
        StartPan,
        Pan,
        Scale
    }

    public enum PointerDeviceType
    {
        Touch,
        Pen
    }

    public delegate bool PointerEvents(object sender, PointerEventsArg e);
}
