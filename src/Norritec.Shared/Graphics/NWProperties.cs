/*
 * Builds lookup tables once, in a static constructor: one-byte property IDs paired with value
 * types and with property names, and tool or graphic ObjType strings mapped to a GraphicType. The
 * name and ID maps are exact inverses over the same eleven properties. Key and ByteArray have an
 * ID and a type but no name. MapGraphicsType uses the last table and falls back to
 * GraphicType.none for any string it does not list.
 */
using System;
using System.Collections.Generic;
using Norritec.Shared.Core;
using System.Linq;
using Norritec.Shared.Graphics.Tools;

namespace Norritec.Shared.Graphics {
    public class NWProperties {

        /// <summary>
        /// Byte IDs 1 to 13 used as keys in the tables below; they are distinct, so each dictionary
        /// Add succeeds.
        /// </summary>
        public const byte X1 = 1;
        public const byte Y1 = 2;
        public const byte X2 = 3;
        public const byte Y2 = 4;
        public const byte Key = 5;
        public const byte StrokeWidth = 6;
        public const byte StrokeColor = 7;
        public const byte Font = 8;
        public const byte FontSize = 9;
        public const byte Value = 10;
        public const byte ByteArray = 11;
        public const byte Rotation = 12;
        public const byte Style = 13;



