/*
 * Abstract base for drawable objects. Geometry, colours, font size, visibility, style and rotation
 * live as named entries in the inherited property store, and the static propertyList gives their
 * types for JSON import. BaseDraw wraps each subclass's Draw between a canvas save and restore,
 * with the object's transform applied. CalculateTransform compares the current corners with the
 * LastPositionRect snapshot to shift a rotated object so its lock corner stays in place, so that
 * snapshot must be refreshed after each completed change. Objects are built from network property
 * pairs or from JSON arrays whose entry names select the subclass, and Dot draws a flat list of
 * points.
 */
using System;
using System.Numerics;
using Android.Graphics;
using Norritec.Shared.Graphics.Tools;
using Norritec.Shared.Core;
using Norritec.Shared.Utilities;
using static Norritec.Shared.Core.Properties;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using Android.Hardware;
using Norritec.Shared.Network;

namespace Norritec.Shared.Graphics
{
    public abstract class BaseGraphics : CoreObject
    {
        /// <summary>
        /// Each value is a distinct bit, so capabilities combine with |; for example, 2 | 4 gives
        /// 6.
        /// </summary>
        [Flags]
        public enum Capability { None = 0, CanEdit = 1, EditHandlesActive = 2, CornerHandlesActive = 4, EdgeHandlesActive = 8, RotateHandleActive = 16 }

        public abstract string ObjType { get; }
        public enum DrawModes { Fill, StrokeOnly, FillAndStroke };

        public abstract void Draw(object context, MBGraphics mbGraphics);

        /// <summary>
        /// Hides the base list with a new filtered copy on each read, so adding to the returned
        /// list does not change the children.
        /// </summary>
        public new List<BaseGraphics> Childrens { get { return base.Childrens.OfType<BaseGraphics>().ToList(); } }

        public void BaseDraw(object context, MBGraphics mbGraphics)
        {
            Canvas canvas = (Canvas)context;
            // Save and Restore bracket this object's transform so it does not carry over to the
            // next object drawn on the same canvas.
            canvas.Save();
            mbGraphics.SetupRotateAndTransform(canvas, this);
            Draw(context, mbGraphics);
            canvas.Restore();
        }

        #region Properties
		/// <summary>
		/// Keys into the property store; the accessors below read and write through them.
		/// </summary>
		public static readonly string PropI_FillColor = "FillColor";
		public static readonly string PropI_Style = "Style";
		public static readonly string PropI_StrokeWidth = "StrokeWidth";
		public static readonly string PropI_StrokeColor = "StrokeColor";
		public static readonly string PropS_Font = "Font";
		public static readonly string PropI_FontSize = "FontSize";
		public static readonly string PropS_Value = "Value";
		public static readonly string PropS_Source = "Source";
        public static readonly string PropS_Posttext = "PostText";
		public static readonly string Prop_X1 = "X1";
		public static readonly string Prop_Y1 = "Y1";
		public static readonly string Prop_X2 = "X2";
		public static readonly string Prop_Y2 = "Y2";
		public static readonly string Prop_Width = "Width";
		public static readonly string Prop_Height = "Height";
		public static readonly string Prop_Visibility = "Visibility";
		public static readonly string Prop_Rotation = "Rotation";
		#endregion Properties

		/// <summary>
		/// Name-to-type table shared by every subclass and passed to ImportPropertiesJson; the
		/// static constructor fills it once.
		/// </summary>
		public static PropertyList propertyList;

