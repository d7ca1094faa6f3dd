/*
 * Pairs a preview clip's label with an image; Image has no default and may be null.
 */
using System.Windows.Media;

namespace Theater.Windows.ViewModels;

public sealed class PreviewClipViewModel
{
    public string Label { get; init; } = "";
    public ImageSource Image { get; init; }
}
