/*
 * Hosts the package manager window: it records itself as the latest instance, uses the shared
 * package manager view model as its data context, loads its XAML, and passes search events from
 * nested search boxes to the view model.
 */
using Avalonia.Markup.Xaml;
using MelroFen.Data;
using MelroFen.ViewModels.Windows;
using MelroFen.Views.Controls;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace MelroFen.Views.Windows
{
    public class PackageManagerWindow : AdvancedWindow
    {
        /// <summary>
        /// Also set when the template is applied, and never cleared here.
        /// </summary>
        public static PackageManagerWindow? LastInstance { get; private set; }

        public PackageManagerWindow()
        {
            LastInstance = this;
            DataContext = Global.PackageManagerViewModel;
            this.InitializeComponent();

            // Bubble routing catches the search event from any descendant SearchBox. The type
            // check skips the call if the DataContext has been replaced.
            this.AddHandler(SearchBox.SearchEvent, (o, i) => {
                if (DataContext is PackageManagerViewModel pmvm)
                    pmvm.OnSearch();
            }, RoutingStrategies.Bubble);
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            LastInstance = this;
        }
    }
}