        static BaseGraphics()
        {
            // Registers thirteen names with the value type each one is stored and imported as.
            PropertyList list = new PropertyList();
			list.Add(PropI_FillColor, PropertyType.UHex32);
			list.Add(PropI_StrokeWidth, PropertyType.Int32);
			list.Add(PropI_StrokeColor, PropertyType.UHex32);
			list.Add(Prop_Visibility, PropertyType.Int8);
			list.Add(Prop_X1, PropertyType.Float);
			list.Add(Prop_Y1, PropertyType.Float);
			list.Add(Prop_X2, PropertyType.Float);
			list.Add(Prop_Y2, PropertyType.Float);
			list.Add(PropS_Source, PropertyType.String);
			list.Add(PropS_Value, PropertyType.String);
			list.Add(PropI_FontSize, PropertyType.Int32);
			list.Add(Prop_Rotation, PropertyType.Float);
			list.Add(PropI_Style, PropertyType.UInt32);
            propertyList = list;
        }

        bool isSelected;

        public BaseGraphics()
        {
            // Defaults are set through the properties, and UpdateLastPositionRect then snapshots
            // whatever corners the store holds at this point.
            DrawMode = BaseGraphics.DrawModes.StrokeOnly;
            Visibility = Core.Enums.VisibilityType.Visible;
            StrokeWidth = 1;
            Rotation = 0;
            RotationLock = RotationLockPoint.X1Y1;
            Style = 0;
            UpdateLastPositionRect();
        }

        public BaseGraphics(float x1, float y1, float x2, float y2):this()
        {
			// Takes a new snapshot after the corners are set, replacing the one taken by the
			// chained constructor.
			PropAdd(Prop_X1, x1, Prop_Y1, y1);
			PropAdd(Prop_X2, x2, Prop_Y2, y2);
            UpdateLastPositionRect();
        }

		public BaseGraphics(params object[] properties):this()
		{
            // Expects alternating id and value items, in the form DecodeNWProperties reads.
            DecodeNWProperties(properties);
            UpdateLastPositionRect();
        }
        #region X,Y,X2,Y2

        public float X { get { return PropGetAsFloat(Prop_X1); } set { PropSet(Prop_X1, value); } }
        public float Y { get { return PropGetAsFloat(Prop_Y1); } set { PropSet(Prop_Y1, value); } }
        public float X2 { get { return PropGetAsFloat(Prop_X2); } set { PropSet(Prop_X2, value); } }
        public float Y2 { get { return PropGetAsFloat(Prop_Y2); } set { PropSet(Prop_Y2, value); } }

        /// <summary>
        /// Absolute values, so corners may come in either order: X 30 and X2 10 still give a width
        /// of 20.
        /// </summary>
        public float Width { get { return Math.Abs(X2 - X); } }
        public float Height { get { return Math.Abs(Y2 - Y); } }
        /// <summary>
        /// Returns X2 and Y2 unchanged, not a size.
        /// </summary>
        public float XWidth { get { return X2; } }
        public float YHeight { get { return Y2; } }

        public Point Center()
        {
            // Midpoint of the corners; for example, (10,0)-(30,40) gives (20,20).
            return new Point((X + X2) / 2, (Y + Y2) / 2);
        }
        #endregion

        #region Visibility

        /// <summary>
        /// Stored as an 8-bit signed value in the Int8 property.
        /// </summary>
        public Core.Enums.VisibilityType Visibility { get { return (Core.Enums.VisibilityType)PropGetAsInt8(Prop_Visibility); } set { PropSet(Prop_Visibility, (sbyte)value); } }

        #endregion Visibility

        public uint Style
        {
            get { return PropGetAsUInt(PropI_Style); }
            set { PropSet(PropI_Style, value); }
        }

        /// <summary>
        /// Replaces all four corners. LastPositionRect follows only when inMove is true; otherwise
        /// it keeps the earlier rectangle as the reference for CalculateTransform.
        /// </summary>
        public virtual void EditMove(float x1, float y1, float x2, float y2, bool inMove = false, MBGraphics mbGraphics = null)
        {
            X = x1;
            Y = y1;
            X2 = x2;
            Y2 = y2;
            if (inMove)
                UpdateLastPositionRect();
        }

        #region Geo

