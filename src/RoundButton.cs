/*
 * Button subclass whose static constructor makes WPF look up a default style keyed to RoundButton
 * instead of Button.
 */
using System.Windows;
using System.Windows.Controls;

namespace Mabocchi
{
    internal class RoundButton : Button
    {
        static RoundButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RoundButton), new FrameworkPropertyMetadata(typeof(RoundButton)));
        }
    }
}
