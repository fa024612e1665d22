using System.Windows.Input;
using Avalonia;
using Avalonia.Xaml.Interactivity;

namespace MelroFen.Behaviors{
    /// <summary>
    /// Defines an inherited <see cref="CommandBasedBehavior{T}"/> with a Command system
    /// </summary>
    public class CommandBasedBehavior<T> : Behavior<T> where T : AvaloniaObject
    {
        /// <summary>
        /// Two-way Command property with data validation so binding errors can surface on the
        /// behavior.
        /// </summary>
        public static readonly DirectProperty<CommandBasedBehavior<T>, ICommand> CommandProperty = 
            AvaloniaProperty.RegisterDirect<CommandBasedBehavior<T>, ICommand>(nameof(Command), commandBehavior => commandBehavior.Command, (commandBehavior, command) => commandBehavior.Command = command, enableDataValidation: true);

        public static readonly StyledProperty<object> CommandParameterProperty = AvaloniaProperty.Register<CommandBasedBehavior<T>, object>(nameof(CommandParameter));

        private ICommand _command;

        /// <summary>
        /// Gets or Sets the Command that can be executed
        /// </summary>
        public ICommand Command
        {
            get => _command;
            set => SetAndRaise(CommandProperty, ref _command, value);
        }

        /// <summary>
        /// Gets or Sets the parameter of the command that can be executed
        /// </summary>
        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        /// <summary>
        /// executes the command if it's not null and can be executed
        /// </summary>
        protected bool ExecuteCommand(){
            // Returns true only when the command actually ran, letting callers mark events
            // handled.
            if(this.Command != null && this.Command.CanExecute(this.CommandParameter)){
                Command.Execute(this.CommandParameter);
                return true;
            }
            return false;
        }
    }
}
