using System.ComponentModel;

namespace talvivia.delta4n.gui
{
  /// <summary>
  /// Common interface for text output in an EvalResult.
  /// </summary>
  public interface IConsoleView : IComponent
  {
    /// <summary>
    /// Raised by the view for each command; the subscribing model supplies the result.
    /// </summary>
    event CommandHandler Evaluate;
  }
}
