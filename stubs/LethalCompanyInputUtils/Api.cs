// Stand-in for LethalCompanyInputUtils.Api: a set of input actions declared as attributed
// properties, each given a keyboard/mouse and a gamepad binding and enabled on creation.
using System.Reflection;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils.Api
{
    [AttributeUsage(AttributeTargets.Property)]
    public class InputActionAttribute : Attribute
    {
        public InputActionAttribute(string kbmPath)
        {
            KbmPath = kbmPath;
        }

        public string KbmPath { get; }

        /// <summary>The action's name in the keybinds menu; the property's name when unset.</summary>
        public string? Name { get; set; }

        /// <summary>The default gamepad binding; empty for none.</summary>
        public string? GamepadPath { get; set; }
    }

    public abstract class LcInputActions
    {
        /// <summary>The path of a binding with no control, as InputUtils stores a cleared binding.</summary>
        internal const string KbmNotBound = "<InputUtils-Kbm-Not-Bound>";
        internal const string GamepadNotBound = "<InputUtils-Gamepad-Not-Bound>";

        /// <summary>
        /// Fills every public get/set InputAction property that carries [InputAction] with a button
        /// action bound to its keyboard/mouse and gamepad paths, and enables it.
        /// </summary>
        protected LcInputActions()
        {
            foreach (var prop in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var attr = prop.GetCustomAttribute<InputActionAttribute>();
                if (attr == null || prop.PropertyType != typeof(InputAction) || !prop.CanRead || !prop.CanWrite) continue;
                var action = new InputAction(name: attr.Name ?? prop.Name, type: InputActionType.Button);
                action.AddBinding(string.IsNullOrEmpty(attr.KbmPath) ? KbmNotBound : attr.KbmPath, groups: "KeyboardAndMouse");
                action.AddBinding(string.IsNullOrEmpty(attr.GamepadPath) ? GamepadNotBound : attr.GamepadPath, groups: "Gamepad");
                prop.SetValue(this, action);
                action.Enable();
            }
        }
    }
}
