/*
 * Lists two client kinds, Desktop and Plap, as enum values.
 */
namespace Shared.Client.Types
{
    public enum ClientType
    {
        Desktop,
        Plap
    }
}
