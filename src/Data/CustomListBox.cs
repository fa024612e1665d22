using System;
using Avalonia.Controls;

namespace MelroFen.Data;

/// <summary>
/// The settings page list: a ListBox that keeps the ListBox look.
/// </summary>
public class CustomListBox : ListBox
{
    protected override Type StyleKeyOverride => typeof(ListBox);
}
