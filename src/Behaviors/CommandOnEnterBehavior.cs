/*
 * Runs the bound command when Enter is pressed on the attached control. OnAttached subscribes to
 * KeyDown and keeps the subscription in a CompositeDisposable, and OnDetaching disposes it to
 * remove the handler.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;
using AvaloniaEdit;
using System.Reactive.Disposables;

namespace MelroFen.Behaviors
{
    /// <summary>
    /// Defines the CommandBasedBehavior for an Enter keyDown
    /// </summary>
    public class CommandOnEnterBehavior : CommandBasedBehavior<Control>{

        private CompositeDisposable Disposables { get; set; }

        protected override void OnAttached() {
            Disposables = new CompositeDisposable();

            base.OnAttached();
            // Tunnel routing lets this handler see Enter before bubbling handlers. Passing false
            // skips events that are already marked handled.
            Disposables.Add(AssociatedObject.AddDisposableHandler(InputElement.KeyDownEvent, (sender, e) =>{
                if (e.Key == Key.Enter) {
                    // Enter is consumed only when the command actually ran, so a null or
                    // non-executable command lets the key pass on.
                    e.Handled = this.ExecuteCommand();
                }
                }, Avalonia.Interactivity.RoutingStrategies.Tunnel, false));
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            Disposables?.Dispose();
        }
    }
}
