/*
 * Defines the plain data passed between the graphics tools and the network layer. A mutable struct
 * holds one decoded graphic's corners, colours, width, text, font size, rotation and key. Three
 * EventArgs classes wrap either a graphic object with an optional key, a raw DataBuffer, or a
 * graphic type plus a loose property array. In TransmitGraphicDataEventArg, the constructor used
 * decides whether Buffer or Type is meaningful, and IsDataBufferProvided records which one a
 * handler should read.
 */
using System;

using Norritec.Shared.Network;

namespace Norritec.Shared.Graphics
{
    public struct ReceivedData
    {
        public float x1;
        public float y1;
        public float x2;
        public float y2;
        public uint StrokeColor;
        public uint FillColor;
        public int StrokeWidth;
        public string Value;
        public int FontSize;
        public float Rotation;
        public uint Key; // This field is used for decode but not actually applied as that is handled by functions supoorting editing needs

        /// <summary>
        /// Resets the corners, colours and rotation. StrokeWidth becomes -1 rather than 0. Value,
        /// FontSize and Key keep whatever they held before.
        /// </summary>
        internal void Clear()
        {
            this.x1 = this.y1 = this.x2 = this.y2 = 0.0f;
            this.StrokeColor = 0; this.FillColor = 0; this.StrokeWidth = -1; this.Rotation = 0.0f;
        }
    }

    public class BaseGraphicsEmitEventArg : EventArgs
    {

        public BaseGraphicsEmitEventArg(BaseGraphics obj)
        {
            // With this constructor, Key is 0.
            this.Key = 0;
            this.BaseGraphicsToEmit = obj;
        }

        public BaseGraphicsEmitEventArg(uint key, BaseGraphics obj)
        {
            this.Key = key;
            this.BaseGraphicsToEmit = obj;
        }

        public uint Key { get; set; }
        public BaseGraphics BaseGraphicsToEmit { get; set; }
    }

    public class DataBufferEmitEventArg : EventArgs
    {
        public DataBufferEmitEventArg(DataBuffer obj)
        {
            this.DataBufferToEmit = obj;
        }

        public DataBuffer DataBufferToEmit { get; set; }
    }

    public class TransmitGraphicDataEventArg : EventArgs
    {
        /// <summary>
        /// Buffer stays null here, so handlers must check IsDataBufferProvided before touching it.
        /// </summary>
        public TransmitGraphicDataEventArg(GraphicType type, params object[] properties)
        {
            Type = type;
            Properties = properties;
            IsDataBufferProvided = false;
        }


        /// <summary>
        /// Type is not set here and keeps the enum's default value, so read Buffer instead whenever
        /// IsDataBufferProvided is true.
        /// </summary>
        public TransmitGraphicDataEventArg(DataBuffer buffer, params object[] properties)
        {
            this.Buffer = buffer;
            Properties = properties;
            IsDataBufferProvided = true;
        }
        public bool IsDataBufferProvided { get; set; }
        public DataBuffer Buffer { get; set; }
        public GraphicType Type { get; set; }
        public object[] Properties { get; set; }
    }


}
