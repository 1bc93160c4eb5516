/*
 * Carries one pointer event: a screen position and button flags, plus wheel, trackpad gesture,
 * finger or magnification data. Which of these is filled depends on the constructor or factory
 * used. Fields a constructor does not set keep their defaults: 0 or false for most, and -1 for the
 * trackpad values.
 */
using Core.CoreOS.Graphics;
using Core.CoreOS.System;
using SolbeTec.Core.Utils;
using System;

namespace SolbeTec.Graphics
{
    public class MouseEventPacket : ICloneable
    {
        public bool IsMultigestureEvent { get; init; }
        /// <summary>
        /// This is true when either finger flag is set, so a packet with both set still counts as
        /// one finger event.
        /// </summary>
        public bool IsFingerEvent => FingerDown || FingerUp;

        public ipoint    ScreenPos;
        public eMouseButtons Buttons;
        public float WheelDeltaY;
        public float WheelValueY;
        public float WheelDeltaX;
        public float WheelValueX;
        public float Magnification;
        public ushort TrackpadFingers;
        public bool FingerDown;
        public bool FingerUp;
        public bool ForceEventDispatch { get; set; }

        /// <summary>
        /// A value of -1 means the packet was not built by the trackpad constructor.
        /// </summary>
        public float TrackpadX = -1;
        public float TrackpadY = -1;
        public float TrackpadRotation = -1;
        public float TrackpadDist = -1;

        public MouseEventPacket(ipoint _screenpos, eMouseButtons _buttons)
        {
            ScreenPos       = new ipoint(_screenpos);
            this.Buttons         = _buttons;
        }

        public MouseEventPacket(ipoint _screenpos, eMouseButtons _buttons, float _wheelDeltaY, float _wheelValueY, float _wheelDeltaX, float _wheelValueX)
        {
            ScreenPos       = new ipoint(_screenpos);
            // The Wheel flag is always ORed in, so wheel packets report it even if the caller
            // omitted it.
            this.Buttons         = _buttons | eMouseButtons.Wheel;
            this.WheelDeltaY     = _wheelDeltaY;
            this.WheelValueY     = _wheelValueY;
            this.WheelDeltaX     = _wheelDeltaX;
            this.WheelValueX     = _wheelValueX;
        }

        public MouseEventPacket(ipoint _screenpos, eMouseButtons _buttons, float _trackpadX, float _trackpadY, float _trackpadRotation, float _trackpadDist, ushort _trackpadFingers)
        {
            ScreenPos        = new ipoint(_screenpos);
            Buttons          = _buttons;
            this.TrackpadX        =  _trackpadX;
            this.TrackpadY        =  _trackpadY;
            this.TrackpadRotation =  _trackpadRotation;
            this.TrackpadDist     =  _trackpadDist;
            this.TrackpadFingers  =  _trackpadFingers;
            // Only the trackpad constructor marks a packet as multigesture.
            IsMultigestureEvent = true;
        }

        public MouseEventPacket(ipoint _screenpos, eMouseButtons _buttons, bool _fingerDown, bool _fingerUp)
        {
            ScreenPos       = new ipoint(_screenpos);
            Buttons         = _buttons;
            FingerDown      = _fingerDown;
            FingerUp        = _fingerUp;
        }

        /// <summary>
        /// The magnification value is set through an object initializer on the basic constructor.
        /// </summary>
        public static MouseEventPacket MagnifyPacket(ipoint _screenpos, eMouseButtons _buttons, float _magnification)
        {
            return new MouseEventPacket(_screenpos, _buttons)
            {
                Magnification = _magnification
            };
        }

        /// <summary>
        /// The clone copies position, buttons, the vertical wheel values and magnification.
        /// Horizontal wheel, trackpad, finger and ForceEventDispatch fields revert to their
        /// defaults.
        /// </summary>
        public object Clone()
        {
            return new MouseEventPacket(ScreenPos, Buttons)
            {
                WheelDeltaY = WheelDeltaY,
                WheelValueY = WheelValueY,
                Magnification = Magnification,
            };
        }
    }
}
