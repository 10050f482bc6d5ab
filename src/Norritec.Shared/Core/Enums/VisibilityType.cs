namespace Norritec.Shared.Core.Enums
{
    public enum VisibilityType : sbyte
    {
        Visible = 0
    }
}
