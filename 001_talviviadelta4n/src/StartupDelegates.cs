/*
 * Declares a void callback that receives the IronPython CLR module, a Python engine, a TSSDeltaApp
 * and a log4net logger.
 */
using IronPython.Modules;
using IronPython.Hosting;
using log4net;
using talvivia.schema.delta;

namespace talvivia.delta4n
{
  public delegate void InitDelegate(
    ClrModule       pClr,
    PythonEngine    pEngine,
    TSSDeltaApp     pApp,
    ILog            pLogger );
}
