namespace WhiteboardAndroid.WhiteboardView
{
    public enum GestureEvents
    {
        PointerDown,
        PointerUp,
        PointerScroll,
        ShowPress,
        SingleTap,
        Fling,
        BeginScale,
        PointerScale,
        EndScale
    }
}
