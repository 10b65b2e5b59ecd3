/*
 * Processing action identified by an id and a type string.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public interface IUserAction : IProcessingAction
    {
        string Id { get; }
        string Type { get; }
    }
}
