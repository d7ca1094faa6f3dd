/*
 * Holds an action tag's Guid identifier and label, both set only at initialization.
 */
using System;

namespace Theater.Windows.ViewModels;

public sealed class ActionTagViewModel
{
    public Guid Id { get; init; }
    public string Label { get; init; } = "";
}