        public virtual bool Contains(float x, float y)
        {
            // Tests the axis-aligned box of the stored corners, edges included; Rotation is not
            // applied.
            return (x >= Math.Min(X, X2) && y >= Math.Min(Y, Y2) && x <= Math.Max(X, X2) && y <= Math.Max(Y, Y2));
        }
        #endregion Geo

        #region Capabilities

        /// <summary>
        /// By default, subclasses show edit, corner and edge handles; CanEdit and
        /// RotateHandleActive are not included.
        /// </summary>
        public virtual Capability Capabilities { get { return Capability.EditHandlesActive | Capability.CornerHandlesActive | Capability.EdgeHandlesActive;  } }

        #endregion Capabilities

        #region Tools
        public virtual BaseTool GetTool()
        {
            // No tool unless a subclass overrides this.
            return null;
        }
        #endregion Tools

        #region Select
        public void SelectObject()
        {
            isSelected = true;
        }

        public void DeselectObject()
        {
            isSelected = false;
        }

        public void ToggleSelection()
        {
            isSelected = !isSelected;
        }

        public bool IsSelected
        {
            get { return isSelected; }
        }
        #endregion Select

        #region Color Attributes

        public DrawModes DrawMode { get; set; }

        public uint FillColor { get { return PropGetAsUInt(PropI_FillColor); } set { PropSet(PropI_FillColor, value); } }
        /// <summary>
        /// FillColor is packed as ARGB, one byte each: 0x80FF0000 gives alpha 0x80, red 0xFF, and
        /// green and blue 0.
        /// </summary>
        public byte FillColorAlpha { get { return (byte)((FillColor & 0xFF000000) >> 24); } }
        public byte FillColorRed { get { return (byte)((FillColor & 0x00FF0000) >> 16); } }
        public byte FillColorGreen { get { return (byte)((FillColor & 0x0000FF00) >> 8); } }
        public byte FillColorBlue { get { return (byte)(FillColor & 0x000000FF); } }

        public uint StrokeColor { get { return PropGetAsUInt(PropI_StrokeColor); } set { PropSet(PropI_StrokeColor, value); } }
        public byte StrokeColorAlpha { get { return (byte)((StrokeColor & 0xFF000000) >> 24); } }
        public byte StrokeColorRed { get { return (byte)((StrokeColor & 0x00FF0000) >> 16); } }
        public byte StrokeColorGreen { get { return (byte)((StrokeColor & 0x0000FF00) >> 8); } }
        public byte StrokeColorBlue { get { return (byte)(StrokeColor & 0x000000FF); } }

        public int StrokeWidth { get { return PropGetAsInt(PropI_StrokeWidth); } set { PropSet(PropI_StrokeWidth, value); } }
        #endregion Color Attibutes

        #region Fonts Attributes
        public int FontSize { get { return PropGetAsInt(PropI_FontSize); } set { PropSet(PropI_FontSize, value); } }
        #endregion Font Attibutes

        #region Rotation
        /// <summary>
        /// Snapshot of the corners, used as the "before" state in CalculateTransform.
        /// </summary>
        public Rect LastPositionRect { get; set; }
        public float Rotation { get { return PropGetAsFloat(Prop_Rotation); } set { PropSet(Prop_Rotation, value); } }
        /// <summary>
        /// Last shift applied by CalculateTransform; it is zero until then and stays unchanged
        /// while Rotation is 0.
        /// </summary>
        public Vector2 RotateTranslation { get; set; } = new Vector2();
        /// <summary>
        /// Corner that CalculateTransform keeps fixed; the constructor sets X1Y1.
        /// </summary>
        public RotationLockPoint RotationLock { get; internal set; }
        public enum RotationLockPoint { X1Y1, X1Y2, X2Y1, X2Y2 }

        public virtual void UpdateLastPositionRect()
        {
            LastPositionRect = new Rect(X, Y, X2, Y2);
        }

