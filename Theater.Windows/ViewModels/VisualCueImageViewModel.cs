/*
 * Holds one numbered image slot with a name that defaults to "Image".
 */
using System.Windows.Media;

namespace Theater.Windows.ViewModels;

public sealed class VisualCueImageViewModel
{
    public int Slot { get; init; }
    public string Name { get; init; } = "Image";
    public ImageSource Image { get; init; }
}
