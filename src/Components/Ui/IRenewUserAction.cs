/*
 * User action that carries a name besides its id and type.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public interface IRenewUserAction : IUserAction
    {
        string Name { get; }
    }
}