        public void CalculateTransform(MBGraphics mbGraphics)
        {
            // Unrotated objects need no correction, and their LastPositionRect is not refreshed
            // here.
            if (Rotation == 0)
                return;

            float lockX = 0;
            float lockY = 0;
            float lastLockX = 0;
            float lastLockY = 0;
            // Picks the lock corner from the current corners and the same corner from the
            // snapshot. The default branch, reachable only with a value outside the four names,
            // uses X2Y2.
            switch (RotationLock)
            {
                case RotationLockPoint.X1Y1:
                    lockX = X;
                    lockY = Y;
                    lastLockX = LastPositionRect.X1;
                    lastLockY = LastPositionRect.Y1;
                    break;
                case RotationLockPoint.X2Y2:
                    lockX = X2;
                    lockY = Y2;
                    lastLockX = LastPositionRect.X2;
                    lastLockY = LastPositionRect.Y2;
                    break;
                case RotationLockPoint.X1Y2:
                    lockX = X;
                    lockY = Y2;
                    lastLockX = LastPositionRect.X1;
                    lastLockY = LastPositionRect.Y2;
                    break;
                case RotationLockPoint.X2Y1:
                    lockX = X2;
                    lockY = Y;
                    lastLockX = LastPositionRect.X2;
                    lastLockY = LastPositionRect.Y1;
                    break;
                default:
                    lockX = X2;
                    lockY = Y2;
                    lastLockX = LastPositionRect.X2;
                    lastLockY = LastPositionRect.Y2;
                    break;
            }
            Point vCenter = Center();
            // Compares where the lock corner lands when rotated about the current centre with
            // where the snapshot's corner lands when rotated using the snapshot rectangle; the
            // difference becomes RotateTranslation.
            Vector2 after = Geometry.GetPointAfterRotation(lockX, lockY, Rotation, vCenter.X, vCenter.Y);
            Vector2 before = Geometry.GetPointAfterRotation(lastLockX, lastLockY, Rotation, LastPositionRect.X1, LastPositionRect.Y1, LastPositionRect.X2, LastPositionRect.Y2);
            RotateTranslation = new Vector2(before.X - after.X, before.Y - after.Y);

            // Moving all four corners by the same vector also moves the centre, so the rotated
            // lock corner moves by that vector onto the position computed for the snapshot.
            X += RotateTranslation.X;
            Y += RotateTranslation.Y;
            X2 += RotateTranslation.X;
            Y2 += RotateTranslation.Y;
            // Refreshes the snapshot so the next call measures from this corrected rectangle.
            UpdateLastPositionRect();
        }

        #endregion Rotation
        public void DecodeNWProperties(params object[] properties)
        {
            if (properties != null)
            {
                // Items come as id and value pairs, so an odd count is rejected with
                // ArgumentException before anything is set.
                if (properties.Length % 2 != 0)
                    throw new ArgumentException("Wrong number of properties : " + properties.Length);

                for (int i = 0; i < properties.Length; i += 2)
                {
                    // These casts unbox, so each id must be a boxed byte and each value exactly
                    // the type its case casts to (float, uint, int or string); otherwise
                    // InvalidCastException is thrown.
                    byte propType = (byte)properties[i];
                    switch (propType)
                    {
                        case NWProperties.X1:
                            X = (float)properties[i + 1];
                            // continue skips the log line below, so only ids without a case are
                            // logged, and those are otherwise ignored.
                            continue;
                        case NWProperties.Y1:
                            Y = (float)properties[i + 1];
                            continue;
                        case NWProperties.X2:
                            X2 = (float)properties[i + 1];
                            continue;
                        case NWProperties.Y2:
                            Y2 = (float)properties[i + 1];
                            continue;
                        case NWProperties.StrokeColor:
                            StrokeColor = (uint)properties[i + 1];
                            continue;
                        case NWProperties.StrokeWidth:
                            StrokeWidth = (int)properties[i + 1];
                            continue;
                        case NWProperties.Value:
                            // Value is stored with PropAdd instead of through a property setter.
                            PropAdd(PropS_Value, (string)properties[i + 1]);
                            continue;
                        case NWProperties.FontSize:
                            FontSize = (int)properties[i + 1];
                            continue;
                        case NWProperties.Rotation:
                            Rotation = (float)properties[i + 1];
                            continue;

                    }
                    TraceLog.WriteLine("Unknown propertyType received: " + propType);

                }
            }
        }