        /// <summary>
        /// Runs before the first use of any static member. Dictionary.Add throws on a repeated key,
        /// so if two BaseGraphics name constants shared a value, the type would fail to initialize
        /// and every later access would throw TypeInitializationException.
        /// </summary>
        static NWProperties() {
            propertyList = new Dictionary<byte, Norritec.Shared.Core.Properties.PropertyType>();
            propertyList.Add(X1, Norritec.Shared.Core.Properties.PropertyType.Float);
            propertyList.Add(Y1, Norritec.Shared.Core.Properties.PropertyType.Float);
            propertyList.Add(X2, Norritec.Shared.Core.Properties.PropertyType.Float);
            propertyList.Add(Y2, Norritec.Shared.Core.Properties.PropertyType.Float);
            // Key and ByteArray get a type entry here but no name mapping below, so neither can be
            // reached from a property name.
            propertyList.Add(Key, Norritec.Shared.Core.Properties.PropertyType.UInt32);
            propertyList.Add(StrokeWidth, Norritec.Shared.Core.Properties.PropertyType.Int32);
            propertyList.Add(StrokeColor, Norritec.Shared.Core.Properties.PropertyType.UInt32);
            propertyList.Add(Font, Norritec.Shared.Core.Properties.PropertyType.String);
            propertyList.Add(FontSize, Norritec.Shared.Core.Properties.PropertyType.Int32);
            propertyList.Add(Value, Norritec.Shared.Core.Properties.PropertyType.String);
            propertyList.Add(ByteArray, Norritec.Shared.Core.Properties.PropertyType.ByteArray);
            propertyList.Add(Rotation, Norritec.Shared.Core.Properties.PropertyType.Float);
            propertyList.Add(Style, Norritec.Shared.Core.Properties.PropertyType.UInt32);


            MapPropertyNameToPropertyID = new Dictionary<string, byte>();
            MapPropertyNameToPropertyID.Add(BaseGraphics.Prop_X1, X1);
            MapPropertyNameToPropertyID.Add(BaseGraphics.Prop_Y1, Y1);
            MapPropertyNameToPropertyID.Add(BaseGraphics.Prop_X2, X2);
            MapPropertyNameToPropertyID.Add(BaseGraphics.Prop_Y2, Y2);
            MapPropertyNameToPropertyID.Add(BaseGraphics.PropI_StrokeWidth, StrokeWidth);
            MapPropertyNameToPropertyID.Add(BaseGraphics.PropI_StrokeColor, StrokeColor);
            MapPropertyNameToPropertyID.Add(BaseGraphics.PropS_Font, Font);
            MapPropertyNameToPropertyID.Add(BaseGraphics.PropI_FontSize, FontSize);
            MapPropertyNameToPropertyID.Add(BaseGraphics.PropS_Value, Value);
            MapPropertyNameToPropertyID.Add(BaseGraphics.Prop_Rotation, Rotation);
            MapPropertyNameToPropertyID.Add(BaseGraphics.PropI_Style, Style);
           
            // Reverse of the map above, entry for entry, so a name converted to an ID and back
            // returns the same name.
            MapPropertyIDToPropertyName = new Dictionary<byte, string>();
            MapPropertyIDToPropertyName.Add(X1, BaseGraphics.Prop_X1);
            MapPropertyIDToPropertyName.Add(Y1, BaseGraphics.Prop_Y1);
            MapPropertyIDToPropertyName.Add(X2, BaseGraphics.Prop_X2);
            MapPropertyIDToPropertyName.Add(Y2,BaseGraphics.Prop_Y2);
            MapPropertyIDToPropertyName.Add(StrokeWidth, BaseGraphics.PropI_StrokeWidth);
            MapPropertyIDToPropertyName.Add(StrokeColor,BaseGraphics.PropI_StrokeColor);
            MapPropertyIDToPropertyName.Add(Font, BaseGraphics.PropS_Font);
            MapPropertyIDToPropertyName.Add(FontSize,BaseGraphics.PropI_FontSize);
            MapPropertyIDToPropertyName.Add(Value, BaseGraphics.PropS_Value);
            MapPropertyIDToPropertyName.Add(Rotation,BaseGraphics.Prop_Rotation);
            MapPropertyIDToPropertyName.Add(Style, BaseGraphics.PropI_Style);

            // Both the tool name and the plain object name map to the same GraphicType, so a tool
            // and the graphic it draws resolve alike.
            GraphicObjectMapping = new Dictionary<string, GraphicType>();
            GraphicObjectMapping.Add("RectangleTool", GraphicType.Rectangle);
            GraphicObjectMapping.Add("Rectangle", GraphicType.Rectangle);
            GraphicObjectMapping.Add("LineTool", GraphicType.Line);
            GraphicObjectMapping.Add("Line", GraphicType.Line);
            GraphicObjectMapping.Add("FreehandLineTool", GraphicType.MultiLine);
            GraphicObjectMapping.Add("FreehandLine", GraphicType.MultiLine);
            GraphicObjectMapping.Add("TextTool", GraphicType.Text);
            GraphicObjectMapping.Add("Text", GraphicType.Text);
            GraphicObjectMapping.Add("EllipseTool", GraphicType.Ellipse);
            GraphicObjectMapping.Add("Ellipse", GraphicType.Ellipse);
            GraphicObjectMapping.Add("BackgroundImageTool", GraphicType.BackgroundImage);
            GraphicObjectMapping.Add("BackgroundImage", GraphicType.BackgroundImage);
            // EditTool has no plain counterpart and maps to Select.
            GraphicObjectMapping.Add("EditTool", GraphicType.Select);
            GraphicObjectMapping.Add("TriangleTool", GraphicType.Triangle);
            GraphicObjectMapping.Add("Triangle", GraphicType.Triangle);
        }


        public static Dictionary<byte, Norritec.Shared.Core.Properties.PropertyType> propertyList;
        public static Dictionary<string, byte> MapPropertyNameToPropertyID;
        public static Dictionary<byte, string> MapPropertyIDToPropertyName;

        private static Dictionary<string, GraphicType> GraphicObjectMapping;


        /// <summary>
        /// Looks up the tool's ObjType; an unlisted string gives GraphicType.none, and a null
        /// ObjType makes TryGetValue throw ArgumentNullException.
        /// </summary>
        internal static GraphicType MapGraphicsType(BaseTool tool) {

            GraphicType gType;
            if (GraphicObjectMapping.TryGetValue(tool.ObjType, out gType)) {
                return gType;
            }

            return GraphicType.none;
        }

        /// <summary>
        /// Same lookup for a drawn graphic, with the same none fallback and null behavior.
        /// </summary>
        internal static GraphicType MapGraphicsType(BaseGraphics graphic) {

            GraphicType gType;
            if (GraphicObjectMapping.TryGetValue(graphic.ObjType, out gType)) {
                return gType;
            }

            return GraphicType.none;
        }

    }

}
