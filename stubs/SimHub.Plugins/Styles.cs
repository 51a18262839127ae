// Stand-in for SimHub's styled controls: a plain WPF button.
namespace SimHub.Plugins.Styles
{
    public class SHButtonSecondary : System.Windows.Controls.Button
    {
    }
}