        #region JsonOperations

        /// <summary>
        /// Appends one object per graphic, shaped as { ObjType: { properties } }, the form
        /// ImportJson reads back.
        /// </summary>
        public virtual bool ExportJson(JArray node)
        {
            JObject child = new JObject();
            ExportPropertiesJson(child);
            JObject container = new JObject();
            container.Add(ObjType, child);
            node.Add(container);
            return true;
        }

        public static bool ImportJson(JArray node, BaseContainer container)
        {
            if (node == null)
                return false;
            foreach (JToken item in node.Children())
            {
                // Each property name selects the subclass. A name not in this switch, such as
                // "Dot" or "BackgroundImage", throws NotSupportedException, leaving any children
                // read before it already added to container.
                foreach (JProperty prop in ((JObject)item).Properties())
                {
                    BaseGraphics child = null;
                    switch (prop.Name)
                    {
                        case "BaseContainer":
                            child = new BaseContainer();
                            break;
                        case "Rectangle":
                            child = new Rectangle();
                            break;
                        case "Ellipse":
                            child = new Ellipse();
                            break;
                        case "Line":
                            child = new Line();
                            break;
                        case "Path":
                            child = new Path();
                            break;
                        case "FreehandLine":
                            child = new FreehandLine();
                            break;
                        case "Text":
                            child = new Text();
                            break;
                        case "Triangle":
                            child = new Triangle();
                            break;
                        default:
                            throw new System.NotSupportedException();
                    }
                    if (child != null)
                    {
                        // The shared propertyList supplies the value types, and the snapshot is
                        // then refreshed so rotation correction starts from the loaded corners.
                        child.ImportPropertiesJson((JObject)prop.Value, propertyList);
                        child.UpdateLastPositionRect();
                        container.AddChild(child);
                    }
                }
            }
            return true;
        }

        #endregion JsonOperations
    }

    internal class Dot : BaseGraphics
    {
        public const string objType = "Dot";
        public override string ObjType { get { return objType; } }
        /// <summary>
        /// Flat x,y list, so two points are stored as four floats. Dot keeps its coordinates here,
        /// not in the X1..Y2 properties.
        /// </summary>
        List<float> points = new List<float> { };
        public Dot(float x1, float y1)
        {
            points.Add(x1);
            points.Add(y1);
        }
        public Dot(float x1, float y1, uint strokeColor) : this(x1, y1)
        {
            StrokeColor = strokeColor;
        }
        public Dot(float x1, float y1, uint strokeColor, int strokeWidth) : this(x1, y1, strokeColor)
        {
            StrokeWidth = strokeWidth;
        }
        /// <summary>
        /// Starts with no points; AddPoint supplies them.
        /// </summary>
        public Dot(uint strokeColor, int strokeWidth)
        {
            StrokeColor = strokeColor;
            StrokeWidth = strokeWidth;
        }

        public void AddPoint(float x1, float y1)
        {
            points.Add(x1);
            points.Add(y1);
        }
        public override void Draw(object context, MBGraphics mbGraphics)
        {
            Canvas canvas = (Canvas)context;
            // The paint is shared through mbGraphics, and SetPaintAttributes overwrites its
            // settings for this object before drawing.
            Paint paint = mbGraphics.platfromGraphics.fgPaint;
            mbGraphics.SetPaintAttributes(paint, this);
            // DrawPoints takes a count of floats, not of points, so points.Count passes every
            // pair.
            canvas.DrawPoints(points.ToArray(), 0, points.Count, paint);
        }
    }
}
