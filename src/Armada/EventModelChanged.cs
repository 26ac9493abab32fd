/*
 * A void callback type with no parameters, used for model-change notifications.
 */
namespace Armada
{
    public delegate void EventModelChanged();
}
