/*
 * Loads its layout from XAML and toggles a section's expanded state whenever the section tree is
 * double-tapped.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System;
using MelroFen.Models;

namespace MelroFen.Views.DockViews
{
    public class SectionsView : UserControl
    {
        public TreeView SectionTree;
        
        public SectionsView()
        {
            this.InitializeComponent();
            // Must follow loading, since the named tree exists only afterwards.
            SectionTree = this.Find<TreeView>("SectionTree");
            SectionTree.DoubleTapped += Open_Click;
        }

        private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

        public void Open_Click(object sender, EventArgs e) {
            // Null or non-section selections are ignored.
            if (SectionTree.SelectedItem is SectionModel section)
                section.IsExpanded = !section.IsExpanded;
        }
    }
}
