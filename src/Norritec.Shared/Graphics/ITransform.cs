namespace Norritec.Shared.Graphics
{
    /// <summary>
    /// Converts between page coordinates and canvas pixels.
    /// </summary>
    public interface ITransform
    {
        float ToCanvasPoint(float pagePoint);
        float ToCanvasX(float pageX);
        float ToCanvasY(float pageY);
        float ToPageX(float canvasX);
        float ToPageY(float canvasY);
        float ToPagePoint(float canvasPoint);
        float CurrentScale();
        float GetCanvasWidth();
        float GetCanvasHeight();
    }
}
