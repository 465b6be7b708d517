// Stand-in for the AR headset SDK (a device): controllers and their button input, read from an external data source or a simulated device.
using System.Collections.Generic;
using UnityEngine;

namespace Ximmerse.RhinoX {
    public enum ControllerIndex {
        LeftController  = 0,
        RightController = 1,
    }

    public enum RhinoXButton {
        Trigger  = 4,
        System   = 8,
        Grip     = 13,
        Menu     = 16,
        TouchPad = 262144,
    }

    public interface I_ButtonState {
        bool IsDown { get; set; }
        bool IsPressed { get; set; }
        bool IsUp { get; set; }
        bool IsTap { get; set; }
        bool IsDoubleTap { get; set; }
        bool IsLongHeldDown { get; set; }
    }

    public interface I_TouchPadState {
        bool IsPressing { get; set; }
        Vector2 TouchPadPointer { get; set; }
    }

    public interface I_ExternalControllerSystemDataSource {
        I_ButtonState GetButtonState(int ControllerIndex, int ButtonCode);
        I_TouchPadState GetTouchpadState(int ControllerIndex);
    }

    public static class XimmerseControllerSystem {
        /// <summary>When true, RXInput reads <see cref="externalControllerSystemDataSource"/> instead of the device.</summary>
        public static bool UseExternalControllerDataSource;
        public static I_ExternalControllerSystemDataSource externalControllerSystemDataSource;
    }

    /// <summary>A tracked controller in the scene; the scene sets its index.</summary>
    public class RXController : MonoBehaviour {
        static readonly List<RXController> sControllers = new List<RXController>();

        public ControllerIndex Index;

        /// <summary>The enabled controller with this index, or null.</summary>
        public static RXController GetController(ControllerIndex index) {
            return sControllers.Find(c => c.Index == index);
        }

        void OnEnable() {
            sControllers.Add(this);
        }

        void OnDisable() {
            sControllers.Remove(this);
        }
    }

    public static class RXInput {
        // Simulated device: the frame each button was last pressed in. A press is released the next frame.
        static readonly Dictionary<(ControllerIndex, RhinoXButton), int> sPressFrame = new Dictionary<(ControllerIndex, RhinoXButton), int>();

        /// <summary>
        /// Stand-in only: presses a button of the simulated device on the main thread in this frame:
        /// IsButtonDown is true for the rest of this frame, IsButtonUp in the next one.
        /// </summary>
        public static void Press(RhinoXButton button, ControllerIndex index) {
            sPressFrame[(index, button)] = Time.frameCount;
        }

        public static bool IsButtonDown(RhinoXButton button, ControllerIndex index) {
            if (XimmerseControllerSystem.UseExternalControllerDataSource) return External(button, index).IsDown;
            return PressedFramesAgo(button, index, 0);
        }

        public static bool IsButtonUp(RhinoXButton button, ControllerIndex index) {
            if (XimmerseControllerSystem.UseExternalControllerDataSource) return External(button, index).IsUp;
            return PressedFramesAgo(button, index, 1);
        }

        public static bool IsButtonTap(RhinoXButton button, ControllerIndex index) {
            return XimmerseControllerSystem.UseExternalControllerDataSource && External(button, index).IsTap;
        }

        public static bool IsButtonDoubleTap(RhinoXButton button, ControllerIndex index) {
            return XimmerseControllerSystem.UseExternalControllerDataSource && External(button, index).IsDoubleTap;
        }

        public static bool IsButtonLongHeldDown(RhinoXButton button, ControllerIndex index) {
            return XimmerseControllerSystem.UseExternalControllerDataSource && External(button, index).IsLongHeldDown;
        }

        static I_ButtonState External(RhinoXButton button, ControllerIndex index) {
            return XimmerseControllerSystem.externalControllerSystemDataSource.GetButtonState((int)index, (int)button);
        }

        static bool PressedFramesAgo(RhinoXButton button, ControllerIndex index, int frames) {
            int frame;
            return sPressFrame.TryGetValue((index, button), out frame) && Time.frameCount - frame == frames;
        }
    }
}
