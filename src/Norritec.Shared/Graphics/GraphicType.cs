namespace Norritec.Shared.Graphics
{
    /// <summary>
    /// Kind of a graphic object or page command; sent as an Int16 in the graphic messages.
    /// </summary>
    public enum GraphicType
    {
        none = 0,
        Line = 1,
        Rectangle = 2,
        Ellipse = 3,
        Text = 4,
        MultiLine = 5,
        MultiLine0 = 6,
        MultiLine1 = 7,
        MultiLineClear = 8,
        Triangle = 9,
        FreehandToObject = 10,
        Select = 11,
        SetViewport = 12,
        ViewportPositionUpdate = SetViewport,
        Pan = 13,
        StrokeColor = 14,
        FillColor = 15,
        StrokeWidth = 16,
        Undo = 17,
        ClearPage = 18,
        Delete = 19,
        QueryFileInfo = 20,
        TouchHereIndicator = 50,
        BackgroundImage = 208
    }
}
