/*
 * User action under a fixed id with no message, shown fullscreen. The source passed in is assigned
 * after the base constructor has set it to null.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Notification action about failed shortcut handling
    /// </summary>
    public class UnsupportedShortcutAction : UserAction
    {
        private const string FixedId = "unsupported-shortcut";

        public UnsupportedShortcutAction(
            string source
        ) : base(FixedId, null, null)
        {
            ShowFullscreen = true;
            Source = source;
        }
        
        public override string Type => "unsupportedShortcut";
    }
}
