/*
 * Maps numeric game control codes to button labels and checks whether those controls are held. The
 * fixed Values table drives name lookup, the Options list and AnyIsDown. A negative code means
 * unassigned everywhere: its label is NONE and it never reads as pressed.
 */
using Rage;
using Rage.Native;

namespace RenvoLix
{
    internal sealed class ControllerBinding
    {
        public int Control { get; private set; }
        public string Name { get; private set; }

        public ControllerBinding(int control, string name)
        {
            Control = control;
            Name = name;
        }
    }

    internal static class ControllerBindings
    {
        /// <summary>
        /// Lookups walk this array in order, and the first entry with a matching code supplies the
        /// name.
        /// </summary>
        private static readonly ControllerBinding[] Values = new ControllerBinding[]
        {
            new ControllerBinding(172, "D-PAD UP"), new ControllerBinding(173, "D-PAD DOWN"),
            new ControllerBinding(174, "D-PAD LEFT"), new ControllerBinding(175, "D-PAD RIGHT"),
            new ControllerBinding(191, "A"), new ControllerBinding(194, "B"),
            new ControllerBinding(193, "X"), new ControllerBinding(192, "Y"),
            new ControllerBinding(205, "LB"), new ControllerBinding(206, "RB"),
            new ControllerBinding(207, "LT"), new ControllerBinding(208, "RT"),
            new ControllerBinding(209, "LEFT STICK"), new ControllerBinding(210, "RIGHT STICK")
        };

        /// <summary>
        /// Returns the shared array itself, not a copy.
        /// </summary>
        public static ControllerBinding[] Options { get { return Values; } }

        public static string GetName(int control)
        {
            if (control < 0) return "NONE";
            for (int i = 0; i < Values.Length; i++)
            {
                if (Values[i].Control == control) return Values[i].Name;
            }
            // Codes missing from the table still get a readable label, for example CONTROL 999 for
            // 999.
            return "CONTROL " + control;
        }

        public static bool IsDown(int control)
        {
            if (control < 0) return false;
            // Both the normal and the disabled pressed states are read, so a control that other
            // code has disabled still counts as held.
            bool down = NativeFunction.Natives.IS_CONTROL_PRESSED<bool>(0, control);
            bool disabledDown = NativeFunction.Natives.IS_DISABLED_CONTROL_PRESSED<bool>(0, control);
            return down || disabledDown;
        }

        public static bool AnyIsDown()
        {
            for (int i = 0; i < Values.Length; i++)
            {
                if (IsDown(Values[i].Control)) return true;
            }
            return false;
        }
    }
}
