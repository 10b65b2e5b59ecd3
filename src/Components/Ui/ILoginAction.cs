/*
 * Processing action whose answer can ask to go to setup or login.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public interface ILoginAction : IProcessingAction
    {
        bool GoToSetup { get; }
        bool GoToLogin { get; }
    }
}
