/*
 * Base for renewal actions. Each one is prioritized and shown fullscreen, and the name also serves
 * as the base message.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Base class for renewal actions.
    /// </summary>
    public abstract class RenewUserAction : UserAction, IRenewUserAction
    {
        protected RenewUserAction(string id, string name) : base(id, name, null, true)
        {
            Name = name;
            ShowFullscreen = true;
        }

        public string Name { get; }
    }
}
