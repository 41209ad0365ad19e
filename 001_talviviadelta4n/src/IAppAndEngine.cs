using IronPython.Hosting;
using talvivia.schema.delta;

namespace talvivia.delta4n
{
	/// <summary>
	/// The container for an app plus its execution context.
	/// </summary>
	public interface IAppAndEngine
	{
		/// <summary>
		/// The app definition that Engine runs.
		/// </summary>
		TSSDeltaApp      Application  {get;}
		PythonEngine     Engine       {get;}
	}
}
