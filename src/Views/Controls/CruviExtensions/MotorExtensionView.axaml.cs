/*
 * Builds a user control whose content comes entirely from its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MelroFen.Views.Controls.CruviExtensions
{
    public class MotorExtensionView : UserControl, ICruviExtension
    {
		public MotorExtensionView()
		{
			InitializeComponent();
		}
		
		/// <summary>
		/// Fills this instance from the XAML resource tied to this class.
		/// </summary>
		private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
