using System;

namespace talvivia.delta4n.gui
{
  /// <summary>
  /// The handler returns the EvalResult, so the view obtains its output synchronously from whoever
  /// subscribes.
  /// </summary>
  public delegate EvalResult CommandHandler (object pSender, CommandArgs pArgs);

  /// <summary>
  /// Provides the 'evaluate' behavior.
  /// </summary>
  public interface IConsoleModel : IDisposable
  {
    EvalResult Evaluate(string pExpression);
  }
}
