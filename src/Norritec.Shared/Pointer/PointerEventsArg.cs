/*
 * Carries one pointer event to handlers: the action, the position, the pressure, the device type
 * and a scale factor. A positional event uses a scale factor of 1.
 */
using System;

namespace Norritec.Shared.Pointer
{
    public class PointerEventsArg : EventArgs
    {
        public PointerActions action;
        public float x;
        public float y;
        public float pressure;
        public PointerDeviceType deviceType;
        public float scaleFactor;
        public string text;

        public PointerEventsArg(PointerActions action, float x, float y, float pressure, PointerDeviceType devicetype)
        {
            this.action = action;
            this.x = x;
            this.y = y;
            this.pressure = pressure;
            this.deviceType = devicetype;
            this.scaleFactor = 1.0f;
        }

        /// <summary>
        /// Used for events that carry only a scale factor. Position and pressure are set to zero
        /// and the device type is fixed to Touch.
        /// </summary>
        public PointerEventsArg(PointerActions action, float scaleFactor)
        {
            this.action = action;
            this.x = 0.0f;
            this.y = 0.0f;
            this.pressure = 0.0f;
            this.deviceType = PointerDeviceType.Touch;
            this.scaleFactor = scaleFactor;
        }
    }
}
