/*
 * Runs the view model's Create when Enter is pressed, and reports an error once the template is
 * applied if the active project's folder path contains whitespace.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using System.Linq;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.ViewModels.Windows;

namespace MelroFen.Views.Windows
{
    public class SoftwareProjectSetupWindow : AdvancedWindow
    {
        public SoftwareProjectSetupWindow()
        {
            this.InitializeComponent();
            // Enter does something only while DataContext is a SoftwareProjectSetupViewModel, and
            // the window itself is passed to Create.
            this.KeyDown += (o, i) =>
            {
                if (i.Key == Key.Enter)
                {
                    if (this.DataContext is SoftwareProjectSetupViewModel viewModel)
                    {
                        viewModel.Create(this);
                    }
                }
            };
        }

        protected override void OnApplyTemplate(Avalonia.Controls.Primitives.TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            // char.IsWhiteSpace also matches tabs and newlines, so those trigger the error too,
            // not only spaces.
            if (MainDock.ProjectFiles.ActiveProject.FolderPath.Any(c => char.IsWhiteSpace(c)))
            {
                Tools.ThrowError("Your project path contains spaces. This will cause major problems with GNU Make", null, true, true, this);
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
