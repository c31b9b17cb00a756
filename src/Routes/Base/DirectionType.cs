/*
 * Direction data flows through a route: in, out, or both.
 */
namespace TalroTix.Routes.Base;

public enum DirectionType
{
    In,
    Out,
    Both
}
