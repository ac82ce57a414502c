/*
 * Common base for plugin buttons, exposing only the button's name.
 */
namespace pRRO
{
    public interface IButton
    {
        string ButtonName { get; }
    }
}
