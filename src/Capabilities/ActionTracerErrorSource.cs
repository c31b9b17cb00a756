/*
 * Adapts the static ActionTracer to IActionErrorSource, passing the action name through unchanged.
 */
using TalroTix.Helpers;

namespace TalroTix.Capabilities;

/// <summary>Default source: <see cref="ActionTracer"/>.</summary>
public sealed class ActionTracerErrorSource : IActionErrorSource
{
    public object GetAllErrors(string actionName) => ActionTracer.GetAllErrors(actionName);
}
