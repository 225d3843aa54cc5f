// Stand-in for System.Windows.Interactivity (Blend SDK), which no registry here serves: only the
// TargetedTriggerAction<T> members that 002's UstawFocus uses (Target and Invoke).
namespace System.Windows.Interactivity
{
    /// <summary>
    /// An action that works on a target element of type T. Target is the element set by the
    /// trigger's owner, or null while it is not resolved.
    /// </summary>
    public abstract class TargetedTriggerAction<T> : DependencyObject where T : class
    {
        public T Target { get; set; }

        protected abstract void Invoke(object parameter);
    }
}
