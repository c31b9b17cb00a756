/*
 * Whether a route event runs on a schedule or when triggered.
 */
namespace TalroTix.Routes.Base;

public enum EventType
{
    Scheduled,
    Triggered
}
